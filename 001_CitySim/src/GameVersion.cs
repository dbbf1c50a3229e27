/*
 * Builds the version string shown in game, falling back to "dev" whenever a player build has no
 * version, the base file is missing or malformed, git fails, or any exception occurs. In the
 * editor, Number reads the base file, asks git for a commit count, then formats the result.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CitySim
{
    /// <summary>Build version label. Player builds use Application.version; editor runs read
    /// version-base.txt two folders above the data path (major, base commit, minor) and add the
    /// number of first-parent commits since that base commit to the minor.</summary>
    public static class GameVersion
    {
        static string _label;
        /// <summary>
        /// Number never returns null, so the first result is cached and git runs at most once per
        /// session.
        /// </summary>
        public static string Label => _label ??= "Version : " + Number();
        public static string Number()
        {
            if (!Application.isEditor)
                return string.IsNullOrEmpty(Application.version) ? "dev" : Application.version;
            try
            {
                string root = Path.GetFullPath(Path.Combine(Application.dataPath, "..", ".."));
                string basePath = Path.Combine(root, "version-base.txt");
                if (!File.Exists(basePath)) return "dev";
                string major = null, sha = null;
                int minor = 0;
                foreach (var raw in File.ReadAllLines(basePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var parts = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // Only the first non-blank line not starting with # is used; fewer than three
                    // fields or a non-numeric minor gives "dev".
                    if (parts.Length < 3 || !int.TryParse(parts[2], out minor)) return "dev";
                    major = parts[0];
                    sha = parts[1];
                    break;
                }
                if (major == null) return "dev";
                string commits = Git(root, "rev-list --count --first-parent " + sha + "..HEAD");
                // Example: minor 4 plus 27 commits gives "major.031"; the 000 format pads to three
                // digits but allows more.
                return commits != null && int.TryParse(commits, out int n) ? $"{major}.{minor + n:000}" : "dev";
            }
            catch (System.Exception e) { Debug.LogWarning("Version label: " + e.Message); }
            return "dev";
        }

        static string Git(string dir, string arguments)
        {
            var psi = new ProcessStartInfo("git", arguments)
            { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Stderr drains asynchronously while stdout is read, so neither redirected pipe can
            // fill up and stall git.
            var errTask = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            errTask.Wait(3000);
            // A git that runs past three seconds is killed; a timeout or nonzero exit returns
            // null, which Number turns into "dev".
            if (!p.WaitForExit(3000)) { try { p.Kill(); } catch (System.Exception) { } return null; }
            return p.ExitCode == 0 ? output.Trim() : null;
        }
    }
}
