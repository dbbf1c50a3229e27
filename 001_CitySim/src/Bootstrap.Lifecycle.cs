using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CitySim.Hud;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    /// <summary>
    /// The game's life: made once the first scene is up, started behind the loading screen, then the home
    /// screen, the region with its plot buttons and dialogs, city play, and the save on the way out.
    /// </summary>
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>Where a right press began, so a right click (not a drag that turns the camera) zooms out.</summary>
        private Vector3 _rightAt;

        // The project ships no scene, so the game's one object is made here unless a scene already holds it.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (FindAnyObjectByType<Bootstrap>() == null) new GameObject("Bootstrap").AddComponent<Bootstrap>();
        }

        private IEnumerator Start()
        {
            HomeMarkBoot();
            ParseArgs();
            // -seed picks the island; without it, the one picked last time.
            if (Arg("-seed") == null) HomeLoadSeed();
            _homeEnabled = HomeAllowed() && !ProofSceneWanted();
            _loading = gameObject.AddComponent<LoadingScreen>();
            gameObject.AddComponent<WindowMode>();       // its Start applies the saved display mode
            gameObject.AddComponent<DebugOverlay>();
            gameObject.AddComponent<FpsOverlay>();
            UpscalerOption.ApplySaved();
            InitCamera();
            _loading.Show();
            // The island starts behind the loading screen (HomePrewarm warms what it needs there) and
            // goes on once the home screen is up.
            Coroutine build = _homeEnabled ? StartCoroutine(HomeBuildQuietly()) : null;
            yield return Updater.Run(_loading);
            if (Updater.Restarting) yield break;
            if (BuildProofScene())
            {
                _loading.Finish();
                yield break;
            }
            if (_homeEnabled)
            {
                _loading.Finish();
                HomeShow();
                // A shots run (e.g. homeflow) goes on while the home screen is up; the background build does not start it.
                string shots = FileSetting("uipreview.txt");
                if (shots != null && shots.StartsWith("shots")) StartCoroutine(ShotsRun(shots));
                yield return build;
            }
            else yield return BuildIslandAsync(Seed, Arg("-towerproof") != null);
            if (_terrain != null && !_homeBuildFailed) HomeSaveSeed(Seed);
        }

        private void Update()
        {
            HudUi.Modal = _exitAsk || _exitGameAsk || _mode == Mode.Naming || _mode == Mode.ConfirmDelete || (_settings != null && _settings.IsOpen);
            if (_homeActive) HomeUpdate();
            if (_regionPlay != null) _regionPlay.StartQueuedSave();
            if (_orbit == null || _proofCamera) return;
            // The camera takes input once the home screen has gone, never under a dialog or while a panel's field is typed in.
            if (!_homeActive) _orbit.InputEnabled = !HudUi.Modal && !_entering && !_leaving && (_panels == null || !_panels.TextFocused);
            bool back = Input.GetKeyDown(KeyCode.Escape);
            if (Input.GetMouseButtonDown(1)) _rightAt = Input.mousePosition;
            if (_mode == Mode.Region && _plots != null && !_homeActive && !HudUi.Modal && !_entering)
            {
                bool rightClick = Input.GetMouseButtonUp(1) && (Input.mousePosition - _rightAt).sqrMagnitude < 16f && !PointerOverUi();
                if (_selected >= 0 && (back || rightClick)) ZoomOut();
                else if (back) _exitGameAsk = true;
            }
            else if (_mode == Mode.City)
            {
                UpdateCityPlay();
                if (back && !HudUi.Modal && !_entering && !_leaving) _exitAsk = true;
            }
            else if ((_mode == Mode.Naming || _mode == Mode.ConfirmDelete) && back) _mode = Mode.Region;

            float dt = Time.unscaledDeltaTime;
            bool buttons = _mode != Mode.City && _selected >= 0 && !_zoomingOut && !_entering && !_homeActive;
            _regionUi = Mathf.MoveTowards(_regionUi, buttons ? 1f : 0f, dt / 0.35f);
            if (_hud != null)
            {
                _hud.Target = _mode == Mode.City && !_leaving ? 1f : 0f;
                if (_game != null) _hud.CityName = _game.CityName;
            }
            _grid = Mathf.MoveTowards(_grid, _mode == Mode.City || _shotsGrid ? 1f : 0f, dt / HomeGridFadeSeconds);
            Shader.SetGlobalFloat(GridId, _grid);
            // A new window shape (or RegionPerf's forced refit) fits the island overview to it again.
            if (_cam.aspect != _fitAspect)
            {
                _fitAspect = _cam.aspect;
                if (_terrain != null && !_homeActive && _mode == Mode.Region && _selected < 0 && !_orbit.Flying) _orbit.Distance = OverviewDistance();
            }
        }

        private void OnGUI()
        {
            if (PerfNoGui) return;
            HomeGui();
            if (_region != null && _plots != null && !_homeActive && !_proofCamera) RegionGui();
            if (_enterFade > 0f && Event.current.type == EventType.Repaint)
            {
                GUI.color = new Color(CityVoid.r, CityVoid.g, CityVoid.b, _enterFade);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        /// <summary>The selected plot's caption and buttons, the naming and delete dialogs, and the exit questions.</summary>
        private void RegionGui()
        {
            if (_mode == Mode.Region && _selected >= 0 && _regionUi > 0.003f && !_exitGameAsk)
            {
                RegionState.Plot plot = _region.Plots[_selected];
                foreach (Rect r in HudUi.RegionButtonRects(plot.Claimed)) AddUi(r);
                var st = HudUi.Begin(_regionUi);
                int pick = HudUi.RegionButtons(plot.Claimed ? plot.Name : _plots.PlotName(_selected), plot.Claimed);
                HudUi.End(st);
                if (_regionUi < 0.9f || _entering) pick = 0;
                if (pick == 1 && plot.Claimed) EnterCityFaded(_selected);
                else if (pick == 1)
                {
                    _mayorLocked = !string.IsNullOrEmpty(_region.Mayor);
                    _mayorInput = _mayorLocked ? _region.Mayor : _mayorInput;
                    _nameInput = "";
                    _mode = Mode.Naming;
                }
                else if (pick == 2)
                {
                    _uiBlockUntil = Time.unscaledTime + 0.35f;
                    _mode = Mode.ConfirmDelete;
                }
            }
            else if (_mode == Mode.Naming)
            {
                var st = HudUi.Begin(1f);
                HudUi.Result r = HudUi.NewCity(ref _nameInput, ref _mayorInput, _mayorLocked, "Create", "Cancel", out bool ok);
                HudUi.End(st);
                if (r == HudUi.Result.Primary && ok)
                {
                    _region.Claim(_selected, _nameInput, _mayorInput);
                    _plots.SetClaimed(_selected, true);
                    _mode = Mode.Region;
                    EnterCityFaded(_selected);
                }
                else if (r == HudUi.Result.Secondary) _mode = Mode.Region;
            }
            else if (_mode == Mode.ConfirmDelete)
            {
                var st = HudUi.Begin(1f);
                HudUi.Result r = HudUi.Ask("Delete city?", _region.Plots[_selected].Name, "Yes", "No", Time.unscaledTime > _uiBlockUntil);
                HudUi.End(st);
                if (r == HudUi.Result.Primary)
                {
                    ClearPlotZone(_selected);
                    _region.Delete(_selected);
                    _plots.SetClaimed(_selected, false);
                    _mode = Mode.Region;
                }
                else if (r == HudUi.Result.Secondary) _mode = Mode.Region;
            }
            if (_exitAsk && _mode == Mode.City)
            {
                var st = HudUi.Begin(1f);
                HudUi.Result r = HudUi.Confirm("Exit city?", "Yes", "No", HudUi.Kind.Gold);
                HudUi.End(st);
                if (r == HudUi.Result.Primary) LeaveCityFaded();
                else if (r == HudUi.Result.Secondary) _exitAsk = false;
            }
            if (_exitGameAsk && _mode == Mode.Region)
            {
                var st = HudUi.Begin(1f);
                HudUi.Result r = HudUi.Confirm("Exit game?", "Yes", "No", HudUi.Kind.Gold);
                HudUi.End(st);
                if (r == HudUi.Result.Primary) Application.Quit();
                if (r != HudUi.Result.None) _exitGameAsk = false;
            }
        }

        /// <summary>The game is closing: the region and the city on screen are saved, and the save waited for.</summary>
        private void OnDestroy()
        {
            if (_regionPlay != null) _regionPlay.SaveAll();
        }

        /// <summary>A city opened on a plot for a look only: claimed in memory, never saved, the camera set at once.</summary>
        private void PreviewCity(int plot, float yaw, float pitch)
        {
            _cityPreviewOnly = true;
            if (_mode == Mode.City) LeaveCity();
            _selected = plot;
            _region.Plots[plot].Claimed = true;
            if (string.IsNullOrEmpty(_region.Plots[plot].Name)) _region.Plots[plot].Name = _plots.PlotName(plot);
            _plots.SetClaimed(plot, true);
            EnterCity(plot);
            Vector3 c = _plots.PlotCentre(plot);
            c.y = Mathf.Max(0f, _field.HeightAt(c.x, c.z, false));
            _orbit.SnapTo(c, yaw, pitch, _orbit.MaxDistance);
        }

        /// <summary>The uipreview "logo…" captures of the home screen: the flight plan dump, else the fly-in pictures.</summary>
        private IEnumerator LogoProbe(string mid)
        {
            return mid.Contains("flyplan") ? FlyPlanData(mid) : LogoFlyIn(mid);
        }

        /// <summary>The "bare" probe variant: every renderer but the island's ground hidden; off puts them back.</summary>
        private void BareScene(bool on)
        {
            if (on && _bareHidden.Count == 0 && _islandRoot != null)
            {
                var ground = new HashSet<Renderer>(_islandRoot.GetComponentsInChildren<Renderer>(true));
                foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                    if (r.enabled && !ground.Contains(r)) { r.enabled = false; _bareHidden.Add(r); }
            }
            else if (!on)
            {
                foreach (Renderer r in _bareHidden) if (r != null) r.enabled = true;
                _bareHidden.Clear();
            }
        }

        /// <summary>The camera census of a measurement: renders per camera and the frames they span.</summary>
        private void OnBeginCamera(ScriptableRenderContext context, Camera cam)
        {
            if (!_census) return;
            _camRenders.TryGetValue(cam.name, out int n);
            _camRenders[cam.name] = n + 1;
            if (_censusFirstFrame < 0) _censusFirstFrame = Time.frameCount;
            _censusLastFrame = Time.frameCount;
        }

        /// <summary>The trace of a measurement: one row per frame the main camera ends, with its size, samples and scale.</summary>
        private void OnEndCamera(ScriptableRenderContext context, Camera cam)
        {
            if (!_trace || cam != _cam) return;
            try
            {
                var urp = UniversalRenderPipeline.asset;
                _traceRows.Add(new TraceRow
                {
                    Frame = Time.frameCount, CamH = cam.pixelHeight, CamW = Mathf.RoundToInt(cam.pixelHeight * cam.aspect),
                    Msaa = urp != null ? urp.msaaSampleCount : 1, Scale = urp != null ? urp.renderScale : 1f,
                });
            }
            catch (System.Exception e) { _traceError = e.Message; }
        }

        private string TraceSummary()
        {
            if (_traceError != null) return "trace failed: " + _traceError;
            if (_traceRows.Count == 0) return "no frames traced";
            TraceRow a = _traceRows[0], b = _traceRows[_traceRows.Count - 1];
            return _traceRows.Count + " frames traced (" + a.Frame + " to " + b.Frame + "), camera " + b.CamW + "x" + b.CamH
                   + ", msaa " + b.Msaa + ", scale " + b.Scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void WriteTrace(string path)
        {
            var sb = new StringBuilder("frame,cam_w,cam_h,msaa,scale\n");
            foreach (TraceRow r in _traceRows)
                sb.Append(r.Frame).Append(',').Append(r.CamW).Append(',').Append(r.CamH).Append(',').Append(r.Msaa).Append(',')
                  .Append(r.Scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(path, sb.ToString());
        }
    }
}
