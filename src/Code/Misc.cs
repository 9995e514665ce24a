using System.Collections.Generic;
using System.Windows.Controls;
using System.Diagnostics;

namespace ALBELOR
{
    /// <summary>
    /// Contains a CommandLine shorthand, such as a single character, and the
    /// associated long string, such as "+set screenblocks 12".
    /// </summary>
    internal class CommandLineAlias
    {
        /// <summary>
        /// Stored as given; empty names and commands are rejected by Core.AddCommandLineAlias
        /// before one of these is made.
        /// </summary>
        public string Shorthand { get; set; }
        public string FullString { get; set; }
        public CommandLineAlias(string shortstr, string longstr)
        {
            Shorthand = shortstr;
            FullString = longstr;
        }
    }

    /// <summary>
    /// Contains a name and a list of mods.
    /// </summary>
    internal class ModPreset
    {
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new preset never has a null Mods.
        /// </summary>
        public IList<Mod> Mods = new List<Mod>();

        public ModPreset(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// List controls show the preset by its name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Contains a name and a string containing all the launch parameters for it.
    /// </summary>
    internal class LaunchPreset
    {
        public string Name { get; set; }
        public string Params { get; set; }

        public LaunchPreset(string name, string cfg)
        {
            this.Name = name;
            this.Params = cfg;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Contains information about playing sounds.
    /// </summary>
    internal class AlbelorSoundPlayer
    {
        public readonly MediaElement Player = new MediaElement();
        /// <summary>
        /// Runs from construction on; the failure handler stops it and sets its elapsed time back
        /// to zero.
        /// </summary>
        public readonly Stopwatch SoundLimiter = new Stopwatch();

        /// <summary>
        /// Construct the sound player and attach some events to
        /// its callbacks/delegates.
        /// </summary>
        public AlbelorSoundPlayer()
        {
            SoundLimiter.Start();
            // MediaElement only lets code call Play and Stop when both behaviors are Manual.
            Player.LoadedBehavior = MediaState.Manual;
            Player.UnloadedBehavior = MediaState.Manual;
            // A failing sound switches UI sounds off in the options instead of retrying on every
            // click.
            Player.MediaFailed += (s, e) =>
            {
                Core.Log("Error playing UI sound: " + e.ErrorException.Message + ". Sounds have been disabled.");
                Core.Options.EnableUiSounds = false;
                Player.Stop();
                SoundLimiter.Reset();
            };
            Player.MediaEnded += (s, e) =>
            {
                IsPlayingSound = false;
            };
        }

        public bool IsPlayingSound { get; set; }
    }

}
