/*
 * Represents a mod entry, which is a file, a folder, or a separator made from any path containing
 * the separator sign. Disabled feeds a read-once change flag; CheckForUpdates runs git in the mod
 * folder and sets HasUpdates, and both flags drive the markers in ToString and DetailedInfo. Other
 * members open the mod in Explorer, Slade or a browser and log its play time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ALBELOR
{
    /// <summary>
    /// See ListItem.
    /// </summary>
    internal class Mod : ListItem
    {
        public bool IsSeparator { get; private set; }
        public const string SeparatorSign = "---";
        public const int SeparatorLength = 30;

        /// <summary>
        /// Whether a mod is disabled will not be saved, but the program should
        /// start with all mods enabled by default.
        /// A disabled mod will not be passed to the game when one is launched.
        /// </summary>
        public bool Disabled
        {
            get => _Disabled;
            set
            {
                // Setting the same value clears a pending change, since the flag is overwritten
                // with false rather than left alone.
                HasChanged = !(_Disabled == value);
                _Disabled = value;
            }
        }
        private bool _Disabled;

        /// <summary>
        /// Reading HasChanged resets it to false.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                // A second read returns false until Disabled changes again.
                bool value = _HasChanged;
                _HasChanged = false;
                return value;
            }
            set => _HasChanged = value;
        }
        private bool _HasChanged;

        /// <summary>
        /// HasUpdates must manually be checked by calling CheckForUpdates (defined below).
        /// </summary>
        public bool HasUpdates { get; set; } = false;
        /// <summary>
        /// IsGitRepository cannot be set, only checked.
        /// </summary>
        public bool IsGitRepository => Directory.Exists(Path.Combine(Location.FullName, ".git"));

        public override bool IsValidPath => IsSeparator || base.IsValidPath;

        public Mod(string path, bool startDisabled = false) : base(path)
        {
            // The sign may appear anywhere in the path, so a name such as my---map.wad also
            // becomes a separator.
            if (path.Contains(SeparatorSign))
                IsSeparator = true;
            // Mods keep their extension, so CleanName of map.pk3 stays map.pk3, which is also the
            // key ShowPlayTime looks up.
            this.MustIncludeExtension = true;
            // Writing the backing field avoids raising HasChanged at construction.
            this._Disabled = startDisabled;
        }

        /// <summary>
        /// Gets verbose debugging information about this mod.
        /// </summary>
        public string DetailedInfo
        {
            get
            {
                if (IsSeparator)
                    return null;
                string output = Location.FullName;
                if (Disabled)
                    output += Environment.NewLine + "[X] This mod has been disabled.";
                if (!IsValidPath)
                    output += Environment.NewLine + "[???] Could not locate mod. Perhaps it was moved or deleted?";
                if (HasUpdates)
                    output += Environment.NewLine + "[UPD] This mod has an update on git.";
                return output;
            }
        }

        public async Task CheckForUpdates(Core.CheckUpdateFlags flags)
        {
            // Separators, missing paths and folders without a .git directory return before
            // anything is logged.
            if (!IsValidPath || IsSeparator || !IsGitRepository) return;
            if (!Core.CheckForGit()) return;
            Core.Log($"Checking {CleanName} for updates...");

            var StartInfo = new ProcessStartInfo(Core.Options.GitLocation)
            {   RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = Location.FullName    };
            using var git = new Process(); // What a git, am I right, folks?
            // The same Process and StartInfo are reused for each git command; Arguments are set on
            // StartInfo just before each Start.
            git.StartInfo = StartInfo;

            
            var streamResult = new System.Text.StringBuilder();
            git.OutputDataReceived += (s, e) =>
            {
                // Output of every git command run here accumulates in one builder, so the status
                // check also sees the fetch output.
                streamResult.AppendLine(e.Data);
            };
            // Both will return 0 on success and 1 on failing to reach remote
            StartInfo.Arguments = flags.HasFlag(Core.CheckUpdateFlags.Pull) ? "pull" : "fetch";
            git.Start();
            git.BeginOutputReadLine();
            await git.WaitForExitAsync();
            git.CancelOutputRead();

            bool updated = false;
            if (!flags.HasFlag(Core.CheckUpdateFlags.Pull))
            {
                StartInfo.Arguments = "status";
                git.Start();
                git.BeginOutputReadLine();
                await git.WaitForExitAsync();
                // Any occurrence of behind, in any case, in the fetch or status output marks the
                // mod as having updates; otherwise the flag is cleared.
                HasUpdates = streamResult.ToString().Contains("behind", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // In pull mode only output containing updating counts as a completed update;
                // otherwise HasUpdates keeps its earlier value.
                if (streamResult.ToString().Contains("updating", StringComparison.OrdinalIgnoreCase))
                {
                    HasUpdates = false;
                    updated = true; // Don't log it if we just logged it lol
                    Core.Log($"Updated {CleanName}.");
                }
            }

            // Logs only when requested and neither a pull updated the mod nor HasUpdates is set.
            if (!updated && !HasUpdates && flags.HasFlag(Core.CheckUpdateFlags.LogIfNoUpdates))
                Core.Log($"{CleanName} has no updates.");
        }

        public void OpenLocation()
        {
            if (IsSeparator || !IsValidPath) return; // Bad!
            // A folder is opened itself; a file is opened with its folder shown and the file
            // selected.
            string startPath = Directory.Exists(Location.FullName)
                ? $"\"{Location.FullName}\""
                : $"/select,\"{Location.FullName}\"";
            Process.Start("explorer.exe", startPath);
        }

        /// <summary>
        /// Checks the configured Slade path before passing the quoted mod path to it; problems are
        /// only logged.
        /// </summary>
        public void OpenWithSlade()
        {
            // Don't throw exception for no path entered anymore for QoL
            if (string.IsNullOrEmpty(Core.Options.SladeLocation))
            {
                Core.Log("Slade path not set up. Configure it in Config.xml.");
                return;
            }
            if (!File.Exists(Core.Options.SladeLocation))
            {
                Core.Log("Slade path is invalid. Make sure you entered its path correctly, eg: 'C:/SLADE/slade.exe'");
                return;
            }
            Process.Start(Core.Options.SladeLocation, $"\"{Location.FullName}\"");
        }

        public void OpenGitRepository()
        {
            // Try to use the default HTTPS url
            if (!Core.CheckForGit()) return;
            if (!IsGitRepository)
            {
                Core.Log(Location.Name + " is not a repository.");
                return;
            }

            var StartInfo = new ProcessStartInfo(Core.Options.GitLocation)
            {   RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = Location.FullName    };
            using var git = new Process(); // What a git, am I right, folks?
            git.StartInfo = StartInfo;

            var streamResult = new System.Text.StringBuilder();
            git.OutputDataReceived += (s, e) => { streamResult.AppendLine(e.Data); };
            StartInfo.Arguments = "config --get remote.origin.url";
            git.Start();
            git.BeginOutputReadLine();
            // Waits synchronously, so the calling thread blocks until git exits; the trimmed URL
            // is then opened through the shell only if the output contains https.
            git.WaitForExit();

            // Start a new process to avoid killing ACL when the browser closes
            if (streamResult.ToString().Contains("https", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo() { UseShellExecute = true, FileName = streamResult.ToString().Trim() });
            else
                Core.Log("Repository does not have a remote location, does not use HTTPS cloning, or some other silent error occurred.");
        }

        public void ShowPlayTime()
        {
            if (Core.AllTimes.TryGetValue(CleanName, out TimeSpan time))
            {
                // TotalHours is truncated and Minutes is the 0 to 59 remainder: 125 minutes logs 2
                // hours and 5 minutes.
                int hours = (int)time.TotalHours;
                int mins = time.Minutes;
                Core.Log($"{CleanName}: {hours} hour{( hours != 1 ? "s" : string.Empty )}" +
                         $" and {mins} minute{( mins != 1 ? "s" : string.Empty )}.");
            }
            else
                Core.Log($"{CleanName} does not have any logged play time.");
        }

        public override string ToString()
        {
            if (IsSeparator)
            {
                string output = string.Empty;
                // Each of the 30 passes adds the sign; on pass 6, after 18 dashes, a custom name
                // wrapped in spaces is inserted once.
                for (int i = 0; i < SeparatorLength; ++i)
                {
                    if (i == SeparatorSign.Length*2 && !string.IsNullOrEmpty(CustomName))
                        output += ' ' + CustomName + ' ';
                    output += SeparatorSign;
                }
                // Cutting to 90 characters keeps every separator equally wide: the name Maps gives
                // 18 + 6 + 72 = 96 characters, trimmed to 90.
                return output.Substring(0, SeparatorLength * SeparatorSign.Length);
            }
            string value = base.ToString();
            // The disabled marker wins over the update marker when both apply.
            if (Disabled)
                value = "[X] " + value;
            else if (HasUpdates)
                value = "[UPD] " + value;
            return value;
        }
    }
}
