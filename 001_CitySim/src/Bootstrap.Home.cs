using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CitySim.Hud;
using CitySim.Simulation.Region;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        // Draws each surface material once on a small quad in front of the
        // camera, so that its first real frame does not pay for the setup.
        private IEnumerator HomeWarmDraws(UnityEngine.Object[] arrays)
        {
            var made = new List<GameObject>();
            // Terrain is listed twice on purpose; the second pass draws the same material on a
            // mesh without a uv channel.
            foreach (string path in new[] { "Materials/Terrain", "Materials/Terrain", "Materials/Water", "Materials/Ribbon", "Materials/Foliage" })
            {
                // True only when the previous quad is the first terrain draw, found by the name
                // set below. If the first terrain material fails to load, the second terrain draw
                // keeps its uvs.
                bool noUv = made.Count > 0 && path.EndsWith("Terrain")
                    && made[made.Count - 1].name == "warm Materials/Terrain";
                var template = Resources.Load<Material>(path);
                if (template == null) continue;
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed at once, so it never exists during the warm-up frames.
                UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
                // The quad sits 8 units in front of the camera, inside its view.
                quad.transform.SetParent(_cam.transform, false);
                quad.transform.localPosition = new Vector3(0f, 0f, 8f);
                quad.transform.localScale = new Vector3(EnterFadeStepMax, EnterFadeStepMax, EnterFadeStepMax);
                var m = new Material(template) { enableInstancing = path.EndsWith("Foliage") };
                if (_homeTex != null)
                {
                    if (path.EndsWith("Terrain"))
                    {
                        m.SetTexture("_Control", _homeTex.Control);
                        m.SetTexture("_SmoothNormal", _homeTex.Smooth);
                        // arrays must hold at least two entries.
                        if (arrays[0] != null) m.SetTexture("_AlbedoArr", (Texture)arrays[0]);
                        if (arrays[1] != null) m.SetTexture("_NormalArr", (Texture)arrays[1]);
                    }
                    else if (path.EndsWith("Water"))
                    {
                        m.SetTexture("_Control", _homeTex.Control);
                        if (_homeTex.Depth != null) m.SetTexture("_DepthMap", _homeTex.Depth);
                    }
                }
                quad.name = "warm " + path;
                if (noUv)
                {
                    // The second terrain draw uses a mesh without a uv channel.
                    var bare = new Mesh { name = "warm no uv" };
                    bare.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                    bare.normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
                    bare.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                    quad.GetComponent<MeshFilter>().sharedMesh = bare;
                }
                var r = quad.GetComponent<MeshRenderer>();
                r.sharedMaterial = m;
                // Water casts and receives no shadows.
                r.shadowCastingMode = path.EndsWith("Water") ? ShadowCastingMode.Off : ShadowCastingMode.On;
                r.receiveShadows = !path.EndsWith("Water");
                made.Add(quad);
                // The two frames between Begin and Mark let the quad be rendered before the span
                // is recorded.
                Stall.Begin();
                yield return null;
                yield return null;
                Stall.Mark("prewarm: first draw of " + path);
            }
            foreach (var q in made)
            {
                // The materials are copies made here, and the mesh without uvs was also made here;
                // the primitive's own mesh is left alone.
                UnityEngine.Object.Destroy(q.GetComponent<MeshRenderer>().sharedMaterial);
                var bare = q.GetComponent<MeshFilter>().sharedMesh;
                if (bare != null && bare.name == "warm no uv") UnityEngine.Object.Destroy(bare);
                UnityEngine.Object.Destroy(q);
            }
            yield return null;
        }

        static float HomeDt(float cap = 1000f)
        {
            // A positive HomeFixedDt replaces real frame time. Otherwise unscaled time is capped,
            // and the default cap of 1000 leaves it effectively uncapped.
            return HomeFixedDt > 0f ? HomeFixedDt : Mathf.Min(Time.unscaledDeltaTime, cap);
        }
        bool HomeWorldReady
        {
            get { return _homeReady && !_busy && _world != null && _plots != null && _terrain != null && _region != null; }
        }

        void HomeUpdate()
        {
            if (!_homeActive) return;
            float dt = HomeDt();
            _homeUi = Mathf.MoveTowards(_homeUi, 1f, dt / 0.8f);
            // The bar moves at 0.9 per second at most, so filling it from empty takes at least 1.1
            // s.
            _homeBarShown = Mathf.MoveTowards(_homeBarShown, Mathf.Clamp01(_homeProgress), dt * 0.9f);
            // Once the build has finished the bar runs up to full instead of
            // jumping there.
            if (_homeReady) _homeBarShown = Mathf.MoveTowards(_homeBarShown, 1f, dt * 1.5f);
            // The bar fades out over 0.6 s once the build is ready and the bar is full.
            _homeBarUi = Mathf.MoveTowards(_homeBarUi, _homeReady && _homeBarShown >= 0.995f ? 0f : 1f, dt / 0.6f);
            // The reveal waits until the bar is full and the UI has faded in.
            if (!_homeRevealed && !_homeBusy && HomeWorldReady && _homeLogo != null && _homeBarShown >= 0.995f && _homeUi > 0.9f)
                HomeReveal(HomeRevealSeconds);
            HomeRevealStep(dt);
            if (_homeFlying || _homeLogo == null)
            {
                if (_homeLogo != null) _homeLogo.SetPointer(false, false);
                return;
            }
            bool bar = _exitGameAsk || (_settings != null && _settings.IsOpen);
            bool ready = !_homeBusy && !bar && _homeUi > 0.9f && _homeLogo.IsReady;

            // The exit button and the settings button sit in the corners and have
            // to keep their own clicks and hovers.
            var screen = _cam.ScreenToViewportPoint(Input.mousePosition);
            // IMGUI rects have their origin at the top left, while mouse positions start at the
            // bottom left.
            var pos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool menu = ExitButtonRect().Contains(pos) || SettingsButtonRect().Contains(pos);
            bool hover = ready && !menu && _homeLogo.HitTest(screen);
            if (ready)
            {
                bool keyHeld = Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    _homePress = true;
                }
                if (Input.GetMouseButtonDown(0) && hover)
                    _homePress = true;
                // && binds before ||, so a mouse release counts only over the logo, while an Enter
                // release counts anywhere. Either one starts the flight only if a press began
                // while the logo was ready.
                if ((Input.GetMouseButtonUp(0) && hover || Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.KeypadEnter)) && _homePress)
                {
                    _homePress = false;
                    HomeStart();
                }
                else if (!Input.GetMouseButton(0) && !keyHeld)
                {
                    _homePress = false;
                }
                _homeLogo.SetPointer(hover || keyHeld, _homePress);
            }
            else
            {
                _homePress = false;
                _homeLogo.SetPointer(false, false);
            }
        }
        void HomeReveal(float seconds)
        {
            // Shows the hidden world behind the logo, once, under a haze.
            if (_homeRevealed || _world == null) return;
            // Set first, so any later call returns at once.
            _homeRevealed = true;
            _homeReveal = 0f;
            _homeRevealSeconds = seconds;

            // The fog as it was before the haze, restored after the flight.
            _homeFogColor0 = RenderSettings.fogColor;
            _homeFogDensity0 = RenderSettings.fogDensity;

            // Captured before the override and restored when the flight ends.
            _homeFarCut0 = _forest != null ? _forest.FarCut : 0f;
            if (_forest != null) _forest.FarCut = HomeFlyForestCut;
            var sea = _world.transform.Find("Sea");
            if (sea != null) sea.gameObject.SetActive(true);
            RenderSettings.fogColor = HomeHaze;
            RenderSettings.fogDensity = HomeHazeDensity;
            _homeHazeStart = HomeHazeDensity;
            // The world is switched on last, so its first frame is already under the haze.
            _world.SetActive(true);

            Debug.Log("HOMETIME: reveal: the sea and the island fade in behind the logo (" + _homeRevealSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s)");
        }
        void HomeRevealStep(float dt)
        {
            if (!_homeRevealed || _homeReveal >= _homeRevealSeconds + HomeRevealFogSeconds)
                return;
            _homeReveal += dt;
            if (_homeLogo != null)
                _homeLogo.SetBackdropAlpha(1f - Smooth(_homeReveal / _homeRevealSeconds));

            // While the logo still shows, the haze thins to the idle density;
            // during the flight the flight's own fog blend owns the density.
            if (!_homeFlying)
            {
                // Negative arguments clamp to 0 in Smooth, so the haze starts thinning 0.5 s after
                // the reveal.
                _homeHazeStart = Mathf.Lerp(HomeHazeDensity, HomeIdleDensity, Smooth((_homeReveal - 0.5f) / HomeRevealFogSeconds));
                RenderSettings.fogDensity = _homeHazeStart;
            }
        }
        void HomeStart()
        {
            if (_homeBusy) return;
            StartCoroutine(HomeFlyRoutine());
        }
        void HomeGui()
        {
            // IMGUI draws lower depths on top, so while the home screen is up its GUI lies under
            // GUI drawn at depth 0.
            GUI.depth = _homeActive ? 1 : 0;
            if (!_homeActive || !HudSkin.Ready) return;
            float ui = _homeUi;
            bool bar = _exitGameAsk || (_settings != null && _settings.IsOpen);
            bool shown = ui > 0.9f && !bar;
            var eventType = Event.current;
            // Without the logo the title is drawn as text instead.
            if (_homeLogo == null && !_homeFlying)
            {
                var huiSave = HudUi.Begin(ui);
                HomeTitle.Draw();
                HudUi.End(huiSave);
            }
            // The loading bar while the terrain build is running, drawn with the
            // loading screen's own bar.
            if (_homeBarUi > 0.003f && eventType.type == EventType.Repaint)
            {
                string state = _homeBuildFailed ? "The island could not be built" : _homeReady ? "Ready" : "Loading the island";
                LoadingScreen.DrawBar(_homeBarUi, _homeBarShown, state, true, null, null);
            }
            if (ui > 0.003f)
            {
                // While hidden or under an overlay the corner buttons are only painted, and their
                // presses are ignored below.
                if (shown || eventType.type == EventType.Repaint)
                {
                    var exit = ExitButtonRect();
                    var settings = SettingsButtonRect();
                    AddUi(exit);
                    AddUi(settings);
                    // The corner icons are round buttons of the rail style.
                    var huiSave = HudUi.Begin(ui);
                    float s = HudUi.Scale;
                    // The rects are in screen pixels; dividing by HudUi.Scale gives HudUi units.
                    bool exitPressed = HudUi.RoundIconButton(new Rect(exit.x / s, exit.y / s, exit.width / s, exit.height / s), "UI/Icons/rail/exit");
                    bool settingsPressed = HudUi.RoundIconButton(new Rect(settings.x / s, settings.y / s, settings.width / s, settings.height / s), "UI/Icons/rail/settings");
                    HudUi.End(huiSave);
                    if (shown && exitPressed) _exitGameAsk = true;
                    else if (shown && settingsPressed) EnsureSettings().Open();
                }
            }
            if (_exitGameAsk)
            {
                var huiSave = HudUi.Begin(1f);
                HudUi.Result ask = HudUi.Confirm("Exit game?", "Yes", "No", HudUi.Kind.Gold);
                HudUi.End(huiSave);
                if (ask == HudUi.Result.Primary)
                {
                    _exitGameAsk = false;
                    Application.Quit();
                    return;
                }
                else if (ask == HudUi.Result.Secondary) _exitGameAsk = false;
            }
        }
        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // A smoothstep with a linear start of slope k, so the swing leaves the
        // break at the plane's speed.
        static float SwingEase(float u, float k)
        {
            u = Mathf.Clamp01(u);
            // The value is 0 at u = 0 and 1 at u = 1, with slope k at the start and 0 at the end.
            // For k = 0.5 and u = 0.5 it gives 0.5 + 0.5 * 0.5 * 0.25 = 0.5625.
            return u * u * (3f - 2f * u) + k * u * (1f - u) * (1f - u);
        }

        // A uniform cubic B-spline through the control values, one value per
        // half second of flight.
        static float CurveAt(float[] c, float u)
        {
            int n = c.Length;
            // Keeps i at most n - 2, so c[i + 1] exists.
            u = Mathf.Clamp(u, 0f, n - 1 - 1e-4f);
            int i = Mathf.FloorToInt(u);
            float t = u - i;
            float t2 = t * t, t3 = t2 * t;
            // Indices before the start and after the end repeat the end values. At t = 0 the
            // result is (p0 + 4 p1 + p2) / 6, so the curve smooths the values rather than hitting
            // them.
            float p0 = c[Mathf.Clamp(i - 1, 0, n - 1)], p1 = c[i];
            float p2 = c[Mathf.Clamp(i + 1, 0, n - 1)], p3 = c[Mathf.Clamp(i + 2, 0, n - 1)];
            return ((1f - t) * (1f - t) * (1f - t) * p0 + (3f * t3 - 6f * t2 + 4f) * p1 +
                (-3f * t3 + 3f * t2 + 3f * t + 1f) * p2 + t3 * p3) / 6f;
        }

        // The fly-in path in the logo root's frame, integrated at HomeFlyStep
        // from the heading, climb and ground-speed curves. The scale stretches
        // the run during its first seconds, and the speed ramps up from half at
        // the start.
        static Vector3[] HomeFlyTable(Vector3 start, float scale)
        {
            // Always 1312 samples, whatever HomeFlyStep is.
            int n = Mathf.CeilToInt(1310.0001f) + 1;
            var P = new Vector3[n];
            P[0] = start;
            for (int j = 1; j < n; j++)
            {
                // Each step is sampled at its midpoint; past HomeFlyTableSeconds the curves hold
                // their last values and the path runs straight on.
                float t = Mathf.Min((j - 0.5f) * HomeFlyStep, HomeFlyTableSeconds);
                float u = t / 0.5f;
                float heading = CurveAt(HomeFlyHeading, u) * Mathf.Deg2Rad;
                float climb = CurveAt(HomeFlyClimb, u) * Mathf.Deg2Rad;
                // The stretch stays at scale until 6 s, then blends to 1 over HomeFlyBlendSeconds.
                float stretch = Mathf.Lerp(scale, 1f, Smooth((t - 6f) / HomeFlyBlendSeconds));
                // The speed factor starts at 0.5 and reaches 1 at 0.6 s.
                float linear = 0.5f + 0.5f * Smooth(t / 0.6f);
                float ground = CurveAt(HomeFlyGround, u) * stretch * linear;
                // tan(climb) * ground makes ground the horizontal speed; a heading of 0 points
                // along +z.
                P[j] = P[j - 1] + new Vector3(Mathf.Sin(heading) * ground, Mathf.Tan(climb) * ground, Mathf.Cos(heading) * ground) * HomeFlyStep;
            }

            return P;
        }

        // Linear between the table's samples.
        static Vector3 TableAt(Vector3[] P, float t)
        {
            // Keeps i + 1 inside the table, so times past the end hold at the last sample.
            float u = Mathf.Clamp(t / HomeFlyStep, 0f, P.Length - 1.001f);
            int i = Mathf.FloorToInt(u);
            return Vector3.Lerp(P[i], P[i + 1], u - i);
        }

        // The heading's rate of change in degrees per second, by central
        // differences over the heading curve.
        static float TurnRate(float t)
        {
            // Near either end of the table the span is one-sided; when it collapses, the rate is
            // 0.
            float t0 = Mathf.Max(0f, t - HomeFlyRateSpan);
            float t1 = Mathf.Min(t + HomeFlyRateSpan, HomeFlyTableSeconds);
            return t1 - t0 > 1e-4f ? (CurveAt(HomeFlyHeading, t1 / 0.5f) - CurveAt(HomeFlyHeading, t0 / 0.5f)) / (t1 - t0) : 0f;
        }

        // The first land north of z = 0 along the coast column, or SeaGap when
        // there is no height field or no land within 300 tiles.
        float HomeCoastZ()
        {
            if (_field == null) return SeaGap;
            // The search steps one tile at a time along z at HomeCoastX, with a land threshold of
            // 0.3.
            for (float z = 0f; z < 300f; z += 1f)
                if (_field.HeightAt(HomeCoastX, z, false) > 0.3f) return z;
            return SeaGap;
        }
        void ThinHomeHaze(float clock, float density0, Color color0)
        {
            // The haze thins back to the captured density shortly after take-off;
            // the colour follows over the later seconds.
            RenderSettings.fogDensity = Mathf.Lerp(_homeHazeStart, density0, Smooth((clock - 0.3f) / HomeHazeSeconds));
            RenderSettings.fogColor = Color.Lerp(HomeHaze, color0, Smooth((clock - 2f) / 6f));
        }

        IEnumerator HomeFlyRoutine()
        {
            // A click before the world is ready waits for the build.
            _homeBusy = true;
            _homeWaiting = !HomeWorldReady;
            while (!HomeWorldReady && !_homeBuildFailed) yield return null;
            _homeWaiting = false;
            // On a failed build or without a logo no flight happens, and a later click can try
            // again.
            if (_homeBuildFailed || _homeLogo == null)
            {
                _homeBusy = false;
                yield break;
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();

            var logo = _homeLogo;
            _homeFlying = true;
            _orbit.enabled = false;
            HomeFlyClock = 0f;

            float oldNear = _cam.nearClipPlane;
            // Restored after the logo is destroyed.
            _cam.nearClipPlane = 0.12f;

            // A click before the reveal has run brings the world in quickly.
            if (!_homeRevealed) HomeReveal(0.5f);

            Color fogColor0 = _homeFogColor0;
            float fogDensity0 = _homeFogDensity0;
            // The flight's fog blend starts from wherever the reveal has left the density.
            _homeHazeStart = RenderSettings.fogDensity;
            logo.Freeze();
            float farCut0 = _homeFarCut0;
            Debug.Log("HOMETIME: click: the flight starts");

            Vector3 camPos = _cam.transform.position;
            Quaternion camRot = _cam.transform.rotation;

            // The logo root's frame: its origin and its unit length in world space.
            Vector3 originW = logo.RootToWorld(Vector3.zero);
            // Positions map as originW + pos * unit, so the root frame is used as the world axes
            // scaled by unit.
            float unit = logo.RootToWorld(Vector3.right).x - originW.x;

            // The flight starts at the camera's pose in the logo's frame.
            Vector3 start = logo.WorldToRoot(camPos);

            // A start further from the logo stretches the early run; the table
            // hands over to the swing HomeSwingShort short of the coast.
            float scale = Mathf.Clamp((HomeFlyOver.z - start.z) / (HomeFlyOver.z - HomeFlyDrawnStartZ), 0.6f, 4f);
            var P = HomeFlyTable(start, scale);
            float coast = HomeCoastZ() - HomeSwingShort;
            float tEnd = HomeFlyTableSeconds;
            // The first sample whose world z reaches the coast line ends the flight; when no
            // sample reaches it, the whole table is flown.
            for (int i = 0; i < P.Length; i++)
            {
                if (originW.z + P[i].z * unit >= coast)
                {
                    tEnd = Mathf.Min(HomeFlyTableSeconds, i * HomeFlyStep);
                    break;
                }
            }
            Debug.Log("HOMETIME: flight: start in the logo's axes " + start.ToString("0.0") + ", runway scale " + scale.ToString("0.00", CultureInfo.InvariantCulture) + ", the swing takes over at " + tEnd.ToString("0.00", CultureInfo.InvariantCulture) + " s (coast z " + HomeCoastZ().ToString("0", CultureInfo.InvariantCulture) + ")");

            // The flight along the table: the look follows the direction a little
            // ahead with a lag, and the camera banks with the turn rate.
            float t = 0f, bank = 0f;
            Vector3 look = camPos.sqrMagnitude > 0f ? camRot * Vector3.forward : Vector3.forward;
            while (t < tEnd)
            {
                // A stall advances the path by at most 0.033 s per frame.
                float dt = HomeDt(0.033f);
                t += dt;
                HomeFlyClock = t;
                Vector3 pos = TableAt(P, t);

                // The forward direction with its climb angle damped, so the view
                // does not point up as steeply as the path climbs.
                Vector3 d = TableAt(P, t + 0.6f) - pos;
                Vector3 fwd = d.normalized;
                float supAngle = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                float lJump = Mathf.Lerp(HomeFlyClimbLook, HomeFlyClimbLookOnward, Smooth((t - 6f) / HomeFlyLevelSeconds));
                // Climbs of 10 degrees and more are scaled by lJump; for example, lJump 0.5 turns
                // a 20 degree climb into a 10 degree pitch. Smooth clamps negative angles to 0, so
                // descents are not damped.
                float pitch = supAngle * (1f - (1f - lJump) * Smooth(supAngle / 10f)) * Mathf.Deg2Rad;
                var h2 = new Vector3(fwd.x, 0f, fwd.z).normalized;
                fwd = new Vector3(h2.x * Mathf.Cos(pitch), Mathf.Sin(pitch), h2.z * Mathf.Cos(pitch));
                // Exponential smoothing that does not depend on the frame rate: after one
                // HomeFlyLookLag the look has covered about 63 percent of the gap.
                look = Vector3.Slerp(look, fwd, 1f - Mathf.Exp(-dt / HomeFlyLookLag)).normalized;

                // The target bank is 0.7 times the turn rate in degrees per second, capped at
                // HomeFlyBankMax and eased in with a 0.35 s time constant.
                bank += (Mathf.Clamp(TurnRate(t) * 0.7f, -HomeFlyBankMax, HomeFlyBankMax) - bank) * (1f - Mathf.Exp(-dt / 0.35f));
                var rot = Quaternion.LookRotation(look, Vector3.up) * Quaternion.Euler(0f, 0f, -bank);

                _cam.transform.position = originW + pos * unit;
                _cam.transform.rotation = rot;

                ThinHomeHaze(t, fogDensity0, fogColor0);
                yield return null;
            }

            // The plane's velocity at the break, in world units per second.
            Vector3 breakV = (TableAt(P, tEnd + 0.05f) - TableAt(P, tEnd)) * unit / 0.05f;
            float breakSpeed = breakV.magnitude;

            UnityEngine.Object.Destroy(logo.gameObject);
            _homeLogo = null;
            _cam.nearClipPlane = oldNear;

            // The swing: a Hermite curve from the break state to the overview
            // pose, with the look point easing from ahead of the plane to the
            // overview target.
            Vector3 p0 = _cam.transform.position;
            Vector3 look0 = p0 + _cam.transform.forward * HomeSwingLook;
            Vector3 target = OverviewTarget;
            float distance = OverviewDistance();
            float pitchEnd = OverviewPitch * Mathf.Deg2Rad;
            // The end pose sits distance away from the target, raised by the pitch and moved
            // toward -z. At 45 degrees and 100 units it is about 70.7 up and 70.7 back.
            Vector3 pEnd = target - new Vector3(0f, -Mathf.Sin(pitchEnd), Mathf.Cos(pitchEnd)) * distance;
            Vector3 m0 = breakV.normalized * HomeSwingTangent;
            // The swing's speed at its start is HomeSwingTangent * k / HomeSwingSeconds, so k =
            // breakSpeed * HomeSwingSeconds / HomeSwingTangent matches the plane's speed. It is
            // clamped to [HomeFlyStep, 0.5].
            float kEase = Mathf.Clamp(breakSpeed * HomeSwingSeconds / HomeSwingTangent, HomeFlyStep, 0.5f);

            Debug.Log("HOMETIME: swing: plane speed " + breakSpeed.ToString("0.0", CultureInfo.InvariantCulture) + " tiles/s, ease start " + kEase.ToString("0.000", CultureInfo.InvariantCulture) + ", from " + p0.ToString("0") + " to " + pEnd.ToString("0"));
            float u = 0f;
            while (u < HomeSwingSeconds)
            {
                u += HomeDt(0.05f);
                HomeFlyClock = tEnd + u;
                float s = SwingEase(u / HomeSwingSeconds, kEase);
                float s2 = s * s;
                float s3 = s2 * s;
                // The Hermite curve has a zero end tangent, so the camera comes to rest at the
                // overview pose.
                Vector3 p = (2f * s3 - 3f * s2 + 1f) * p0 + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * pEnd;
                Vector3 toLook = Vector3.Lerp(look0, target, s) - p;
                _cam.transform.position = p;
                _cam.transform.rotation = Quaternion.LookRotation(toLook.normalized, Vector3.up);
                ThinHomeHaze(HomeFlyClock, fogDensity0, fogColor0);
                yield return null;
            }

            // The orbit camera takes over at the overview, with its input still off.
            _orbit.enabled = true;
            _orbit.InputEnabled = false;
            RenderSettings.fogDensity = fogDensity0;
            RenderSettings.fogColor = fogColor0;
            _orbit.SnapTo(target, 0f, OverviewPitch, distance);
            if (_forest != null) _forest.FarCut = farCut0;

            _homeActive = false;
            _homeBusy = false;
            _homeFlying = false;

            // The plots fade in over about 0.7 s.
            u = 0f;
            // The first frame draws at alpha 0, and full alpha is set after the loop.
            while (u < 1f) { _plots.SetAlpha(u); yield return null; u += HomeDt() / 0.7f; }
            _plots.SetAlpha(1f);
            _plots.Suppressed = false;
            _uiBlockUntil = Time.unscaledTime + 0.35f;
            Debug.Log("HOMETIME: click to island view " + clock.ElapsedMilliseconds + " ms (the fly-in)");
        }
        IEnumerator HomeFlowCheck()
        {
            _homeTest = true;
            var inv = CultureInfo.InvariantCulture;
            // Each wait is capped at a frame count; on timeout the check goes on and logs what it
            // finds.
            for (int i = 0; i < 6000 && !_homeActive; i++) yield return null;
            Debug.Log("HOMEFLOW: home screen up, island built " + (_terrain != null));
            float t0 = Time.realtimeSinceStartup;
            for (int i = 0; i < 20000 && !(HomeWorldReady || _homeBuildFailed); i++) yield return null;
            Debug.Log("HOMEFLOW: island ready " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0", inv) + " ms later, hidden world " + (_world != null && !_world.activeSelf));
            for (int i = 0; i < 600 && !(_homeLogo != null && _homeLogo.IsReady); i++) yield return null;
            Debug.Log("HOMEFLOW: logo eased up to full size, clickable " + (_homeLogo != null && _homeLogo.IsReady));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            HomeStart();
            yield return null;
            while (_homeActive) yield return null;
            Debug.Log("HOMEFLOW: island view after " + clock.ElapsedMilliseconds + " ms, camera " + (_orbit.Distance / OverviewDistance()).ToString("0.00", inv) + " x overview, plots suppressed " + _plots.Suppressed + ", island " + Seed);
            for (int i = 0; i < 120; i++) yield return null;
            Debug.Log("HOMEFLOW: grid faded in, plots suppressed " + _plots.Suppressed + ", lines " + _plots.GetComponentsInChildren<LineRenderer>(false).Length);
            _homeTest = false;
        }
    }
}
