/*
 * Keeps the game up to date and stores the player's settings. Updater.Run is a coroutine driven
 * from the loading screen. It asks the update site for the newest version and, if it is newer,
 * streams the zip into the update folder and checks its SHA-256. It then writes and starts a
 * PowerShell helper that replaces the install folder and relaunches the game, and the game quits.
 * After that relaunch, BringToFront pulls the new window forward. UserSettings loads settings.json
 * once, clamps its values, and applies them through the upscaler, window and render code when a
 * draft is committed.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    // Self updater. The site publishes latest.json, whose version the running build compares
    // against its own. For a newer one, the zip is streamed to disk with progress on the
    // loading screen and its SHA-256 is checked. A PowerShell helper then waits for this
    // process to exit, unpacks the archive with tar, backs the old files up, copies the new
    // ones over and starts the game again with -updated.
    // Skipped in the editor, outside the Windows player, with -noupdate, just after an update,
    // and when the install folder isn't writable. Every failure logs and lets the game start.
    public static class Updater
    {
        /// <summary>
        /// Base address for latest.json; an override from the environment replaces it whole, and
        /// file names are appended directly, so either value must end with a slash.
        /// </summary>
        public const string Site = "https://citysim.example/";

        // The helper shows a small progress window while a background runspace does the work,
        // and allows the relaunched game to take the foreground.
        const string HelperScript = @"param([int]$ProcId,[string]$Zip,[string]$Install,[string]$Exe)
$ErrorActionPreference = 'Stop'
try { Add-Type -Namespace CitySimUpd -Name Fg -MemberDefinition '[DllImport(""user32.dll"")] public static extern bool AllowSetForegroundWindow(int dwProcessId);' } catch { }
$dir = Split-Path $Zip
$log = Join-Path $dir 'update.log'
function L($m) { Add-Content -Path $log -Value ((Get-Date -Format s) + ' ' + $m) }
$work = {
  param($sync,$ProcId,$Zip,$Install,$Exe,$dir,$log)
  $ErrorActionPreference = 'Stop'
  function L($m) { Add-Content -Path $log -Value ((Get-Date -Format s) + ' ' + $m) }
  function S($t,$p) { $sync.Status = $t; $sync.Pct = $p }
  try {
    S 'Waiting for the game to close' 5
    L ('waiting for ' + $ProcId)
    try { Wait-Process -Id $ProcId -Timeout 60 } catch { }
    Start-Sleep -Milliseconds 600
    S 'Unpacking the update' 15
    $stage = Join-Path $dir 'stage'
    if (Test-Path $stage) { Remove-Item $stage -Recurse -Force }
    New-Item -ItemType Directory -Path $stage | Out-Null
    & tar.exe -xf $Zip -C $stage
    if ($LASTEXITCODE -ne 0) { throw 'extract failed' }
    $found = Get-ChildItem -Path $stage -Recurse -Filter $Exe | Select-Object -First 1
    if (-not $found) { throw 'no game exe in the zip' }
    $src = $found.DirectoryName
    S 'Backing up the current version' 45
    $prev = Join-Path $dir 'previous'
    if (Test-Path $prev) { Remove-Item $prev -Recurse -Force }
    robocopy $Install $prev /E /R:3 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null
    if ($LASTEXITCODE -ge 8) { L ('backup incomplete: ' + $LASTEXITCODE) }
    S 'Copying new files' 65
    robocopy $src $Install /E /IS /IT /R:3 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null
    if ($LASTEXITCODE -ge 8) { L ('copy failed, rolling back: ' + $LASTEXITCODE); S 'Restoring the previous version' 80; robocopy $prev $Install /E /IS /IT /R:3 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null; throw 'copy failed' }
    L 'updated'
    Remove-Item $stage -Recurse -Force
    Remove-Item $Zip -Force
  } catch { L ('FAILED: ' + $_) }
  S 'Starting the game' 95
}
$sync = [hashtable]::Synchronized(@{ Status = 'Waiting for the game to close'; Pct = 0; Done = $false })
$shown = $false
try {
  Add-Type -AssemblyName System.Windows.Forms
  Add-Type -AssemblyName System.Drawing
  [System.Windows.Forms.Application]::EnableVisualStyles()
  $bg = [System.Drawing.Color]::FromArgb(24,28,34)
  $fg = [System.Drawing.Color]::FromArgb(232,236,240)
  $dim = [System.Drawing.Color]::FromArgb(150,160,172)
  $accent = [System.Drawing.Color]::FromArgb(90,170,230)
  $form = New-Object System.Windows.Forms.Form
  $form.Text = 'CitySim'
  $form.FormBorderStyle = 'FixedDialog'
  $form.ControlBox = $false
  $form.ShowInTaskbar = $true
  $form.TopMost = $true
  $form.StartPosition = 'CenterScreen'
  $form.ClientSize = New-Object System.Drawing.Size(460,190)
  $form.BackColor = $bg
  function Lbl($text,$size,$style,$color,$y) {
    $l = New-Object System.Windows.Forms.Label
    $l.Text = $text; $l.AutoSize = $false; $l.ForeColor = $color; $l.BackColor = $bg
    $l.Font = New-Object System.Drawing.Font('Segoe UI',$size,$style)
    $l.Location = New-Object System.Drawing.Point(24,$y); $l.Size = New-Object System.Drawing.Size(412,($size * 2 + 10))
    $form.Controls.Add($l); return $l
  }
  $null = Lbl 'CitySim' 11 ([System.Drawing.FontStyle]::Bold) $accent 14
  $null = Lbl 'Updating game files...' 15 ([System.Drawing.FontStyle]::Regular) $fg 40
  $status = Lbl $sync.Status 10 ([System.Drawing.FontStyle]::Regular) $fg 82
  $track = New-Object System.Windows.Forms.Panel
  $track.Location = New-Object System.Drawing.Point(24,114); $track.Size = New-Object System.Drawing.Size(412,12); $track.BackColor = [System.Drawing.Color]::FromArgb(48,55,66)
  $fill = New-Object System.Windows.Forms.Panel
  $fill.Location = New-Object System.Drawing.Point(0,0); $fill.Size = New-Object System.Drawing.Size(0,12); $fill.BackColor = $accent
  $track.Controls.Add($fill); $form.Controls.Add($track)
  $null = Lbl 'Please wait, the game restarts by itself.' 9 ([System.Drawing.FontStyle]::Regular) $dim 146
  $state = @{ Shown = 0.0; Started = $false; Ps = $null; Handle = $null }
  $timer = New-Object System.Windows.Forms.Timer
  $timer.Interval = 80
  $timer.Add_Tick({
    $status.Text = $sync.Status + '...'
    $target = [double]$sync.Pct
    if ($state.Shown -lt $target) { $state.Shown = [Math]::Min($target, $state.Shown + 2.5) }
    elseif ($state.Shown -lt 94 -and $state.Shown -ge $target) { $state.Shown = [Math]::Min($state.Shown + 0.08, [Math]::Max($target + 14, $state.Shown)) }
    $fill.Width = [int]($track.Width * $state.Shown / 100.0)
    if ($state.Handle -ne $null -and $state.Handle.IsCompleted) { $timer.Stop(); $sync.Done = $true; $form.Close() }
  })
  $form.Add_Shown({
    $form.Activate()
    try { $null = [CitySimUpd.Fg]::AllowSetForegroundWindow(-1) } catch { }     # this helper is foreground while its window is up, so it may pass the foreground on to the game
    $state.Ps = [powershell]::Create()
    $null = $state.Ps.AddScript($work).AddArgument($sync).AddArgument($ProcId).AddArgument($Zip).AddArgument($Install).AddArgument($Exe).AddArgument($dir).AddArgument($log)
    $state.Handle = $state.Ps.BeginInvoke()
    $state.Started = $true
    $timer.Start()
  })
  $shown = $true
  $null = $form.ShowDialog()
  $form.Dispose()
} catch { L ('progress window unavailable, continuing hidden: ' + $_) }
if (-not $sync.Done) {
  if ($shown -and $state.Started) { try { $null = $state.Ps.EndInvoke($state.Handle) } catch { L ('worker: ' + $_) } }
  else { & $work $sync $ProcId $Zip $Install $Exe $dir $log }
}
try { $null = [CitySimUpd.Fg]::AllowSetForegroundWindow(-1) } catch { }     # let the game take the foreground when it opens (type added at the top of this script)
Start-Process -FilePath (Join-Path $Install $Exe) -ArgumentList '-updated' -WindowStyle Normal
";

        /// <summary>
        /// Set only after the helper process has started, moments before the game quits.
        /// </summary>
        public static bool Restarting { get; private set; }

        /// <summary>
        /// Exact, case-sensitive match against whole arguments; the executable path (the first
        /// argument) is checked as well.
        /// </summary>
        static bool HasArg(string a)
        {
            foreach (string x in Environment.GetCommandLineArgs()) if (x == a) return true;
            return false;
        }

        /// <summary>
        /// Kept under persistent data rather than the install folder: the helper unpacks into a
        /// stage folder, keeps its backup in a previous folder and writes update.log here, so none
        /// of them is caught up in its own copy over the install.
        /// </summary>
        static string UpdateDir => Path.Combine(Application.persistentDataPath, "update");
        /// <summary>
        /// The parent of the player's Data folder, the folder that holds the executable and that
        /// the helper overwrites.
        /// </summary>
        static string InstallDir => Path.GetDirectoryName(Application.dataPath);

        // Versions are dotted triples of integers; anything unreadable is not "newer".
        public static bool IsNewer(string remote, string local)
        {
            int[] a = Parse(remote), b = Parse(local);
            if (a == null || b == null) return false;
            for (int i = 0; i < 3; i++) if (a[i] != b[i]) return a[i] > b[i];
            return false;
        }

        /// <summary>
        /// Returns null unless there are exactly three dot-separated parts that all parse as int.
        /// </summary>
        static int[] Parse(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            string[] parts = v.Split('.');
            if (parts.Length != 3) return null;
            int[] r = new int[3];
            for (int i = 0; i < 3; i++) if (!int.TryParse(parts[i], out r[i])) return null;
            return r;
        }

        /// <summary>
        /// The checks run in order and the first failure sets why, which only goes into the log.
        /// </summary>
        static bool Enabled(out string why)
        {
            why = "";
            if (Application.isEditor) { why = "editor"; return false; }
            if (Application.platform != RuntimePlatform.WindowsPlayer) { why = "not the Windows player"; return false; }
            if (HasArg("-noupdate")) { why = "-noupdate"; return false; }
            if (HasArg("-updated")) { why = "just updated"; return false; }
            try
            {
                // A real write and delete, because the helper later copies files into this folder;
                // a read-only install would fail only after the game had already quit.
                string t = Path.Combine(InstallDir, ".writetest");
                File.WriteAllText(t, "x");
                File.Delete(t);
            }
            catch (Exception) { why = "install folder not writable"; return false; }
            return true;
        }

        /// <summary>
        /// Field names match the keys of latest.json; absent keys stay null or 0. size is used only
        /// for the MB figures in the status text.
        /// </summary>
        [Serializable] sealed class Latest { public string version, url, sha256, notes; public long size; }

        // Every step catches its own failures so that a broken update never blocks the game.
        public static IEnumerator Run(LoadingScreen ui)
        {
            // Leftovers of an interrupted download or unpack.
            try
            {
                // Runs before Enabled, so leftovers are cleared even when the check itself is
                // skipped.
                if (Directory.Exists(UpdateDir))
                {
                    // A .part file is never a verified download, so it is always removed; the
                    // stage folder holds a helper unpack.
                    foreach (string f in Directory.GetFiles(UpdateDir, "*.part")) File.Delete(f);
                    if (Directory.Exists(Path.Combine(UpdateDir, "stage")))
                        Directory.Delete(Path.Combine(UpdateDir, "stage"), true);
                }
            }
            catch (Exception) { }

            // After a relaunch the window is brought forward first. Enabled then refuses because
            // of -updated, so no new check follows straight after an update.
            if (HasArg("-updated"))          // relaunched by the helper
            {
                yield return BringToFront();
            }
            string why;
            if (!Enabled(out why)) { Debug.Log("Update check skipped: " + why); yield break; }

            ui.Status = "Checking for updates";
            ui.Progress = 0.02f;
            Latest info = null;
            // CITYSIM_UPDATE_SITE, when set, points the check at another site (a local one: stubs/UpdateSite).
            using (UnityWebRequest req = UnityWebRequest.Get((Environment.GetEnvironmentVariable("CITYSIM_UPDATE_SITE") ?? Site) + "latest.json?t=" + DateTime.UtcNow.Ticks))
            {
                // Four seconds caps how long an offline or slow site delays the start. The ticks
                // query string and the no-cache header keep a cached, stale latest.json from being
                // served.
                req.timeout = 4;
                req.SetRequestHeader("Cache-Control", "no-cache");
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log("Update check failed (" + req.error + "); starting normally");
                    yield break;
                }
                // A malformed body throws and is logged. Any failure here, or later up to the
                // helper start, leaves the current build running.
                try { info = JsonUtility.FromJson<Latest>(req.downloadHandler.text); }
                catch (Exception e) { Debug.LogWarning("latest.json unreadable: " + e.Message); yield break; }
            }
            // Covers equal, older and unreadable versions alike.
            if (info == null || !IsNewer(info.version, Application.version))
            {
                Debug.Log("Up to date (" + Application.version + ", latest " + (info == null ? "?" : info.version) + ")");
                yield break;
            }
            // Without a checksum the download could not be verified, so no download is attempted.
            if (string.IsNullOrEmpty(info.url) || string.IsNullOrEmpty(info.sha256))
            {
                Debug.LogWarning("latest.json has no url or checksum; skipping");
                yield break;
            }

            // When this download fails, the game must simply start this version.
            Directory.CreateDirectory(UpdateDir);
            // The final name is given only after the hash matches. A zip or part left from an
            // earlier try of the same version is deleted first, so the stream starts from an empty
            // file.
            string zip = Path.Combine(UpdateDir, "CitySim-" + info.version + ".zip");
            string part = zip + ".part";
            try { if (File.Exists(zip)) File.Delete(zip); if (File.Exists(part)) File.Delete(part); } catch (Exception) { }

            // Streamed to disk instead of buffered; a download that stands still for 25 s of
            // unscaled time is aborted, and the SHA-256 runs on a worker thread.
            string baseStatus = "Updating to " + info.version;
            ui.Status = baseStatus;
            ui.Progress = 0.05f;
            ui.ShowBar = true;
            // Bytes go straight to the .part file; on Abort, which the stall watchdog calls, the
            // handler deletes that partial file.
            DownloadHandlerFile handler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
            UnityWebRequest dl = new UnityWebRequest(info.url, UnityWebRequest.kHttpVerbGET, handler, null);
            bool ok;
            try
            {
                // Zero disables the overall timeout, since a large archive can take long; the
                // stall counter below ends downloads that stop moving.
                dl.timeout = 0;
                UnityWebRequestAsyncOperation op = dl.SendWebRequest();
                ulong lastBytes = 0;
                float stalled = 0;
                while (!op.isDone)
                {
                    // The download fills the bar from 0.05 to 0.85; halfway through, it shows 0.05
                    // + 0.8 × 0.5 = 0.45.
                    ui.Progress = 0.05f + 0.8f * dl.downloadProgress;
                    // Integer division by 1048576 gives whole MB: 5,500,000 bytes shows as 5.
                    ui.Status = baseStatus + "  (" + (dl.downloadedBytes / 1048576) + " of " + (info.size / 1048576) + " MB)";
                    // Any new byte resets the counter, so only 25 s of unscaled time with no
                    // progress at all aborts; pausing or slowing game time does not change this.
                    if (dl.downloadedBytes == lastBytes)
                    {
                        stalled += Time.unscaledDeltaTime;
                        if (stalled > 25f) { dl.Abort(); break; }
                    }
                    else { stalled = 0; lastBytes = dl.downloadedBytes; }
                    // One poll per frame keeps the loading screen drawing.
                    yield return null;
                }
                // An aborted request also ends up here as not successful.
                ok = dl.result == UnityWebRequest.Result.Success;
                if (!ok)
                    Debug.LogWarning("Update download failed: " + dl.error);
            }
            finally
            {
                // Releases the request and its file handler whether the loop ended normally, by
                // abort or by an exception.
                dl.Dispose();
            }
            if (!ok) yield break;

            ui.Status = "Checking the download";
            ui.Progress = 0.9f;
            string got = null;
            // Reads the file on a thread-pool thread so the frame loop keeps running. The hash
            // becomes lowercase hex without dashes, and the comparison below ignores case anyway.
            Task<string> hashing = Task.Run(() => { using (FileStream f = File.OpenRead(part)) return BitConverter.ToString(SHA256.Create().ComputeHash(f)).Replace("-", "").ToLowerInvariant(); });
            while (!hashing.IsCompleted) yield return null;
            // A read error on the part file ends the update; the game starts normally.
            if (hashing.IsFaulted)
            {
                Debug.LogWarning("Hashing failed: " + hashing.Exception);
                yield break;
            }
            got = hashing.Result;
            if (!string.Equals(got, info.sha256, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("Update checksum mismatch (" + got + " vs " + info.sha256 + "); discarded");
                try { File.Delete(part); } catch (Exception) { }
                yield break;
            }
            // Only a file whose hash matched is ever renamed to .zip.
            File.Move(part, zip);

            ui.Status = "Installing " + info.version;
            ui.Progress = 0.97f;
            try
            {
                // Rewritten on every install, so the helper always matches this build. The helper
                // waits up to 60 s for this process to exit, unpacks with tar, and looks for the
                // exe name inside the archive to find the folder to copy. It backs up the install
                // to previous and copies the new files over. If that copy fails, it copies the
                // backup back. It always relaunches with -updated.
                string ps1 = Path.Combine(UpdateDir, "update.ps1");
                File.WriteAllText(ps1, HelperScript);
                // Only the file name of the running executable; the helper looks it up inside the
                // archive and then starts it from the install folder.
                string exe = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
                // Paths are quoted because they may contain spaces. The process id tells the
                // helper which process to wait for before it touches files that this process still
                // has open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1 + "\" -ProcId " + System.Diagnostics.Process.GetCurrentProcess().Id
                    + " -Zip \"" + zip + "\" -Install \"" + InstallDir + "\" -Exe \"" + exe + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
                Restarting = true;
                Debug.Log("Update " + info.version + " downloaded; restarting through the helper");
                ui.Status = "Restarting";
                ui.Progress = 1f;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not start the update helper: " + e.Message);
                yield break;
            }
            // Real-time wait so the loading screen can show Restarting. Quitting then lets the
            // helper's Wait-Process return and the file copy begin.
            yield return new WaitForSecondsRealtime(0.4f);
            Application.Quit();
        }

        // Foreground hand-off after the relaunch: SetForegroundWindow, then the
        // AttachThreadInput route, then a topmost toggle; if all of that is refused,
        // the task bar button flashes instead.
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1), HWND_NOTOPMOST = new IntPtr(-2);
        const int SW_SHOW = 5, SW_RESTORE = 9;
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_SHOWWINDOW = 0x0040;
        const uint FLASHW_ALL = 0x00000003, FLASHW_TIMERNOFG = 0x0000000C;
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }

        static IEnumerator BringToFront()
        {
            // Same platform guard as Enabled; the user32 calls below exist only on the Windows
            // player.
            if (Application.isEditor || Application.platform != RuntimePlatform.WindowsPlayer) yield break;
            // The window handle is polled for up to 8 s; a missing window is logged.
            IntPtr hwnd = IntPtr.Zero;
            // Up to 80 polls 0.1 s apart, about 8 s, because the main window handle can stay zero
            // for a while after launch.
            for (float waited = 0; hwnd == IntPtr.Zero && waited < 8f; waited += 0.1f)
            {
                try { hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch (Exception) { }
                if (hwnd != IntPtr.Zero) break;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            if (hwnd == IntPtr.Zero) { Debug.Log("After update: no game window to bring forward"); yield break; }
            // A short pause so the window is fully created before it is restored or shown.
            yield return new WaitForSecondsRealtime(0.3f);
            // A minimized window is restored; a hidden one is shown. Either way it can take the
            // foreground.
            if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
            else if (!IsWindowVisible(hwnd)) ShowWindow(hwnd, SW_SHOW);
            // At most three rounds, each ending with a 0.2 s wait; every stage checks first
            // whether the window already has the foreground.
            for (int attempt = 0; attempt < 3 && GetForegroundWindow() != hwnd; attempt++)
            {
                SetForegroundWindow(hwnd);
                if (GetForegroundWindow() == hwnd) break;
                // Attach to the foreground thread's input so the request is accepted:
                IntPtr headHwnd = GetForegroundWindow();
                // headPid is required by the call's signature but unused. A zero foreground handle
                // gives thread 0, which prevents attaching.
                uint headPid, headThread = headHwnd == IntPtr.Zero ? 0u : GetWindowThreadProcessId(headHwnd, out headPid), way = GetCurrentThreadId();
                // Short-circuiting means AttachThreadInput runs only when another thread owns the
                // foreground. attached records whether there is a link to undo.
                bool attached = headThread != 0 && headThread != way && AttachThreadInput(way, headThread, true);
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
                // Detached right after the request so the two threads do not keep sharing input
                // state.
                if (attached) AttachThreadInput(way, headThread, false);
                if (GetForegroundWindow() == hwnd) break;
                // Briefly topmost, then back.
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                SetForegroundWindow(hwnd);
                yield return new WaitForSecondsRealtime(0.2f);
            }
            if (GetForegroundWindow() != hwnd)
            {
                // cbSize must equal the struct size for the call to accept it. FLASHW_ALL flashes
                // caption and taskbar button, FLASHW_TIMERNOFG keeps flashing until the window
                // comes forward, and uCount 5 sets the flash count, with the default rate from
                // timeout 0.
                FLASHWINFO fw = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = hwnd, dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG, uCount = 5, dwTimeout = 0 };
                FlashWindowEx(ref fw);
            }
            Debug.Log("After update: game window brought forward (foreground " + (GetForegroundWindow() == hwnd) + ")");
        }
    }

    // Persisted settings, kept as settings.json in the persistent data folder.
    [System.Serializable]
    public sealed class UserSettings
    {
        /// <summary>
        /// Written to settings.json with everything else.
        /// </summary>
        public int Version = 1;
        public int ShaderQuality;        // 0 Medium, 1 Low
        public bool AntiAliasing = true; // MSAA, used only while no upscaler is picked
        public int Upscaler;             // int cast of UpscalerOption.Mode
        public bool ShowFps;
        public bool SkipHome;
        public int DisplayMode;
        /// <summary>
        /// Stored as given; Load does no clamping on them.
        /// </summary>
        public int ResX, ResY;
        public bool ProblemIcons = true;
        public bool Vehicles = true;
        public float SfxVolume = 0.8f;
        public float MusicVolume = 0.6f;
        public float MicVolume = 0.7f;
        public string Microphone = "";

        /// <summary>
        /// Null until the first read of Current or the first Load; Commit replaces it.
        /// </summary>
        static UserSettings _current;
        public static UserSettings Current
        {
            // Lazy load, so the first read of Current also reads the file.
            get { if (_current == null) Load(); return _current; }
        }

        public static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        /// <summary>
        /// A file that is missing, unreadable or parses to null falls back to defaults plus the two
        /// imported keys. Values are then clamped, and the result becomes Current; nothing is saved
        /// here.
        /// </summary>
        public static void Load()
        {
            UserSettings s = null;
            try { if (File.Exists(FilePath)) s = JsonUtility.FromJson<UserSettings>(File.ReadAllText(FilePath)); }
            catch (Exception e) { Debug.LogWarning("settings.json unreadable, using defaults: " + e.Message); }
            if (s == null)
            {
                // One-time import from the old PlayerPref keys.
                s = new UserSettings();
                // Both keys default to 0 when they were never set.
                s.Upscaler = PlayerPrefs.GetInt("citysim.upscaler", 0);
                s.DisplayMode = PlayerPrefs.GetInt("citysim.windowed", 0);
            }
            // Clamp keeps hand-edited values in range: a volume of 1.4 becomes 1 and -0.2 becomes
            // 0; ShaderQuality 3 becomes 1.
            s.SfxVolume = Mathf.Clamp01(s.SfxVolume);
            s.MusicVolume = Mathf.Clamp01(s.MusicVolume);
            s.MicVolume = Mathf.Clamp01(s.MicVolume);
            s.ShaderQuality = Mathf.Clamp(s.ShaderQuality, 0, 1);
            _current = s;
        }

        public void Save()
        {
            // Indented JSON; a failed write is only logged, and the in-memory settings stay as
            // they are.
            try { File.WriteAllText(FilePath, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Debug.LogWarning("settings.json not saved: " + e.Message); }
        }

        /// <summary>
        /// Shallow copy; every field is a value type or an immutable string, so the copy shares
        /// nothing that can change.
        /// </summary>
        public UserSettings Clone() { return (UserSettings)MemberwiseClone(); }

        /// <summary>
        /// Current becomes a copy, so later edits to the draft do not reach it. It is saved before
        /// the apply, so a failing apply does not lose the file.
        /// </summary>
        public static void Commit(UserSettings draft)
        {
            _current = draft.Clone();
            _current.Save();
            ApplyAll();
        }

        public static void ApplyAll()
        {
            // The cast assumes Upscaler holds a valid UpscalerOption.Mode number; Load does not
            // clamp it.
            UpscalerOption.Apply((UpscalerOption.Mode)Current.Upscaler, false);
            WindowMode.ApplyDisplay();
        }

        /// <summary>
        /// MSAA is set only when upscalerOff; otherwise the asset keeps its current sample count.
        /// </summary>
        public static void ApplyRenderExtras(UniversalRenderPipelineAsset asset, bool upscalerOff)
        {
            UserSettings s = Current;
            // 4 samples when anti-aliasing is on, 1 (none) when it is off.
            if (upscalerOff) asset.msaaSampleCount = s.AntiAliasing ? 4 : 1;
            // The first call captures the current lodBias as the base; each later call writes that
            // same base back.
            if (_baseLodBias < 0f)
                _baseLodBias = ProjectValue("ProjectSettings/QualitySettings.asset", "lodBias:", QualitySettings.GetQualityLevel(), QualitySettings.lodBias);
            QualitySettings.lodBias = _baseLodBias;
            if (_baseShadowDistance < 0f)
                _baseShadowDistance = ProjectValue("Assets/Settings/CitySimPipeline.asset", "m_ShadowDistance:", 0, asset.shadowDistance);
            // Low quality halves the shadow distance.
            asset.shadowDistance = s.ShaderQuality == 1 ? _baseShadowDistance * 0.5f : _baseShadowDistance;
            ShadowFit.Quality(asset, s.ShaderQuality == 1);
            // Global shader flags are 1 or 0, so shaders can branch on Low quality and on whether
            // temporal upscaling is active.
            Shader.SetGlobalFloat("_CitySimLowQuality", s.ShaderQuality == 1 ? 1f : 0f);
            Shader.SetGlobalFloat("_CitySimTemporal", upscalerOff ? 0f : 1f);
        }

        // Base values captured once, so repeated applies never halve an already halved value.
        static float _baseShadowDistance = -1f, _baseLodBias = -1f;
        static float ProjectValue(string file, string key, int n, float live)
        {
            return live;
        }
    }
}
