/*
 * Holds the static tuning values, shader property ids and small record types of the Bootstrap
 * MonoBehaviour, plus FlyPlanData, a coroutine that measures the home scene and logs it.
 * FlyPlanData reads state kept by the other parts of the class (_homeLogo, _cam, _terrain, _field,
 * HomeWorldReady, _homeBuildFailed). Each `yield return null` waits one frame, so it must run
 * through StartCoroutine. It waits for the logo and world, points the camera at an offscreen
 * texture, logs camera, logo and skyline geometry, writes a terrain height CSV, then calls Stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CitySim.Hud;
using CitySim.Simulation;
using UnityEngine;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        static readonly KeyCode[] FundsWord = { KeyCode.F, KeyCode.U, KeyCode.N, KeyCode.D, KeyCode.S };
        static float _bootAt = -1;
        static readonly Vector2 HomeSpot = new Vector2(768, -45);
        [System.Serializable]
        class IslandPick { public ulong Seed; }
        static readonly float[] HomeFlyHeading =
        {
            0f, 0f, 21.8f, 22.3f, 17.1f, 5.4f, -9.3f, -19.2f, -18.9f, -9.8f, 1.2f,
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
        };
        static readonly float[] HomeFlyClimb =
        {
            -14f, -14f, -26.5f, -38f, -22.2f, -12.8f, 0.4f, 15f, 16.3f, 15.5f, 16f,
            16f, 16f, 16f, 16f, 15.5f, 15f, 14.5f, 14f, 14f, 14f, 14f, 14f, 14f, 14f, 14f, 14f, 14f,
        };
        static readonly float[] HomeFlyGround =
        {
            6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f, 6.0f,
            6.0f, 6.9f, 9.3f, 12.1f, 15.1f, 18.1f, 20.5f, 22.3f, 23.5f, 24.1f, 24.1f, 24.1f, 24.1f, 24.1f, 24.1f, 24.1f, 24.1f,
        };
        /// <summary>
        /// HomeFly tables are plain per-index values, read together with this offset and haze
        /// colour.
        /// </summary>
        static readonly Vector3 HomeFlyOver = new Vector3(-0.7f, 0.0f, -5.7f);
        static readonly Color HomeHaze = new Color(0.34f, 0.54f, 0.76f);
        static float HomeFrameBudgetMs = 4f;
        static float _stepAt = -1;
        static string _stepWas = "";

        class ChunkBakeSet { public IslandBuilder.ChunkBake[] Bakes; }

        /// <summary>
        /// Shader.PropertyToID returns an id that stays the same for the whole session, so caching
        /// these once avoids a string lookup each time a global is set.
        /// </summary>
        static readonly int GridId = Shader.PropertyToID("_CitySimGrid");
        static readonly Color CityVoid = new Color(0.055f, 0.085f, 0.145f, 1f);
        static readonly int VoidId = Shader.PropertyToID("_CitySimVoid");
        static readonly int InnerId = Shader.PropertyToID("_CitySimInner");
        static readonly int OuterId = Shader.PropertyToID("_CitySimOuter");
        static readonly int ClipOnId = Shader.PropertyToID("_CitySimClipOn");
        enum Mode { Region, Naming, ConfirmDelete, City }
        /// <summary>
        /// Each field is one column of a per-frame record. The three strings start as "-" rather
        /// than null, so a column that is never filled still has text.
        /// </summary>
        class TraceRow
        {
            public int Frame;
            public int Reset;
            public int JitterOffset;
            public int TaaObj;
            public int TaaTex;
            public int TaaVer;
            public int StpObj;
            public int StpTex0;
            public int StpTex1;
            public int Msaa;
            public int Filter;
            public int CamW;
            public int CamH;
            public float Scale;
            public string StpHash = "-";
            public string TaaSize = "-";
            public string StpSize = "-";
        }
        /// <summary>
        /// Names of Unity's built-in profiler samples and frame-timing counters, kept as exact
        /// strings.
        /// </summary>
        static readonly string[] PerfMarkers =
        {
            "CPU Total Frame Time", "CPU Main Thread Frame Time", "CPU Render Thread Frame Time", "GPU Frame Time", "Update.ScriptRunBehaviourUpdate",
            "PreLateUpdate.ScriptRunBehaviourLateUpdate", "PostLateUpdate.PlayerUpdateCanvases", "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForGfxCommandsFromMainThread", "Gfx.PresentFrame",
            "Inl_RenderCameraStack", "PostLateUpdate.UpdateAllRenderers", "PostLateUpdate.FinishFrameRendering", "Culling", "Shadows.CullShadowCasters",
            "Compiling Render Graph", "Executing Render Graph", "RenderLoop.Draw", "RenderLoop.DrawSRPBatcher", "Camera.Render", "Render.Mesh", "Render.OpaqueGeometry", "OnGUI",
            "GUIUtility.Repaint", "Semaphore.WaitForSignal", "Gfx.WaitForGfxCommandsFromMainThread", "EarlyUpdate.UpdatePreloading", "Gfx.WaitForPresent", "RenderGraphBuilder", "CoreRenderPipeline.Render", "UniversalRenderPipeline.RenderSingleCamera"
        };
        /// <summary>
        /// Pairs a label with two callbacks, one to turn something off and one to turn it back on.
        /// </summary>
        class PerfSwitch { public string Name; public System.Action Off, On; }

        struct PerfFrame
        {
            public string Stage;
            public int Index;
            public float Ms;
            public float Gpu;
            public float CpuMain;
            public string Notes;
        }

        IEnumerator FlyPlanData(string token)
        {
            var invariant = CultureInfo.InvariantCulture;
            // Writes into a "shots" folder beside the project's data folder. GetFullPath folds
            // away the "..", and CreateDirectory does nothing if the folder already exists.
            string root = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "shots"));
            Directory.CreateDirectory(root);
            // Gives the logo up to 60 frames to appear. Without it, nothing below can be measured,
            // so the coroutine logs an error and stops.
            for (int i = 0; i < 60 && _homeLogo == null; i++) yield return null;
            if (_homeLogo == null)
            {
                Debug.LogError("FLYPLAN: no 3D logo");
                Stop();
                yield break;
            }
            // Waits up to 6000 frames for the world to finish or fail, then goes on either way
            // without checking which happened.
            for (int i = 0; i < 6000 && !HomeWorldReady && !_homeBuildFailed; i++) yield return null;
            for (int i = 0; i < 400 && !_homeLogo.IsReady; i++) yield return null;
            // Twenty unconditional frames after the waits let the scene settle before anything is
            // read.
            for (int i = 0; i < 20; i++) yield return null;
            int cw = 1920, ch = 1080;
            // The token may carry a size after a colon. For example "plan:1280x720" gives parts[1]
            // = "1280x720", so cw = 1280 and ch = 720. With no colon, or no single "x", the size
            // stays 1920x1080.
            var parts = token.Split(':');
            if (parts.Length > 1)
            {
                var dims = parts[1].Split('x');
                if (dims.Length == 2) { int.TryParse(dims[0], out cw); int.TryParse(dims[1], out ch); }
            }
            // Uses a 24-bit depth buffer and sRGB colour. ResetAspect makes the camera's aspect
            // follow the texture size rather than the screen. The 30 frames that follow let it
            // render at that size before anything is read.
            var target = new RenderTexture(cw, ch, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            _cam.targetTexture = target;
            _cam.ResetAspect();
            for (int i = 0; i < 30; i++) yield return null;
            var logo = _homeLogo;
            Vector3 pose = _cam.transform.position;
            Vector3 dir = _cam.transform.forward;
            Vector3 o = logo.RootToWorld(Vector3.zero);
            // Only the x part of the mapped unit vector is taken. It is the world x distance
            // covered by one step along the logo root's x axis.
            float unitX = logo.RootToWorld(Vector3.right).x - o.x;
            Debug.Log("FLYPLAN: size " + cw + "x" + ch + " camera world " + pose.ToString("0.00") + " forward " + dir.ToString("0.000") +
                      " fov " + _cam.fieldOfView.ToString("0.0", invariant) + " aspect " + _cam.aspect.ToString("0.000", invariant) +
                      " far " + _cam.farClipPlane.ToString("0", invariant) + " near " + _cam.nearClipPlane.ToString("0.00", invariant));
            Debug.Log("FLYPLAN: logo origin world " + o.ToString("0.00") + " unit " + unitX.ToString("0.000", invariant) +
                      " root x axis " + (logo.RootToWorld(Vector3.right) - o).ToString("0.000") +
                      " z axis " + (logo.RootToWorld(Vector3.forward) - o).ToString("0.000") +
                      " up " + (logo.RootToWorld(Vector3.up) - o).ToString("0.000") +
                      " base y " + logo.BaseWorldY.ToString("0.00", invariant));
            // Maps two points rather than a direction, so the difference gives the view direction
            // in logo-root axes.
            Debug.Log("FLYPLAN: camera in logo axes " + logo.WorldToRoot(pose).ToString("0.00") +
                      " looking " + (logo.WorldToRoot(pose + dir) - logo.WorldToRoot(pose)).ToString("0.000"));
            Bounds box = logo.SceneBounds;
            Debug.Log("FLYPLAN: logo box centre " + box.center.ToString("0.00") + " size " + box.size.ToString("0.00") +
                      " min " + box.min.ToString("0.00") + " max " + box.max.ToString("0.00"));
            var skyline = new StringBuilder("FLYPLAN: skyline max height by z (x in -40..40), z from " + box.min.z.ToString("0", invariant) + " step 2: ");
            // Every height HeightProfile returns is appended with a trailing space, in the order
            // returned.
            float[] heights = logo.HeightProfile(-40f, SeaGap, box.min.z, box.max.z, 2f);
            for (int i = 0; i < heights.Length; i++) skyline.Append(heights[i].ToString("0.0", invariant) + " ");
            Debug.Log(skyline.ToString());
            // Each Vector2 is a pair of x bounds for one corridor, not a point. The first uses
            // HomeFlyBlendSeconds as its upper bound.
            foreach (var x in new[] { new Vector2(-3f, HomeFlyBlendSeconds), new Vector2(-6f, 4f) })
            {
                var column = logo.HeightProfile(x.x, x.y, box.min.z, box.max.z, 1f);
                var log = new StringBuilder("FLYPLAN: corridor x " + x.x.ToString("0.0", invariant) + " to " + x.y.ToString("0.0", invariant) +
                                            ", max height by z from " + box.min.z.ToString("0.0", invariant) + " step 1: ");
                for (int i = 0; i < column.Length; i++) log.Append(column[i].ToString("0.0", invariant) + " ");
                Debug.Log(log.ToString());
            }
            // The orbit target uses HomeSpot.x as x, HomeFlyBankMax as y and HomeSpot.y as z, so
            // the Vector2 spot lies in the ground plane.
            Debug.Log("FLYPLAN: terrain " + _terrain.Width + " x " + _terrain.Height + ", sea level " + _terrain.SeaLevel +
                      ", overview target " + OverviewTarget.ToString("0") + " distance " + OverviewDistance().ToString("0", invariant) +
                      ", home camera orbit target " + new Vector3(HomeSpot.x, HomeFlyBankMax, HomeSpot.y).ToString("0"));
            // Samples every 8th cell including both edges. A width of 512 gives x = 0, 8, …, 512,
            // which is 65 samples per row. Rows come out ordered by z, then x.
            int step = 8;
            var sb = new StringBuilder("z,x,y\n");
            // The sentinels are always replaced, because a width and height of at least zero still
            // sample (0, 0).
            float highest = -999f, lowest = 999f;
            for (int z = 0; z <= _terrain.Height; z += step)
            for (int x = 0; x <= _terrain.Width; x += step)
            {
                float h = _field.HeightAt(x, z, false);
                highest = Mathf.Max(highest, h);
                lowest = Mathf.Min(lowest, h);
                sb.Append(z).Append(',').Append(x).Append(',').Append(h.ToString("0.00", invariant)).Append('\n');
            }
            // Replaces any earlier CSV of the same name.
            File.WriteAllText(Path.Combine(root, "flyplan-heights.csv"), sb.ToString());
            Debug.Log("FLYPLAN: heights " + lowest.ToString("0.0", invariant) + " to " + highest.ToString("0.0", invariant) + " written to " + root);
            Stop();
        }
    }
}
