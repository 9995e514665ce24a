/*
 * Holds the launcher's state in static lists (engines, IWADs, the mod load order, presets,
 * aliases, play times and console lines) along with the operations that change them. The Add,
 * Remove, Select, Move and Toggle methods change these lists, log to the console buffer and raise
 * static update events with a null sender so views can refresh; several of them also call
 * SaveConfig. Init must run once at startup. It builds the theme list, reads Config.xml, locates
 * Git, rebuilds the lists through the same Add methods and finally loads Tracker.xml. LaunchGame
 * turns the current selection into a command line, starts the engine and, when it exits, credits
 * play time and writes Tracker.xml. HandleCommand and Predict drive a small typed-command console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace ALBELOR
{
    /// <summary>
    /// Static, so every member is shared process-wide and lives until the process ends; there is no
    /// instance to create.
    /// </summary>
    internal static class Core
    {
        /// <summary>
        /// Base of the releases page; OpenReleasesPage appends its argument after a slash.
        /// </summary>
        public const string ReleasesUrl = "https://repo.example/welrino-launcher/-/releases";
        /// <summary>
        /// Atom feed read by CheckForLauncherUpdates, where the first title starting with 'v' is
        /// taken as the newest tag.
        /// </summary>
        public const string TagsXmlUrl = "https://repo.example/welrino-launcher/-/tags?format=atom";
        /// <summary>
        /// Registry of console commands, filled once by the static constructor. Order matters
        /// because Predict and HandleCommand use List.Find, which returns the first match.
        /// </summary>
        private static readonly List<Command> Commands = new List<Command>();
        public static IList<Command> AllCommands => Commands;

        /// <summary>
        /// Runs before any static member of Core is first used, so the command list is ready by the
        /// time HandleCommand or Predict is called.
        /// </summary>
        static Core()
        {
            InitCommands();
        }

        private static void InitCommands()
        {
            Commands.Add(new HelpCommand());
            Commands.Add(new ClearCommand());
            Commands.Add(new RenameCommand());
            Commands.Add(new PlayTimeCommand());
            Commands.Add(new AliasCommand());
        }

        /// <summary>
        /// Suggests a completion for console input. Returns the first command name that begins with
        /// the typed text, plus how many typed characters equal it exactly. Returns null for blank
        /// input or when nothing matches.
        /// </summary>
        public static Tuple<string, int> Predict(string input)
        {
            // Only leading whitespace is dropped; trailing spaces stay part of the prefix being
            // matched.
            input = input.TrimStart();
            if (input.Length == 0)
                return null;

            var sb = new StringBuilder();
            // Case-insensitive prefix match; the first registered command whose name begins with
            // the input wins.
            Command command = Commands.Find(x => x.Name.StartsWith(input, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                sb.Append(command.Name);
                if (input.Length > command.Name.Length)
                    sb.Append(input[command.Name.Length..]);

                // Counts positions where the typed character equals the suggestion's character
                // exactly, so case differences are not counted. Example: for a command named
                // rename, typing Ren gives the suggestion rename and a count of 2, because R and r
                // differ.
                int matchingChars = 0;
                for (int i = 0; i < Math.Min(input.Length, sb.Length); i++)
                {
                    if (input[i] != sb[i])
                        continue;
                    matchingChars++;
                }

                return new Tuple<string, int>(sb.ToString(), matchingChars);
            }

            return null;
        }

        public static void HandleCommand(string input)
        {
            // Splits typed input into a command name and arguments, treating quoted text as one
            // argument, then runs the first command whose name matches.
            input = input.Trim();
            if (input.Length == 0)
                return;
            // Single quotes become double quotes, so either kind can wrap an argument; mixing them
            // pairs a ' with a ".
            input = input.Replace('\'', '"');
            // Special handling for quotes.
            var quotes = new List<string>();
            StringBuilder curQuote = null;
            // Walks the text once, toggling on each quote, so the characters between an opening
            // and a closing quote are gathered as one entry. A final unclosed quote contributes
            // nothing, so its words are split normally.
            foreach (char c in input)
            {
                if (c == '"')
                {
                    if (curQuote == null)
                        curQuote = new StringBuilder();
                    else
                    {
                        quotes.Add(curQuote.ToString());
                        curQuote = null;
                    }
                    continue;
                }
                curQuote?.Append(c);
            }

            // Quote characters are stripped after collection. Each quoted span with real content
            // then has its spaces swapped for '‡', so the split below keeps it as one token.
            // Example: rename 'My Engine' becomes rename My‡Engine, splits into two tokens, and
            // the second is restored to My Engine.
            input = input.Replace("\"", string.Empty);
            // Blank spans are dropped because String.Replace throws on an empty search string, and
            // a span of only spaces would turn every separator into '‡'.
            quotes.RemoveAll(x => string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x));
            foreach (string s in quotes)
                input = input.Replace(s, s.Replace(' ', '‡'));

            string[] split = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Input made only of quotes, such as '', leaves nothing to split, so the call ends
            // silently.
            if (split.Length == 0)
                return;
            for (int i = 0; i < split.Length; i++)
                split[i] = split[i].Replace('‡', ' ');

            // The restored text, not the raw input, is what gets logged.
            input = input.Replace('‡', ' ');
            // The first token picks the command case-insensitively. The remaining tokens become
            // its arguments, or an empty array when there are none.
            Command command = Commands.Find(x => x.Name.Equals(split[0], StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                // Logged with a timestamp as an echo of what ran, before the command produces any
                // output of its own.
                Log(input);
                command.Execute(split.Length > 1 ? split[1..] : Array.Empty<string>());
                return;
            }

            // Unknown names are reported without a timestamp.
            Log($"Unknown command '{split[0]}'.", flags: LogFlags.NoTimestamp);
        }

        /// <summary>
        /// Raised with a null sender whenever the matching list or selection changes; the arguments
        /// carry the list to show and the item to select.
        /// </summary>
        public static event ItemUpdateEvent OnEngineUpdate;
        public static event ItemUpdateEvent OnIwadUpdate;
        /// <summary>
        /// Some callers raise this with null arguments instead of a ModUpdateEventArgs.
        /// </summary>
        public static event ModUpdateEvent OnModUpdate;
        public static event ItemUpdateEvent OnModPresetUpdate;
        public static event ItemUpdateEvent OnLaunchPresetUpdate;
        public static event PropertyChangedEventHandler OnPropertyChanged;

        /// <summary>
        /// Guards ConsoleLines. Log, ClearConsole and SaveLogFile all take it because the game-exit
        /// handler and mod update checks log from worker threads.
        /// </summary>
        private static readonly object LogLock = new object();
        /// <summary>
        /// With None, only Critical messages reach the console; any other value lets every level
        /// through.
        /// </summary>
        public static LogLevel EnableLogging { get; set; } = LogLevel.None;
        /// <summary>
        /// One shared stopwatch for the current play session. LaunchGame starts it, and the
        /// engine's Exited handler stops and resets it.
        /// </summary>
        private static Stopwatch TimeTracker { get; set; } = new Stopwatch();
        private static readonly List<Engine> Engines = new List<Engine>();
        private static readonly List<Iwad> Iwads = new List<Iwad>();
        private static readonly List<Mod> Mods = new List<Mod>();
        private static readonly List<ModPreset> ModPresets = new List<ModPreset>();
        private static readonly List<LaunchPreset> LaunchPresets = new List<LaunchPreset>();
        /// <summary>
        /// Snapshot of the engine, the IWAD and the enabled mods at launch, so edits made while the
        /// game runs don't change who is credited with play time. The IWAD entry may be null.
        /// </summary>
        private static readonly List<ListItem> TrackedItems = new List<ListItem>();
        private static readonly List<CommandLineAlias> Aliases = new List<CommandLineAlias>();
        /// <summary>
        /// Play minutes keyed by each item's CleanName, loaded from Tracker.xml by Init and written
        /// back by SaveTimes.
        /// </summary>
        private static readonly Dictionary<string, TimeSpan> PlayTimes = new Dictionary<string, TimeSpan>();

        /// <summary>
        /// The raw console text.
        /// </summary>
        private static readonly List<string> ConsoleLines = new List<string>();
        /// <summary>
        /// All the console text in a single string.
        /// </summary>
        public static string ConsoleText
        {
            // Rebuilt on every read, with each line followed by a newline.
            get
            {
                var sb = new StringBuilder();
                foreach (string line in ConsoleLines)
                    sb.AppendLine(line);
                return sb.ToString();
            }
        }

        /// <summary>
        /// The *actual* version number of this build.
        /// </summary>
        public static int VersionNumber => int.Parse(Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion.Replace(".", string.Empty));
        /// <summary>
        /// Combines the product name and current version of the program. 
        /// </summary>
        public static string NameAndVersion
        {
            get
            {
                FileVersionInfo v = Process.GetCurrentProcess().MainModule.FileVersionInfo;
                return $"{v.ProductName} {v.ProductVersion}";
            }
        }
        /// <summary>
        /// Width then height in pixels. Init clamps the saved values to the primary screen, and
        /// SaveConfig writes them as WIDTHxHEIGHT.
        /// </summary>
        public static int[] WindowResolution = { 800, 650 };

        /// <summary>
        /// LaunchGame and GetLaunchCommandLine refuse to run while this is null.
        /// </summary>
        public static Engine SelectedEngine { get; set; }
        /// <summary>
        /// Typed as ListItem, although SelectIwad only assigns Iwad objects. When null, -iwad is
        /// left off the command line.
        /// </summary>
        public static ListItem SelectedIwad { get; set; }
        private static string _ExtraParams = string.Empty;
        /// <summary>
        /// Free-form arguments appended after the generated ones at launch. The setter raises
        /// OnPropertyChanged, so assignments from LoadLaunchPreset or Init reach bound views.
        /// </summary>
        public static string ExtraParams
        {
            get => _ExtraParams;
            set
            {
                _ExtraParams = value;
                OnPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ExtraParams)));
            }
        }

        /// <summary>
        /// Makes the arguments that get sent to the engine based on the currently selected engine, IWAD, and mods. 
        /// </summary>
        /// <returns></returns>
        private static string GetLaunchCommandLine()
        {
            // Returns null without an engine; LaunchGame checks the same condition first.
            if (SelectedEngine == null)
                return null;

            // Produces, for example, -iwad "C:\w\base.wad" -file "C:\m\a.pk3" "C:\m\b.wad" -deh
            // "C:\m\b.deh", followed by the expanded extra arguments. Every path is wrapped in
            // double quotes so spaces inside paths survive.
            var sb = new StringBuilder();
            if (SelectedIwad != null)
                sb.Append($"-iwad \"{SelectedIwad.Location.FullName}\" ");
            
            // Separators and disabled mods are left out; the order of the rest is the load order
            // handed to the engine.
            var list = Mods.FindAll(x => !x.IsSeparator && !x.Disabled);
            if (list.Count > 0)
            {
                sb.Append("-file");
                foreach (Mod mod in list)
                    sb.Append($" \"{mod.Location.FullName}\"");

                // Look for DeH files
                bool foundDeh = false;
                // For each listed mod with an extension, a file at the same path with a .deh
                // extension is passed too, and -deh is written once before the first such file.
                // Example: if C:\m\x.wad has C:\m\x.deh beside it, -deh "C:\m\x.deh" is added.
                foreach (Mod mod in list)
                {
                    if (string.IsNullOrEmpty(mod.Location.Extension) || mod.Disabled)
                        continue;
                    string dehPath = Path.ChangeExtension(mod.Location.FullName, ".deh");
                    if (File.Exists(dehPath))
                    {
                        if (!foundDeh)
                        {
                            sb.Append(" -deh");
                            foundDeh = true;
                        }
                        sb.Append($" \"{dehPath}\"");
                    }
                }
            }

            // Aliases.
            string extraParams = ExtraParams;
            // Each $shorthand in the extra arguments is replaced, ignoring case, by the alias's
            // full text. Example: the alias fast = -fast -skill 4 turns "$FAST +map 1" into "-fast
            // -skill 4 +map 1". Aliases are applied one after another in list order.
            foreach (CommandLineAlias alias in Aliases)
                extraParams = extraParams.Replace($"${alias.Shorthand}", alias.FullString, StringComparison.OrdinalIgnoreCase);
            
            // Double spaces in the generated part collapse to one, and the extra arguments follow
            // after a single space.
            return $"{sb.ToString().Replace("  ", " ")} {extraParams}";
        }

        /// <summary>
        /// Launches the game based on the currently selected engine, IWAD, and load order.
        /// </summary>
        /// <returns>Whether launching the game was successful.</returns>
        public static bool LaunchGame()
        {
            if (SelectedEngine == null)
            {
                Log("No engine selected.");
                return false;
            }

            // Missing files are only reported, not removed. The views are refreshed, and launching
            // continues unless the engine file itself is gone.
            if (CheckMissingFiles())
            {
                OnModUpdate?.Invoke(null, null);
                OnIwadUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = Iwads, ToSelect = SelectedIwad });
                OnEngineUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = Engines, ToSelect = SelectedEngine });
            }

            if (!File.Exists(SelectedEngine.Location.FullName))
            {
                Log($"Cannot find the engine specified.");
                return false;
            }

            Log($"Launching {SelectedEngine}.");
            // Timing starts before the process does and covers the whole session until Exited
            // fires.
            TimeTracker.Start();

            // The credited items are captured now; a null SelectedIwad is stored as is and skipped
            // later.
            TrackedItems.Clear();
            TrackedItems.Add(SelectedEngine);
            TrackedItems.Add(SelectedIwad);
            TrackedItems.AddRange(Mods.FindAll(x => !x.Disabled && !x.IsSeparator));

            var proc = new Process();
            string commandLine = GetLaunchCommandLine();
            // The engine runs with its own folder as the working directory, so relative paths it
            // opens resolve next to the executable.
            proc.StartInfo = new ProcessStartInfo(SelectedEngine.Location.FullName, commandLine)
            {
                WorkingDirectory = SelectedEngine.Location.DirectoryName
            };
            // Exited is raised only when this is true.
            proc.EnableRaisingEvents = true;
            proc.Start();
            proc.Exited += (s, e) =>
            {
                // Runs when the game closes. If the session reached PlayTimeTrackingThreshold
                // minutes, each tracked item gets the full length added; shorter sessions credit
                // nothing. Example: with a threshold of 5, a 12.5 minute session adds 12.5 minutes
                // to the engine, the IWAD and each enabled mod, and a 3 minute session adds none.
                TimeTracker.Stop();
                foreach (ListItem item in TrackedItems)
                {
                    if (item == null)
                        continue;

                    if (TimeTracker.Elapsed.TotalMinutes >= Options.PlayTimeTrackingThreshold)
                    {
                        TimeSpan adding = TimeSpan.FromMinutes(TimeTracker.Elapsed.TotalMinutes);
                        if (PlayTimes.TryGetValue(item.CleanName, out TimeSpan foundTime))
                            adding = adding.Add(foundTime);
                        PlayTimes[item.CleanName] = adding;
                    }
                }
                // Reset clears the elapsed time so the next launch measures from zero.
                TimeTracker.Reset();

                // An exception while writing Tracker.xml is caught and logged as Critical. NoSpam
                // drops the message if the last console line already holds it.
                try
                {
                    SaveTimes();
                }
                catch
                {
                    Log($"Multiple instances of {SelectedEngine} were closed at the same time. Incorrect play times may have been logged.", level: LogLevel.Critical, flags: LogFlags.NoSpam);
                }
                proc.Dispose();
            };

            return true;
        }

        /// <summary>
        /// Logs one Critical line for each engine, IWAD or load-order entry whose IsValidPath is
        /// false. Returns true if there was at least one; nothing is removed from the lists.
        /// </summary>
        public static bool CheckMissingFiles()
        {
            var all = new List<ListItem>();
            all.AddRange(Engines);
            all.AddRange(Iwads);
            all.AddRange(Mods);

            bool missingFile = false;
            foreach (ListItem item in all)
            {
                if (item.IsValidPath)
                    continue;
                Log($"Cannot find {item.Location.Name}.", level: LogLevel.Critical);
                missingFile = true;
            }
            return missingFile;
        }

        /// <summary>
        /// Adds a new engine from a file path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fromInit"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static Engine AddEngine(string path, bool fromInit = false, int index = -1)
        {
            // Duplicates are detected by exact, case-sensitive full-path comparison, and the call
            // then returns null with nothing changed.
            if (Engines.Exists(x => x.Location.FullName == path))
                return null;

            var newItem = new Engine(path);
            // An index of -1 appends; any other value inserts at that position.
            Engines.Insert(index == -1 ? Engines.Count : index, newItem);
            Log($"Added engine \"{newItem}\".");

            // The first engine added is always selected. Later ones are selected only when added
            // outside Init with AutoselectNewEngines on; during Init, the saved LastSelected flag
            // decides instead.
            if (Engines.Count == 1 || (!fromInit && Options.AutoselectNewEngines))
                SelectEngine(newItem);
            OnEngineUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllEngines, ToSelect = SelectedEngine });
            // Every successful add rewrites Config.xml, including the adds Init makes while
            // loading.
            SaveConfig();
            return newItem;
        }

        public static IList<Engine> AllEngines => Engines;
        public static void SelectEngine(Engine newEngine)
        {
            // A null engine is reported and the current selection is kept.
            if (newEngine == null)
            {
                Log("Invalid engine.");
                return;
            }

            SelectedEngine = newEngine;
            Log($"Engine changed to {newEngine}.");
        }

        public static void RemoveEngine(Engine item)
        {
            if (item == null)
                return;
            
            // The selection is cleared first, then the first remaining engine is selected. So
            // removing any engine, selected or not, moves the selection to the top entry.
            if (item == SelectedEngine)
                SelectedEngine = null;
            if (Engines.Remove(item))
            {
                Log($"Removed engine \"{item}\".");
                if (Engines.Count == 0)
                    Log($"No engine selected.");
                else
                    SelectEngine(Engines[0]);
                OnEngineUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllEngines, ToSelect = SelectedEngine });
                SaveConfig();
            }
        }

        public static void RenameEngine(string newName)
        {
            if (SelectedEngine == null)
            {
                Log("No engine selected.");
                return;
            }

            // '*' becomes null so it takes the same path as a blank name, which clears CustomName.
            if (newName == "*") // Rename to *.
                newName = null;

            if (string.IsNullOrEmpty(newName) || string.IsNullOrWhiteSpace(newName))
            {
                // Revert back to regular name.
                string oldName = SelectedEngine.CleanName;
                SelectedEngine.CustomName = string.Empty;
                Log($"Restored {oldName}'s name to {SelectedEngine}.", flags: LogFlags.NoTimestamp);
                OnEngineUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllEngines });
                return;
            }

            // The message is built before CustomName changes, so it prints the item as it was.
            Log($"Engine {SelectedEngine} renamed to {newName}.", flags: LogFlags.NoTimestamp);
            SelectedEngine.CustomName = newName;
            OnEngineUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllEngines });
        }

        /// <summary>
        /// Adds each path not already present, matched by exact full path. The index is used only
        /// for a single path; with several paths each new one is appended in the given order.
        /// Returns the first newly added IWAD, or null if every path was a duplicate, in which case
        /// no event fires and nothing is saved.
        /// </summary>
        public static Iwad AddIwad(string[] paths, bool fromInit = false, int index = -1)
        {
            Iwad firstNew = null;
            foreach (string path in paths)
            {
                if (Iwads.Exists(x => x.Location.FullName == path))
                    continue;

                var newItem = new Iwad(path);
                if (firstNew == null)
                    firstNew = newItem;
                Iwads.Insert(index == -1 || paths.Length > 1 ? Iwads.Count : index, newItem);
                Log($"Added IWAD \"{newItem}\".");
            }

            if (firstNew != null)
            {
                // The first new IWAD is selected when it is the only one, when nothing is
                // selected, or when exactly one path was added outside Init with
                // AutoselectNewIwads on.
                if (Iwads.Count == 1 || SelectedIwad == null || (!fromInit && paths.Length == 1 && Options.AutoselectNewIwads))
                    SelectIwad(firstNew);

                OnIwadUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllIwads, ToSelect = SelectedIwad });
                SaveConfig();
            }

            return firstNew;
        }

        public static IList<Iwad> AllIwads => Iwads;
        public static void SelectIwad(Iwad newIwad)
        {
            if (newIwad == null)
            {
                Log("Invalid IWAD.");
                return;
            }

            SelectedIwad = newIwad;
            Log($"IWAD changed to {newIwad}.");
        }

        public static void RemoveIwad(Iwad item)
        {
            if (item == null)
                return;

            // As with engines, any successful removal selects the first remaining IWAD.
            if (item == SelectedIwad)
                SelectedIwad = null;
            if (Iwads.Remove(item))
            {
                Log($"Removed IWAD \"{item}\".");
                if (Iwads.Count == 0)
                    Log($"No IWAD selected.");
                else
                    SelectIwad(Iwads[0]);
                OnIwadUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllIwads, ToSelect = SelectedIwad });
                SaveConfig();
            }
        }

        public static void RenameIwad(string newName)
        {
            if (SelectedIwad == null)
            {
                Log("No IWAD selected.");
                return;
            }

            if (newName == "*") // Rename to *.
                newName = null;

            if (string.IsNullOrEmpty(newName) || string.IsNullOrWhiteSpace(newName))
            {
                // Revert back to regular name.
                string oldName = SelectedIwad.CleanName;
                SelectedIwad.CustomName = string.Empty;
                Log($"Restored {oldName}'s name to {SelectedIwad}.", flags: LogFlags.NoTimestamp);
                OnIwadUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllIwads });
                return;
            }

            Log($"IWAD {SelectedIwad} renamed to {newName}.", flags: LogFlags.NoTimestamp);
            SelectedIwad.CustomName = newName;
            OnIwadUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllIwads });
            SaveConfig();
        }

        public static void AddSeparator(int index = -1)
        {
            // A separator is a Mod built from SeparatorSign. It is skipped at launch, when
            // toggling and in the load-order text, and is saved as that sign. An index above -1
            // inserts there; otherwise it is appended and the view is asked to scroll down.
            var item = new Mod(Mod.SeparatorSign, false);
            if (index > -1)
                Mods.Insert(index, item);
            else
                Mods.Add(item);
            OnModUpdate?.Invoke(null, new ModUpdateEventArgs { ScrollToBottom = true });
        }

        public static void RenameSeparator(Mod sep, string newName)
        {
            // Logs only on a real change, with the wording chosen by which side is empty. The name
            // is assigned and the view refreshed either way.
            if (sep.CustomName != newName)
            {
                if (string.IsNullOrEmpty(newName))
                    Log($"Cleared separator name.");
                else if (string.IsNullOrEmpty(sep.CustomName))
                    Log($"Renamed separator to {newName}.");
                else
                    Log($"Renamed separator from {sep.CustomName} to {newName}.");
            }
            sep.CustomName = newName;
            OnModUpdate?.Invoke(null, new ModUpdateEventArgs());
        }

        /// <summary>
        /// With recursive set, a directory is expanded one level. Its subfolders (unless filesOnly)
        /// and files are each added as entries through a non-recursive call, so subfolders become
        /// entries rather than being searched. Without recursive, a directory path is added as a
        /// single entry.
        /// </summary>
        public static void AddMod(IEnumerable<string> paths, bool recursive = false, bool filesOnly = false)
        {
            if (paths == null)
                return;
            int numberAdded = 0;
            foreach (string path in paths)
            {
                if (recursive && Directory.Exists(path)) // Recursive directory loading.
                {
                    var files = new List<string>();
                    if (!filesOnly)
                        files.AddRange(Directory.GetDirectories(path)); 
                    files.AddRange(Directory.GetFiles(path)); 
                    // The nested call raises its own update when it adds anything.
                    AddMod(files);
                    continue; 
                }

                // An exact full-path match skips entries already in the load order.
                if (Mods.Exists(x => x.Location.FullName == path))
                    continue;

                var mod = new Mod(path);
                Mods.Add(mod);
                numberAdded++;
            }

            if (numberAdded > 0)
                OnModUpdate?.Invoke(null, new ModUpdateEventArgs { ScrollToBottom = true });
        }

        /// <summary>
        /// Useful for adding copies of mods.
        /// </summary>
        /// <param name="mods"></param>
        public static void AddMod(IEnumerable<Mod> mods)
        {
            if (mods == null)
                return;
            int numberAdded = 0;
            foreach (Mod mod in mods)
            {
                if (!mod.IsSeparator && Mods.Exists(x => x.Location.FullName == mod.Location.FullName))
                    continue;
                Mods.Add(mod);
                numberAdded++;
            }

            if (numberAdded > 0)
                OnModUpdate?.Invoke(null, new ModUpdateEventArgs { ScrollToBottom = true });
        }

        /// <summary>
        /// The entire load order.
        /// </summary>
        public static IList<Mod> AllMods => Mods;

        public static void RemoveMod(IEnumerable<Mod> items)
        {
            // Items not in the load order are ignored, and the view is refreshed only if something
            // was removed.
            int numberRemoved = 0;
            foreach (Mod item in items)
            {
                if (Mods.Remove(item))
                    numberRemoved++;
            }
            if (numberRemoved > 0)
                OnModUpdate?.Invoke(null, null);
        }

        public enum MoveDirection { Up, Down }
        /// <summary>
        /// Shifts every selected mod one step as a block, keeping their relative order. Up scans
        /// from the top, swapping each selected mod with the one above; Down scans from the bottom.
        /// Example: moving B and C up in [A, B, C] gives [B, A, C], then [B, C, A]. If a selected
        /// mod already sits at the end it would move toward, the call returns before any swap and
        /// raises no update.
        /// </summary>
        public static void MoveMod(IEnumerable<Mod> items, MoveDirection dir)
        {
            var list = new List<Mod>(items);
            switch (dir)
            {
                case MoveDirection.Up:
                    for (int i = 0; i < Mods.Count; i++)
                    {
                        for (int j = 0; j < list.Count; j++)
                        {
                            if (Mods[i] != list[j])
                                continue;
                            if (i == 0)
                                return;
                            Mod old = Mods[i - 1];
                            Mods[i - 1] = list[j];
                            Mods[i] = old;
                            list[j].HasChanged = true;
                            break;
                        }
                    }
                    break;
                case MoveDirection.Down:
                    for (int i = Mods.Count - 1; i >= 0; i--)
                    {
                        for (int j = list.Count - 1; j >= 0; j--)
                        {
                            if (Mods[i] != list[j])
                                continue;
                            if (i == Mods.Count - 1)
                                return;
                            Mod old = Mods[i + 1];
                            Mods[i + 1] = list[j];
                            Mods[i] = old;
                            list[j].HasChanged = true;
                            break;
                        }
                    }
                    break;
            }
            OnModUpdate?.Invoke(null, null);
        }

        /// <summary>
        /// Separators are excluded. If every selected mod is disabled, all are enabled; otherwise
        /// all are disabled. Example: three selected with one disabled leaves all three disabled,
        /// and toggling again enables all three.
        /// </summary>
        public static void ToggleMod(IEnumerable<Mod> items)
        {
            var toToggle = new List<Mod>(items);
            toToggle.RemoveAll(x => x.IsSeparator);
            int disabledCount = toToggle.FindAll(x => x.Disabled).Count;
            toToggle.ForEach(x =>
            {
                x.Disabled = !(disabledCount == toToggle.Count);
                x.HasChanged = true;
            });
            OnModUpdate?.Invoke(null, null);
        }

        /// <summary>
        /// Converts the current load order to text for easier reading.
        /// </summary>
        /// <returns></returns>
        public static string GetLoadOrderAsText()
        {
            var text = new StringBuilder();
            // num counts only listed mods, so a line break follows every fifth listed name. " ---
            // " follows the others unless the entry is last in the whole load order. Example: six
            // enabled, valid mods give names 1 to 4 joined by ---, a newline after the fifth, then
            // the sixth. Returns null when nothing qualifies.
            int num = 0;
            for (int i = 0; i < Mods.Count; i++)
            {
                Mod mod = Mods[i];
                if (!mod.IsSeparator && !mod.Disabled && mod.IsValidPath)
                {
                    text.Append($"{mod.Location.Name}{((num % 5 == 4) ? Environment.NewLine : (i < Mods.Count - 1) ? " --- " : "")}");
                    num++;
                }
            }
            return text.Length > 0 ? text.ToString() : null;
        }

        /// <summary>
        /// Matches keys that contain the query's characters in order, not necessarily adjacent,
        /// ignoring case and spaces; the query is cut to 64 characters first. Example: abc matches
        /// "A Big Cat" (abigcat) but not "Cab". An empty query matches every key.
        /// </summary>
        public static IReadOnlyDictionary<string, TimeSpan> FindTimeByName(string partial)
        {
            partial = partial[..Math.Min(64, partial.Length)].Replace(" ", string.Empty).ToLowerInvariant();
            var foundTimes = new Dictionary<string, TimeSpan>();
            foreach (string key in PlayTimes.Keys)
            {
                int totalMatchingChars = 0;
                string modified = key.Replace(" ", string.Empty).ToLowerInvariant();
                int index = 0;
                foreach (char c in modified)
                {
                    // Stopping once the whole query has matched prevents reading past the end of
                    // partial.
                    if (index == partial.Length)
                        break;
                    if (c == partial[index])
                    {
                        totalMatchingChars++;
                        index++;
                    }
                }

                if (totalMatchingChars == partial.Length)
                    foundTimes.Add(key, PlayTimes[key]);
            }
            return foundTimes;
        }

        /// <summary>
        /// Counts the entries under min minutes and removes them. Tracker.xml is rewritten only
        /// when at least one was dropped.
        /// </summary>
        public static int PurgePlayTimes(int min)
        {
            int output = 0;
            foreach (string key in PlayTimes.Keys)
            {
                if (PlayTimes[key].TotalMinutes < min)
                {
                    PlayTimes.Remove(key);
                    output++;
                }
            }
            if (output > 0) // Save if changes were found.
                SaveTimes();
            return output;
        }

        public static IList<ModPreset> AllModPresets => ModPresets;
        /// <summary>
        /// Outcome of the preset and alias add methods: Fail when rejected, Add for a new entry,
        /// Update when an entry with the same name was changed.
        /// </summary>
        public enum AddResult { Fail, Add, Update }
        /// <summary>
        /// With no list, the current load order is used, and an empty list fails. Names match
        /// exactly and case-sensitively, and an existing preset keeps its position. The list event
        /// fires only for a new preset, but Config.xml is written in both cases.
        /// </summary>
        public static AddResult AddModPreset(string name, IList<Mod> list = null, int index = -1)
        {
            if (string.IsNullOrEmpty(name))
            {
                Log("Cannot make a preset with an empty name.");
                return AddResult.Fail;
            }

            if (list == null)
                list = Mods;
            if (list.Count == 0)
                return AddResult.Fail;

            AddResult result = AddResult.Add;
            ModPreset preset = ModPresets.Find(x => x.Name == name);
            if (preset == null)
            {
                preset = new ModPreset(name);
                ModPresets.Insert(index == -1 ? ModPresets.Count : index, preset);
                Log($"Added new mod preset \"{name}\".");
            }
            else
            {
                Log($"Updated existing mod preset \"{name}\".");
                result = AddResult.Update;
            }

            // Check for reference copies if using a mod preset.
            if (list == Mods)
            {
                // Snapshotting the live load order as shallow copies means later edits to the load
                // order leave the preset alone. A passed-in list, such as the ones Init builds, is
                // adopted by reference instead.
                preset.Mods.Clear();
                foreach (Mod mod in list)
                    preset.Mods.Add((Mod)mod.ShallowCopy());
            }
            else
            {
                preset.Mods = list;
            }

            if (result == AddResult.Add)
                OnModPresetUpdate?.Invoke(null, new ItemUpdateEventArgs() { NewList = AllModPresets });
            SaveConfig();

            return result;
        }

        public static void RemoveModPreset(ModPreset item)
        {
            if (item == null)
                return;

            if (ModPresets.Remove(item))
            {
                Log($"Removed mod preset \"{item}\".");
                OnModPresetUpdate?.Invoke(null, new ItemUpdateEventArgs() { NewList = AllModPresets });
            }
            // Saved even when the preset was not in the list.
            SaveConfig();
        }

        public static void LoadModPreset(ModPreset item)
        {
            if (item == null)
                return;
            Mods.Clear();

            // Important part here: we need to load copies so changing things doesn't break the preset.
            foreach (Mod mod in item.Mods)
                Mods.Add((Mod)mod.ShallowCopy());

            OnModUpdate?.Invoke(null, null);
            Log($"Loaded mod preset \"{item.Name}\".");
            // Separators are not path-checked; missing files are reported but stay in the load
            // order.
            foreach (Mod mod in item.Mods)
            {
                if (!mod.IsSeparator && !mod.IsValidPath)
                    Log($"Cannot find {mod.Location.Name}.");
            }
        }

        public static IList<LaunchPreset> AllLaunchPresets => LaunchPresets;
        /// <summary>
        /// A null cfg means the current ExtraParams are used, and the call fails only when both are
        /// empty. The stored parameters are assigned for new and existing presets alike.
        /// </summary>
        public static AddResult AddLaunchPreset(string name, string cfg = null, int index = -1)
        {
            if (string.IsNullOrEmpty(name))
            {
                Log("Cannot make a preset with an empty name.");
                return AddResult.Fail;
            }

            if (string.IsNullOrEmpty(cfg) && string.IsNullOrEmpty(ExtraParams))
            {
                Log("Cannot make a preset with no command line arguments.");
                return AddResult.Fail;
            }

            AddResult result = AddResult.Add;
            LaunchPreset preset = LaunchPresets.Find(x => x.Name == name);
            if (preset == null)
            {
                preset = new LaunchPreset(name, cfg ?? ExtraParams);
                LaunchPresets.Insert(index == -1 ? LaunchPresets.Count : index, preset);
                Log($"Added new launch preset \"{name}\".");
            }
            else
            {
                Log($"Updated existing launch preset \"{name}\".");
                result = AddResult.Update;
            }

            preset.Params = cfg ?? ExtraParams;
            if (result == AddResult.Add)
                OnLaunchPresetUpdate?.Invoke(null, new ItemUpdateEventArgs { NewList = AllLaunchPresets });
            SaveConfig();

            return result;
        }

        public static void RemoveLaunchPreset(LaunchPreset item)
        {
            if (item == null)
                return;

            if (LaunchPresets.Remove(item))
            {
                Log($"Removed launch preset \"{item}\".");
                OnLaunchPresetUpdate?.Invoke(null, new ItemUpdateEventArgs() { NewList = AllLaunchPresets });
            }
        }

        public static void LoadLaunchPreset(LaunchPreset item)
        {
            if (item == null)
                return;
            // Assigning ExtraParams raises its change notification, so bound views pick up the
            // preset.
            ExtraParams = item.Params;
            Log($"Loaded launch preset \"{item.Name}\".");
        }

        public static IList<CommandLineAlias> AllAliases => Aliases;
        /// <summary>
        /// Rejects names with spaces, empty names and empty text. GetLaunchCommandLine looks for
        /// the shorthand after a $ sign. An existing alias with exactly the same shorthand gets its
        /// text replaced, and every accepted call saves the config.
        /// </summary>
        public static AddResult AddCommandLineAlias(string name, string cmd)
        {
            if (name.Contains(' '))
            {
                Log("Aliases cannot have spaces in them.", flags: LogFlags.NoTimestamp);
                return AddResult.Fail;
            }

            if (string.IsNullOrEmpty(name))
            {
                Log("Cannot make an alias with an empty name.", flags: LogFlags.NoTimestamp);
                return AddResult.Fail;
            }

            if (string.IsNullOrEmpty(cmd))
            {
                Log("Cannot make an alias with no command line arguments.", flags: LogFlags.NoTimestamp);
                return AddResult.Fail;
            }

            AddResult result = AddResult.Add;
            CommandLineAlias alias = Aliases.Find(x => x.Shorthand == name);
            if (alias == null)
            {
                alias = new CommandLineAlias(name, cmd);
                Aliases.Add(alias);
                Log($"Added new command line alias \"{name}\".", flags: LogFlags.NoTimestamp);
            }
            else
            {
                alias.FullString = cmd;
                Log($"Updated existing command line alias \"{name}\".", flags: LogFlags.NoTimestamp);
                result = AddResult.Update;
            }
            SaveConfig();

            return result;
        }

        public static void RemoveCommandLineAlias(string name)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name))
                return;

            // Removes every alias whose shorthand equals the name ignoring case, and saves whether
            // or not one was found.
            if (Aliases.RemoveAll(x => x.Shorthand.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0)
                Log($"Removed command line alias \"{name}\".", flags: LogFlags.NoTimestamp);
            else
                Log($"Cannot find an alias \"{name}\".", flags: LogFlags.NoTimestamp);
            SaveConfig();
        }

        /// <summary>
        /// How long has been spent with every mod in the tracker.
        /// </summary>
        public static IReadOnlyDictionary<string, TimeSpan> AllTimes => PlayTimes;

        /// <summary>
        /// Loads a modern ZDL file and adds all the mods in it to the load order.
        /// </summary>
        /// <param name="path"></param>
        public static void LoadZdlFile(string path)
        {
            string[] all = File.ReadAllLines(path);
            var files = new List<string>();
            foreach (string line in all)
            {
                // Each line starting with file, in any case, yields the text after its last '='; a
                // line with no '=' yields the whole line. Example: file0=C:\mods\a.pk3 gives
                // C:\mods\a.pk3.
                if (line.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                    files.Add(line[(line.LastIndexOf("=") + 1)..]);
            }
            // The current load order is replaced, not extended, and AddMod skips any path listed
            // twice.
            Mods.Clear();
            AddMod(files);
        }

        /// <summary>
        /// Only Critical gets past EnableLogging set to None; Normal is the level Log uses by
        /// default.
        /// </summary>
        public enum LogLevel
        {
            None,
            Normal,
            Critical
        }
        /// <summary>
        /// NoTimestamp omits the [HH:mm:ss] prefix. NoSpam skips a message already contained in the
        /// last console line.
        /// </summary>
        [Flags]
        public enum LogFlags
        {
            NoFlags = 0,
            NoTimestamp = 1 << 0,
            NoSpam = 1 << 1
        }
        /// <summary>
        /// Passed unchanged to each mod's CheckForUpdates; the bits can be combined.
        /// </summary>
        [Flags]
        public enum CheckUpdateFlags
        {
            Pull = 1 << 0,
            LogIfNoUpdates = 1 << 1,
        }

        /// <summary>
        /// Returns early, with a log line, when Git is unavailable or no mod is a Git repository.
        /// Otherwise each mod's CheckForUpdates runs on the thread pool at once, and a continuation
        /// logs the elapsed time and refreshes the view when all have finished. The method itself
        /// returns without waiting.
        /// </summary>
        public static void CheckForModUpdates(CheckUpdateFlags flags)
        {
            if (!CheckForGit())
                return;

            if (Mods.FindAll(x => x.IsGitRepository).Count == 0)
            {
                Log("No valid mods for updating.");
                return;
            }

            var tasks = new List<Task>();
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            foreach (Mod mod in Mods)
                tasks.Add(Task.Run(() => mod.CheckForUpdates(flags)));
            // ContinueWith is given no options, so the summary and refresh also run if a task
            // failed.
            Task.WhenAll(tasks).ContinueWith(x =>
            {
                stopwatch.Stop();
                Log($"Checked all mods.{Environment.NewLine}Total time: {stopwatch.Elapsed}");
                OnModUpdate?.Invoke(null, null);
            });
        }

        public static bool CheckForGit()
        {
            // HasGit is set only by TryFindGit, which Init calls; this reports and returns that
            // result.
            if (!HasGit)
            {
                Log("Git.exe not located. If it is installed, configure the path in Config.xml");
                return false;
            }
            return true;
        }

        private static bool HasGit;
        /// <summary>
        /// Holds the settings that Init reads through GetOption and SaveConfig writes back;
        /// SetDefaults restores them when the config is reset.
        /// </summary>
        public static Options Options;
        /// <summary>
        /// Keeps a configured GitLocation if that file exists. Otherwise it tries Git\bin\git.exe
        /// under the ProgramFiles folder, then under ProgramFilesX86, then the InstallPath value of
        /// a Git key under HKLM\SOFTWARE. GitLocation is left at the last path tried, and HasGit
        /// becomes true only when that file exists.
        /// </summary>
        private static void TryFindGit()
        {
            // Always try locating Git if it's not configured.
            if (File.Exists(Options.GitLocation))
            {
                HasGit = true;
                return;
            }

            // Program Files.
            Options.GitLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Git",
                "bin",
                "git.exe"
            );
            if (!File.Exists(Options.GitLocation))
            {
                // Program Files (x86).
                Options.GitLocation = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Git",
                    "bin",
                    "git.exe"
                );

                if (!File.Exists(Options.GitLocation))
                {
                    // Registry look up...
                    try
                    {
                        string gitPath = Microsoft.Win32.RegistryKey
                            .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)
                            .OpenSubKey("SOFTWARE")
                            .OpenSubKey("GitForWindows")
                            .GetValue("InstallPath").ToString();
                        Options.GitLocation = Path.Combine(gitPath, "bin", "git.exe");
                    }
                    catch
                    {
                        // A missing key or value makes the chain throw; that is treated as no Git,
                        // and GitLocation is cleared.
                        Options.GitLocation = null;
                        return;
                    }
                }
            }

            if (File.Exists(Options.GitLocation))
                HasGit = true;
        }

        /// <summary>
        /// Must run once at startup, before the lists are used.
        /// </summary>
        public static void Init()
        {
            Log("Program started.", LogLevel.Critical);
            // Themes are loaded first so the saved theme name can be resolved below.
            InitThemes();

            // Load config.
            var config = new XmlDocument();
            try
            {
                config.Load("Config.xml");
            }
            catch (Exception e)
            {
                // A missing file gets a reworded Critical notice, and other errors get a
                // Normal-level message.
                if (e is FileNotFoundException)
                    Log($"{e.Message.Replace("Could not find file", "Cannot find configuration file at")}{Environment.NewLine}Creating a new one.", LogLevel.Critical);
                else
                    Log($"Failed to load configuration file. Error: {e.Message}{Environment.NewLine}Creating new config.");
                // A default Config.xml is written, but config stays empty, so every
                // GetElementsByTagName below returns no nodes.
                SaveConfig(true);
            }

            // Window resolution.
            XmlNodeList nodes = config.GetElementsByTagName(nameof(WindowResolution));
            if (nodes.Count > 0)
            {
                // Expects WIDTHxHEIGHT parsed with the invariant culture. Each value is clamped
                // between 0 and the primary screen's size, and malformed text keeps the 800x650
                // default.
                string[] nums = nodes[0].InnerText.Split('x');
                if (nums.Length == 2
                    && int.TryParse(nums[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int resX)
                    && int.TryParse(nums[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int resY))
                {
                    WindowResolution[0] = Math.Clamp(resX, 0, (int)System.Windows.SystemParameters.PrimaryScreenWidth);
                    WindowResolution[1] = Math.Clamp(resY, 0, (int)System.Windows.SystemParameters.PrimaryScreenHeight);
                }
            }

            // Other options.
            Options.GetOption(config, nameof(Options.SladeLocation), ref Options.SladeLocation);
            // The saved GitLocation is read before TryFindGit, so a configured path takes priority
            // over the search.
            Options.GetOption(config, nameof(Options.GitLocation), ref Options.GitLocation);
            Options.GetOption(config, nameof(Options.EnableUiSounds), ref Options.EnableUiSounds, true);
            Options.GetOption(config, nameof(Options.SkipPullDialog), ref Options.SkipPullDialog);
            Options.GetOption(config, nameof(Options.InvertGameLaunchBehavior), ref Options.InvertGameLaunchBehavior);
            Options.GetOption(config, nameof(Options.CheckForLauncherUpdates), ref Options.CheckForLauncherUpdates, true);
            Options.GetOption(config, nameof(Options.AutoselectNewIwads), ref Options.AutoselectNewIwads, true);
            Options.GetOption(config, nameof(Options.AutoselectNewEngines), ref Options.AutoselectNewEngines, true);
            Options.GetOption(config, nameof(Options.PlayTimeTrackingThreshold), ref Options.PlayTimeTrackingThreshold, 5);

            // Always try finding Git.
            TryFindGit();

            // Theme.
            SelectedTheme = Themes[0];
            // Themes[0] is the fallback. A saved name that matches no theme, ignoring case, is
            // logged and the fallback is kept.
            nodes = config.GetElementsByTagName("LastTheme");
            if (nodes.Count > 0)
            {
                if (!Themes.Exists(x => x.ToString().Equals(nodes[0].InnerText, StringComparison.OrdinalIgnoreCase)))
                    Log($"Invalid theme \"{nodes[0].InnerText}\". Switching to Default.", LogLevel.Critical);
                else
                    SelectedTheme = FindThemeByName(nodes[0].InnerText);
            }

            // Engines.
            nodes = config.GetElementsByTagName(nameof(Engines));
            if (nodes.Count > 0)
            {
                // Loaded through AddEngine with fromInit set. A LastSelected value of True, as
                // written by bool.ToString, overrides the automatic first-engine selection without
                // logging. The file is already in memory, so the SaveConfig inside AddEngine
                // rewrites Config.xml without disturbing what is still to be read.
                foreach (XmlElement child in nodes[0])
                {
                    Engine newItem = AddEngine(child.InnerText, true);
                    if (child.GetAttribute("LastSelected") == "True")
                        SelectedEngine = newItem;
                    string customName = child.GetAttribute("CustomName");
                    if (!string.IsNullOrEmpty(customName))
                        newItem.CustomName = customName;
                }
            }
            // IWADs.
            nodes = config.GetElementsByTagName("IWADs");
            if (nodes.Count > 0)
            {
                foreach (XmlElement child in nodes[0])
                {
                    // One path per call, so each IWAD keeps its saved position.
                    ListItem newItem = AddIwad(new string[] { child.InnerText }, true);
                    if (child.GetAttribute("LastSelected") == "True")
                        SelectedIwad = newItem;
                    string customName = child.GetAttribute("CustomName");
                    if (!string.IsNullOrEmpty(customName))
                        newItem.CustomName = customName;
                }
            }
            // Last order list.
            nodes = config.GetElementsByTagName("LoadOrder");
            if (nodes.Count > 0)
            {
                var newItems = new List<Mod>();
                foreach (XmlElement child in nodes[0])
                {
                    // Entries are built directly, keeping their Disabled and CustomName
                    // attributes. They are added in one batch through AddMod, so separators
                    // survive and duplicate paths are dropped.
                    var newItem = new Mod(child.InnerText, child.GetAttribute("Disabled") == "True");
                    string customName = child.GetAttribute("CustomName");
                    if (!string.IsNullOrEmpty(customName))
                        newItem.CustomName = customName;
                    newItems.Add(newItem);
                }
                AddMod(newItems);
            }
            // Mod presets.
            nodes = config.GetElementsByTagName(nameof(ModPreset));
            // Every ModPreset element in the file becomes a preset whose saved list is adopted by
            // reference.
            foreach(XmlElement parent in nodes)
            {
                var newItems = new List<Mod>();
                foreach (XmlElement child in parent.ChildNodes)
                {
                    var newItem = new Mod(child.InnerText, child.GetAttribute("Disabled") == "True");
                    string customName = child.GetAttribute("CustomName");
                    if (!string.IsNullOrEmpty(customName))
                        newItem.CustomName = customName;
                    newItems.Add(newItem);
                }
                AddModPreset(parent.GetAttribute("Name"), newItems);
            }
            // Launch presets.
            nodes = config.GetElementsByTagName("LaunchParams");
            if (nodes.Count > 0)
            {
                XmlElement element = (XmlElement)nodes[0];
                // Last restores the previous extra arguments. GetElementsByTagName searches all
                // descendants, so Alias elements nested inside Aliases are found from here.
                ExtraParams = element.GetAttribute("Last");
                // Presets.
                foreach (XmlElement launchPreset in element.GetElementsByTagName(nameof(LaunchPreset)))
                    AddLaunchPreset(launchPreset.GetAttribute("Name"), launchPreset.InnerText);
                // Aliases.
                foreach (XmlElement alias in element.GetElementsByTagName("Alias"))
                    AddCommandLineAlias(alias.GetAttribute("Name"), alias.InnerText);
                
            }

            // Load replaces the document's content, so config now holds Tracker.xml. Without that
            // file, play times stay empty, and missing files are still checked before returning.
            try
            {
                config.Load("Tracker.xml");
            }
            catch { CheckMissingFiles(); return; }
            // Mod tracker.
            nodes = config.GetElementsByTagName(nameof(PlayTimes));
            if (nodes.Count > 0)
            {
                foreach (XmlElement child in nodes[0])
                {
                    // Minutes are parsed with the invariant culture to match SaveTimes. Unparsable
                    // entries are skipped, and a repeated name keeps the last value.
                    if (double.TryParse(child.InnerText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result))
                        PlayTimes[child.GetAttribute("Name")] = TimeSpan.FromMinutes(result);
                }
            }
            // Missing paths are reported only after everything has been loaded.
            CheckMissingFiles();
        }

        public static void SaveConfig(bool reset = false, bool fromExit = false)
        {
            // Rebuilds Config.xml from the current state and overwrites it in the working
            // directory, then rewrites ConsoleLog.txt. reset restores default options first, and
            // fromExit adds a closing log line before the log is saved.
            var doc = new XmlDocument();
            XmlElement bigRoot = doc.CreateElement("ALBELORConfig");

            // Inner method that abstracts adding new nodes.
            static void AddElement(string name, string text, string comment, ref XmlDocument doc, ref XmlElement bigRoot)
            {
                // The local function is static and cannot capture doc or bigRoot, so they are
                // passed in. A non-empty comment becomes an XML comment placed just before the
                // element.
                XmlElement element = doc.CreateElement(name);
                element.InnerText = text;

                if (!string.IsNullOrEmpty(comment))                      // [   ...   ]
                    bigRoot.AppendChild(doc.CreateComment(comment));     // [<ROOT_TOP>]
                bigRoot.AppendChild(element);                            // [    <new>]
            }

            // Important options are saved here.
            if (reset)
                Options.SetDefaults();
            // Element names match the tags Init looks up, and values use the invariant culture or
            // bool.ToString so they parse back the same way.
            AddElement(nameof(WindowResolution), $"{WindowResolution[0].ToString(System.Globalization.CultureInfo.InvariantCulture)}x{WindowResolution[1].ToString(System.Globalization.CultureInfo.InvariantCulture)}", null, ref doc, ref bigRoot);
            AddElement(nameof(Options.SladeLocation), Options.SladeLocation, null, ref doc, ref bigRoot);
            AddElement(nameof(Options.GitLocation), Options.GitLocation, null, ref doc, ref bigRoot);
            AddElement(nameof(Options.EnableUiSounds), Options.EnableUiSounds.ToString(), null, ref doc, ref bigRoot);
            AddElement(nameof(Options.SkipPullDialog), Options.SkipPullDialog.ToString(), "If set to true, will assume you want to always pull and never fetch.", ref doc, ref bigRoot);
            AddElement(nameof(Options.InvertGameLaunchBehavior), Options.InvertGameLaunchBehavior.ToString(), "If set to true, holding Ctrl will keep the launcher open instead of closing it, but not holding it will close it.", ref doc, ref bigRoot);
            AddElement(nameof(Options.CheckForLauncherUpdates), Options.CheckForLauncherUpdates.ToString(), null, ref doc, ref bigRoot);
            AddElement(nameof(Options.AutoselectNewIwads), Options.AutoselectNewIwads.ToString(), null, ref doc, ref bigRoot);
            AddElement(nameof(Options.AutoselectNewEngines), Options.AutoselectNewEngines.ToString(), null, ref doc, ref bigRoot);
            AddElement(nameof(Options.PlayTimeTrackingThreshold), Options.PlayTimeTrackingThreshold.ToString(), "Sessions lasting less than the specified duration in minutes will not be logged. This is here for modders who launch GZDoom many times to test stuff. The purpose is to avoid logging more play time than what is actually spent playing. If the duration does go over the threshold, it will be logged in full.", ref doc, ref bigRoot);
            // Writes Default when no theme is selected.
            AddElement("LastTheme", SelectedTheme != null ? SelectedTheme.ToString() : "Default", null, ref doc, ref bigRoot);

            // Engines.
            if (Engines.Count > 0)
            {
                XmlElement parent = doc.CreateElement(nameof(Engines));
                foreach (Engine engine in Engines)
                {
                    XmlElement element = doc.CreateElement("Engine");
                    // Only the selected engine gets LastSelected=True, and CustomName is written
                    // only when set.
                    if (SelectedEngine == engine)
                        element.SetAttribute("LastSelected", true.ToString());
                    string custom = engine.CustomName;
                    if (!string.IsNullOrEmpty(custom))
                        element.SetAttribute("CustomName", custom);
                    element.InnerText = engine.Location.FullName;
                    parent.AppendChild(element);
                }
                bigRoot.AppendChild(parent);
            }

            // Iwads.
            if (Iwads.Count > 0)
            {
                XmlElement parent = doc.CreateElement("IWADs");
                foreach (ListItem wad in Iwads)
                {
                    XmlElement element = doc.CreateElement("Iwad");
                    if (SelectedIwad == wad)
                        element.SetAttribute("LastSelected", true.ToString());
                    if (!string.IsNullOrEmpty(wad.CustomName))
                        element.SetAttribute("CustomName", wad.CustomName);
                    element.InnerText = wad.Location.FullName;
                    parent.AppendChild(element);
                }
                bigRoot.AppendChild(parent);
            }

            // Last order.
            if (Mods.Count > 0)
            {
                XmlElement parent = doc.CreateElement("LoadOrder");
                foreach (Mod mod in Mods)
                {
                    XmlElement element = doc.CreateElement("Mod");
                    if (mod.Disabled)
                        element.SetAttribute("Disabled", true.ToString());
                    if (!string.IsNullOrEmpty(mod.CustomName))
                        element.SetAttribute("CustomName", mod.CustomName);
                    // Separators are stored as SeparatorSign, which Init passes back to the Mod
                    // constructor.
                    element.InnerText = mod.IsSeparator ? Mod.SeparatorSign : mod.Location.FullName;
                    parent.AppendChild(element);
                }
                bigRoot.AppendChild(parent);
            }

            // Mod Presets.
            foreach (ModPreset preset in ModPresets)
            {
                // Presets without mods are not written, so they are gone after the next start.
                if (preset.Mods.Count == 0)
                    continue;
                XmlElement parent = doc.CreateElement(nameof(ModPreset));
                parent.SetAttribute("Name", preset.Name);
                foreach (Mod mod in preset.Mods)
                {
                    XmlElement element = doc.CreateElement("Mod");
                    if (mod.Disabled)
                        element.SetAttribute("Disabled", true.ToString());
                    if (!string.IsNullOrEmpty(mod.CustomName))
                        element.SetAttribute("CustomName", mod.CustomName);
                    element.InnerText = mod.IsSeparator ? Mod.SeparatorSign : mod.Location.FullName;
                    parent.AppendChild(element);
                }
                bigRoot.AppendChild(parent);
            }

            // Launch option presets.
            XmlElement lParams = doc.CreateElement("LaunchParams");
            // LaunchParams and its Aliases child are always written, even when empty; Last is set
            // only when there are extra arguments.
            if (!string.IsNullOrEmpty(ExtraParams))
                lParams.SetAttribute("Last", ExtraParams);
            if (LaunchPresets.Count > 0)
            {
                foreach (LaunchPreset preset in LaunchPresets)
                {
                    XmlElement element = doc.CreateElement(nameof(LaunchPreset));
                    element.SetAttribute("Name", preset.Name);
                    element.InnerText = preset.Params;
                    lParams.AppendChild(element);
                }
            }
            XmlElement aliases = doc.CreateElement("Aliases");
            foreach (CommandLineAlias alias in Aliases)
            {
                XmlElement element = doc.CreateElement("Alias");
                element.SetAttribute("Name", alias.Shorthand);
                element.InnerText = alias.FullString;
                aliases.AppendChild(element);
            }
            lParams.AppendChild(aliases);
            bigRoot.AppendChild(lParams);

            // Save everything.
            doc.AppendChild(bigRoot);
            var settings = new XmlWriterSettings() { OmitXmlDeclaration = true, IndentChars = "\t", Indent = true };
            // Overwrites the existing file, with no XML declaration and tab indentation.
            using (XmlWriter writer = XmlWriter.Create("Config.xml", settings))
                doc.WriteContentTo(writer);

            if (fromExit)
                Log("Program exited.", LogLevel.Critical);
            SaveLogFile();
        }

        public static void SaveTimes()
        {
            // Writing is skipped when there are no times and no file yet, so an empty tracker is
            // never created. An existing file is still rewritten, for example emptied after a
            // purge.
            if (PlayTimes.Count == 0 && !File.Exists("Tracker.xml"))
                return;

            // Make the file lol!
            var doc = new XmlDocument();
            XmlElement bigRoot = doc.CreateElement("ALBELORTracker");
            XmlElement pTimes = doc.CreateElement(nameof(PlayTimes));
            foreach (string key in PlayTimes.Keys)
            {
                XmlElement element = doc.CreateElement("Time");
                element.SetAttribute("Name", key);
                // Minutes are written with the invariant culture so Init can parse them back.
                element.InnerText = PlayTimes[key].TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                pTimes.AppendChild(element);
            }
            bigRoot.AppendChild(pTimes);
            doc.AppendChild(bigRoot);
            var settings = new XmlWriterSettings() { OmitXmlDeclaration = true, IndentChars = "\t", Indent = true };
            using (XmlWriter writer = XmlWriter.Create("Tracker.xml", settings))
                doc.WriteContentTo(writer);
        }

        public static Tuple<bool, string> CheckForLauncherUpdates()
        {
            // Returns whether an update is available and the newest tag. With checks turned off it
            // returns false and null without logging.
            if (!Options.CheckForLauncherUpdates)
                return new Tuple<bool, string>(false, null);

            Log("Checking for launcher updates...", LogLevel.Critical);
            // 0 = Maybe Up To Date
            // 1 = Failed To Check
            // 2 = Update Available
            int status = 0;
            XmlReader xml = null;
            try
            {
                // Opening the feed can fail offline. Status 1 then suppresses the up-to-date
                // message, and the tag stays null.
                xml = XmlReader.Create(TagsXmlUrl);
            }
            catch
            {
                Log("Failed to check for updates. The launcher requires an online connection to do that.", LogLevel.Critical);
                status = 1;
            }

            string lastTag = null;
            if (xml != null)
            {
                while (xml.Read())
                {
                    // The first element whose name contains title and whose content starts with v
                    // is taken as the newest tag; titles not starting with v are passed over.
                    // Example: v1.2.4 gives 124, which against a VersionNumber of 123 sets status
                    // 2.
                    if (xml.Name.Contains("title", StringComparison.OrdinalIgnoreCase))
                    {
                        string str = xml.ReadInnerXml();
                        if (str.StartsWith('v'))
                        {
                            lastTag = str;
                            int num = int.Parse(str[1..str.Length].Replace(".", string.Empty));
                            status = VersionNumber < num ? 2 : 0;
                            break;
                        }
                    }
                }
                xml.Dispose();
            }

            if (status == 0)
                Log("Launcher is up to date.", LogLevel.Critical);
            return new Tuple<bool, string>(status == 2, lastTag);
        }

        /// <summary>
        /// Shell execution opens the address in the default handler, with which appended after a
        /// slash.
        /// </summary>
        public static void OpenReleasesPage(string which) => Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = $"{ReleasesUrl}/{which}" });
        /// <summary>
        /// Thread-safe append to the console buffer.
        /// </summary>
        public static void Log(string output, LogLevel level = LogLevel.Normal, LogFlags flags = default)
        {
            // Make thread safe
            lock (LogLock)
            {
                if (EnableLogging == LogLevel.None && level != LogLevel.Critical)
                    return;

                // Compared with Contains because stored lines carry a timestamp prefix; the new
                // message is dropped if the last line already includes it.
                if (flags.HasFlag(LogFlags.NoSpam) && ConsoleLines.Count > 0
                    && ConsoleLines[^1].Contains(output))
                    return;

                // Lines are stored with their timestamp. The change event fires inside the lock,
                // so its handlers run while the lock is held.
                ConsoleLines.Add($"{(!flags.HasFlag(LogFlags.NoTimestamp) ? $"[{DateTime.Now:HH:mm:ss}] " : string.Empty)}{output}");
                OnPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ConsoleText)));
            }
        }

        public static void ClearConsole()
        {
            lock (LogLock)
            {
                // Raises the same ConsoleText notification as Log, so bound views empty too.
                ConsoleLines.Clear();
                OnPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ConsoleText)));
            }
        }

        public static void SaveLogFile()
        {
            lock (LogLock)
            {
                // Writes a [name version] header, a blank line and the whole console to
                // ConsoleLog.txt, replacing the previous file. Holding the lock keeps lines from
                // being added mid-write.
                string output = $"[{NameAndVersion}]{Environment.NewLine}{Environment.NewLine}{ConsoleText}";
                File.WriteAllText("ConsoleLog.txt", output);
            }
        }

        /// <summary>
        /// Returns an array containing all help text.
        /// </summary>
        /// <returns></returns>
        public static string[] GetHelpText() => new string[]
        {
            $"Type 'help' in the launcher command field under the console to list all commands.",
            $"Hover over mods and buttons for a tooltip.",
            $"Right click mods for context menu.",
            $"Pressing F5 refreshes the mod list and current theme (useful when developing one).",
            $"Pressing Enter while in a preset text field will load that preset if valid.",
            $"Presets will not be saved until you explicitly tell them to. Current load order is separate from presets.",
            $"You can drag and drop ZDL files. Only applies to load order.",
            $"Shift + Drag & Drop with folders loads any files and folders recursively one level deep. Holding Ctrl as well loads only the files.",
            $"Ctrl + Scroll Wheel scales the font size for some elements up and down. For the mod list, you must first unselect all mods. Ctrl + D does that. So does Ctrl + Click on selected mods.",
            $"Ctrl + Scroll Wheel/Arrow Keys moves any selected mods in the list up and down.",
            $"Ctrl + Enter/Launch launches the selected engine and closes the launcher.",
            $"Ctrl + C in the mod list copies the load order as text for more convenient syncing with other players.",
            $"Text boxes do not have a history, but you can use Ctrl + Z/Y to achieve the same thing."
        };

        /// <summary>
        /// After InitThemes, index 0 holds the built-in default theme, which Init uses as the
        /// fallback.
        /// </summary>
        private static readonly List<Theme> Themes = new List<Theme>();
        public static IList<Theme> AllThemes => Themes;
        private static Theme _SelectedTheme;
        public static Theme SelectedTheme
        {
            get => _SelectedTheme;
            set
            {
                _SelectedTheme = value;
                // The theme's Init runs on every assignment, including reassigning the current
                // theme.
                _SelectedTheme.Init();
            }
        }

        public static void InitThemes()
        {
            // Creates the Themes folder if needed. It then adds each .xml file except Default.xml
            // whose name, without extension, isn't already listed, ignoring case. Calling it again
            // adds only new files.
            var dir = new DirectoryInfo("Themes");
            if (!dir.Exists)
                dir.Create();

            foreach (FileInfo file in dir.GetFiles())
            {
                if (file.Name.Equals("Default.xml", StringComparison.OrdinalIgnoreCase)
                    || file.Extension.ToLowerInvariant() != ".xml")
                    continue;
                string themeName = file.Name[..file.Name.LastIndexOf('.')];
                if (!Themes.Exists(x => x.ToString().Equals(themeName, StringComparison.OrdinalIgnoreCase)))
                {
                    Log($"Found new theme '{themeName}'.");
                    Themes.Add(new Theme(file));
                }
            }

            // Make sure the default theme exists no matter what.
            if (!Themes.Exists(x => x.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase)))
            {
                // Default.xml is skipped in the scan. So when no theme named Default is listed, a
                // new Theme is written to that file, replacing it, and inserted at index 0.
                string path = Path.Combine(dir.FullName, "Default.xml");
                var settings = new XmlWriterSettings { OmitXmlDeclaration = true, IndentChars = "\t", Indent = true };
                var theme = new Theme();
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                    theme.DefaultToXmlDoc().WriteContentTo(writer);
                Themes.Insert(0, theme);
            }
        }

        /// <summary>
        /// Opens the theme gallery page through the shell's default handler.
        /// </summary>
        public static void BrowseMoreThemes() => Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = "https://repo.example/albelor-themes" });

        public static Theme FindThemeByName(string name)
        {
            // Case-insensitive lookup by ToString; returns null and logs when the theme is absent.
            Theme fTheme = Themes.Find(x => x.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (fTheme == null)
                Log($"Cannot find theme \"{name}\".");
            return fTheme;
        }
    }
}
