/*
 * Defines the console commands the launcher understands. Each is a subclass of Command that
 * supplies a name, optional syntax and example text, a description, and an Execute taking the
 * already split arguments without the command name. The commands check argument counts, pick a
 * subcommand and format output, then call Core to rename, purge, list or change data, printing
 * through Core.Log. HelpCommand reads the metadata of every command in Core.AllCommands, so the
 * Args, Example and Description strings double as the user-facing documentation.
 */
using System;
using System.Linq;
using System.Text;

namespace ALBELOR
{
    #region Base Command

    /// <summary>
    /// Args and Example default to empty; HelpCommand leaves out the Syntax and Examples sections
    /// for any command that keeps those defaults.
    /// </summary>
    internal abstract class Command
    {
        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract void Execute(string[] args);

        public virtual string Args { get { return string.Empty; } }

        public virtual string Example { get { return string.Empty; } }
    }

    #endregion

    #region HelpCommand

    internal class HelpCommand : Command
    {
        public override string Name => "help";

        public override string Args => "[cmd]";

        public override string Example => "help; help rename";

        public override string Description => "Shows information about the specified command or lists all commands.";

        public override void Execute(string[] args)
        {
            // With no argument, prints one line per registered command: its name followed by its
            // Args syntax, which may be empty.
            if (args.Length == 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Available commands:" + Environment.NewLine);
                foreach (Command cmd in Core.AllCommands)
                {
                    sb.AppendLine(cmd.Name + " " + cmd.Args);
                }
                sb.Append(Environment.NewLine + "For additional help such as syntax, description, and examples for each command, " +
                          "type 'help <cmd>' without quotes, e.g. 'help rename'");

                Core.Log(sb.ToString(), Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);

                return;
            }

            // The name match is exact and case-sensitive, so 'help Rename' reports an unknown
            // command.
            Command desired = Core.AllCommands.FirstOrDefault(x => x.Name.Equals(args[0]));

            if (desired == null)
            {
                Core.Log("Unknown command '" + args[0] + "'.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                return;
            }

            // Each section is included only when its text is non-empty; for 'help clear' only the
            // Description line appears, because ClearCommand keeps the empty Args and Example.
            string usage =  !string.IsNullOrEmpty(desired.Args) ? Environment.NewLine + "Syntax: " + desired.Name + " " + desired.Args + Environment.NewLine : "";
            string desc =   !string.IsNullOrEmpty(desired.Description) ? Environment.NewLine + "Description: " + desired.Description + Environment.NewLine : "";
            string example = !string.IsNullOrEmpty(desired.Example) ? Environment.NewLine + "Examples: " + desired.Example + Environment.NewLine : "";

            Core.Log(usage + desc + example, Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
        }
    }

    #endregion

    #region Clear Command

    internal class ClearCommand : Command
    {
        public override string Name => "clear";

        public override string Description => "Clears the console.";

        public override void Execute(string[] args) => Core.ClearConsole();
    }

    #endregion

    #region Rename Command

    internal class RenameCommand : Command
    {
        public override string Name => "rename";

        public override string Args => "<engine|iwad> <new name>";

        public override string Example => "rename engine ChocDoom; rename iwad \"The Ultimate Boomfest\"";

        public override string Description => "Renames the currently selected engine or iwad. Use * for name to restore to default.";

        public override void Execute(string[] args)
        {
            // Both the type and the new name are required; arguments after the name are ignored,
            // so a name with spaces must reach Execute as a single element.
            if (args.Length < 2)
            {
                Core.Log("Insufficient arguments for '" + Name + "'", Core.LogLevel.Normal, Core.LogFlags.NoFlags);
                return;
            }

            // The type keyword is matched case-insensitively; the name in args[1] goes to Core
            // unchanged, so any special meaning such as * is decided there.
            switch (args[0].ToLowerInvariant())
            {
                case "engine":
                {
                    Core.RenameEngine(args[1]);
                    break;
                }

                case "iwad":
                {
                    Core.RenameIwad(args[1]);
                    break;
                }

                default:
                {
                    Core.Log("Unrecognized type '" + args[0] + "'", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                    break;
                }
            }
        }
    }

    #endregion

    #region PlayTime Command

    internal class PlayTimeCommand : Command
    {
        public override string Name => "playtime";

        public override string Args => "<name|all|purge #>";

        public override string Example => "playtime CCards; playtime Deathstrider; playtime all; playtime purge 20";

        public override string Description => "Shows the total play time for the found item(s). Usable on engines, IWADs, and mods. " +
                                              "Uses fuzzy searching, so partial names are possible. The launcher needs to be running for this to be tracked. " +
                                              "'Purge' will remove all items with less than the specified duration in minutes.";

        public override void Execute(string[] args)
        {
            if (args.Length < 1)
            {
                Core.Log("Insufficient arguments for '" + Name + "'", Core.LogLevel.Normal, Core.LogFlags.NoFlags);
                return;
            }

            // The purge and all keywords are checked before any name search, so items literally
            // named purge or all can't be looked up this way.
            if(args[0].Equals("purge", StringComparison.OrdinalIgnoreCase)) 
            {
                if (args.Length < 2)
                {
                    Core.Log("Duration not specified.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                    return;
                }

                // A duration that isn't an integer is dropped without any message.
                if(int.TryParse(args[1], out int minutes))
                {
                    int count = Core.PurgePlayTimes(minutes);
                    Core.Log($"Purged {count} item{(count != 1 ? "s" : "")}.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                }
            }
            else if(args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Copies the pairs to a list and compares y to x by total seconds, so the longest
                // play time comes first.
                var list = Core.AllTimes.ToList();
                list.Sort((x, y) => { return y.Value.TotalSeconds.CompareTo(x.Value.TotalSeconds); });

                Core.Log("", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                foreach(var pair in list)
                {
                    var time = Core.AllTimes[pair.Key];
                    // Hours come from TotalHours truncated, not the Hours component, so days are
                    // folded in: 25 hours 5 minutes prints as 25 hours and 5 minutes, 90 minutes
                    // as 1 hour and 30 minutes, and seconds are dropped.
                    int hours = (int)time.TotalHours;
                    int minutes = time.Minutes;
                    Core.Log($"{pair.Key}: {hours} hour{(hours != 1 ? "s" : string.Empty)} and {minutes} minute{(minutes != 1 ? "s" : string.Empty)}.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                }
            }
            else
            {
                var dict = Core.AllTimes;
                // Only keys from the search result that also exist in AllTimes are printed; the
                // time shown comes from AllTimes, not from the search result's values.
                var finds = Core.FindTimeByName(args[0]);

                if (finds.Count > 0)
                {
                    Core.Log("", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                    foreach (string key in finds.Keys)
                    {
                        if (dict.TryGetValue(key, out TimeSpan time))
                        {
                            int hours = (int)time.TotalHours;
                            int minutes = time.Minutes;
                            Core.Log($"{key}: {hours} hour{(hours != 1 ? "s" : string.Empty)} and {minutes} minute{(minutes != 1 ? "s" : string.Empty)}.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                        }
                    }
                }
                else
                {
                    Core.Log("Nothing with that name was found.", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                }
            }
        }
    }

    #endregion

    #region Alias command
    internal class AliasCommand : Command
    {
        public override string Name => "alias";

        public override string Args => "<list|add name command|remove name>";

        public override string Example => "alias list; alias add example \"-skill 4 +map MAP01 +set sv_cheats 1\"; alias remove example;";

        public override string Description => "Adds, removes, or lists all command line aliases. Use $name in command line args where " +
                                              "\"name\" is the name of the alias. It will get subtituted on game launch.";

        public override void Execute(string[] args)
        {
            if(args.Length < 1)
            {
                Core.Log("Insufficient arguments for '" + Name + "'", Core.LogLevel.Normal, Core.LogFlags.NoFlags);
                return;
            }

            if(args[0].Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                StringBuilder sb = new StringBuilder();
                // Each alias is printed as $shorthand: full text, the same form used to reference
                // it in launch arguments.
                foreach(var alias in Core.AllAliases)
                {
                    sb.AppendLine("$" + alias.Shorthand + ": " + alias.FullString);
                }

                Core.Log(sb.ToString(), Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                return;
            }

            // needs[0] marks add and needs[1] marks remove; both can't be true, and neither being
            // true means an unknown subcommand.
            bool[] needs = { args[0].Equals("add", StringComparison.OrdinalIgnoreCase), args[0].Equals("remove", StringComparison.OrdinalIgnoreCase) };
            if(!needs[0] && !needs[1])
            {
                Core.Log("Unknown subcommand '" + args[0] + "'", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                return;
            }

            // add needs a name and the command string, remove only a name; args[2] is taken whole
            // and later arguments are ignored, so a value with spaces must reach Execute as one
            // element.
            if((needs[0] && args.Length < 3)
               || (needs[1] && args.Length < 2))
            {
                Core.Log("Insufficient arguments for '" + Name + "'", Core.LogLevel.Normal, Core.LogFlags.NoTimestamp);
                return;
            }

            if (needs[0])
            {
                Core.AddCommandLineAlias(args[1], args[2]);
                return;
            }

            if (needs[1])
            {
                Core.RemoveCommandLineAlias(args[1]);
            }

        }
    }
    #endregion
}
