using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALBELOR.Tests
{
    /// <summary>
    /// Core is static: each test runs in a folder of its own, with Core's state as a new start has it.
    /// </summary>
    public abstract class CoreTest : IDisposable
    {
        /// <summary>
        /// Read once before any test changes it, so Reset can put it back.
        /// </summary>
        private static readonly string StartExtraParams = Core.ExtraParams;
        /// <summary>
        /// PATH entries are split on ':'. First throws if no entry holds git, which fails every
        /// test of the class.
        /// </summary>
        protected static readonly string GitPath = Environment.GetEnvironmentVariable("PATH").Split(':')
            .Select(x => Path.Combine(x, "git")).First(File.Exists);
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a new temporary folder.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory("welrino-").FullName;
        private readonly string OldDir = Environment.CurrentDirectory;

        protected CoreTest()
        {
            // Core reads and writes Config.xml, Tracker.xml and ConsoleLog.txt in the current
            // folder, as the tests read them by bare name.
            Environment.CurrentDirectory = Dir;
            // Programs started through MakeHost links log their runs to this file, which
            // WaitForHosts reads.
            Environment.SetEnvironmentVariable("HOST_RECORD", Path.Combine(Dir, "record.txt"));
            Reset();
            Core.EnableLogging = Core.LogLevel.Normal; // as the window sets it after Init
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = OldDir;
            // The old folder is restored first so the process is not left in a deleted one.
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Forgets what Core holds, as closing the program does.
        /// </summary>
        protected static void Reset()
        {
            Core.AllEngines.Clear();
            Core.AllIwads.Clear();
            Core.AllMods.Clear();
            Core.AllModPresets.Clear();
            Core.AllLaunchPresets.Clear();
            Core.AllAliases.Clear();
            Core.AllThemes.Clear();
            ((IDictionary<string, TimeSpan>)Core.AllTimes).Clear();
            Core.SelectedEngine = null;
            Core.SelectedIwad = null;
            Core.ExtraParams = StartExtraParams;
            Core.Options = default;
            // A new start's size; a test changes only the width and expects "1024x650" back.
            Core.WindowResolution = new[] { 800, 650 };
            Core.ClearConsole();
        }

        /// <summary>
        /// Writes a file (and its folder) under the test's folder and gives its full path.
        /// </summary>
        protected string MakeFile(string name, string text = "")
        {
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Puts the stand-in from stubs/host under the test's folder as the program it stands for.
        /// </summary>
        protected string MakeHost(string name)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output to the folder holding stubs; with none, Parent
            // becomes null and this throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A link, so the program runs under the given name and logs that name
            // ("gzdoom.exe|...").
            File.CreateSymbolicLink(path, Path.Combine(dir.FullName, "stubs", "host", "host"));
            return path;
        }

        /// <summary>
        /// Waits for that many programs to have run; each comes back as "name|folder|arg|arg...".
        /// </summary>
        protected List<string> WaitForHosts(int count) => WaitFor(() =>
        {
            string path = Path.Combine(Dir, "record.txt");
            List<string> runs = File.Exists(path)
                ? File.ReadAllText(path).Split("--\n", StringSplitOptions.RemoveEmptyEntries).Select(x => x[..^1].Replace('\n', '|')).ToList()
                : new List<string>();
            // Null until enough runs are logged, so WaitFor keeps polling.
            return runs.Count >= count ? runs : null;
        });

        /// <summary>
        /// Waits for a game session to have ended and its play time to be saved.
        /// </summary>
        protected static string WaitForTracker() => WaitFor(() =>
        {
            string text = File.Exists("Tracker.xml") ? File.ReadAllText("Tracker.xml") : string.Empty;
            // The closing root tag shows the file was written in full.
            return text.Contains("</ALBELORTracker>") ? text : null;
        });

        protected static void WaitForLog(string text) => WaitFor(() => Core.ConsoleText.Contains(text) ? text : null);

        private static T WaitFor<T>(Func<T> get) where T : class
        {
            // 300 tries 50 ms apart give about 15 seconds before a TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                T value = get();
                if (value != null)
                    return value;
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        protected void Git(string dir, string args)
        {
            // The -c settings let init and commit work without any user git config and name the
            // branch main.
            var info = new ProcessStartInfo(GitPath, "-c init.defaultBranch=main -c user.name=Test -c user.email=test@localhost " + args)
            {
                WorkingDirectory = Path.Combine(Dir, dir)
            };
            using Process git = Process.Start(info);
            git.WaitForExit();
            Assert.Equal(0, git.ExitCode);
        }

        protected static string[] ModPaths => Core.AllMods.Select(x => x.Location.FullName).ToArray();
    }
}
