/*
 * Drives the launcher's startup and shutdown through the static Core: first-run defaults, saving
 * state and reading it back after a Reset, the config and log written on exit, the launcher update
 * check, missing-file reporting and option parsing fallbacks. Every test except the last calls
 * Core.Init before touching Core state. The last test calls Options.GetOption directly on an
 * in-memory XmlDocument. Config.xml, Tracker.xml, ConsoleLog.txt and the Themes folder are read
 * and written by relative names.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ALBELOR.Tests
{
    public class StartTests : CoreTest
    {
        [Fact]
        public void FirstStartWritesConfigAndDefaultThemeAsTemplate()
        {
            // No Config.xml exists here, so Init has to create it and fill in the default options
            // and theme.
            Core.Init();

            Assert.True(File.Exists("Config.xml"));
            Assert.True(Core.Options.AutoselectNewEngines);
            Assert.Equal(5, Core.Options.PlayTimeTrackingThreshold);
            Assert.Equal("Default", Core.SelectedTheme.ToString());
            // Loading Themes/Default.xml as a separate Theme checks that the written file matches
            // the default theme in memory. It must also list every UiSound value once, sorted in
            // enum order.
            var template = new Theme(new FileInfo(Path.Combine("Themes", "Default.xml")));
            template.Init();
            Assert.Equal(Core.SelectedTheme.Colors, template.Colors);
            Assert.Equal(Enum.GetValues<Theme.UiSound>(), template.UiSounds.Keys.OrderBy(x => x));
        }

        [Fact]
        public void StartLoadsWhatWasSaved()
        {
            // These files are made before the first Init, so Init picks up the Dark theme and the
            // 90-minute play time from the tracker.
            string engine = MakeFile("gzdoom.exe"), iwad = MakeFile("doom2.wad");
            string a = MakeFile("mods/a.pk3"), b = MakeFile("mods/b.wad");
            MakeFile("Themes/Dark.xml", "<Theme><Colors><Background>#101010</Background></Colors></Theme>");
            MakeFile("Tracker.xml", "<ALBELORTracker><PlayTimes><Time Name=\"a.pk3\">90</Time></PlayTimes></ALBELORTracker>");
            Core.Init();
            Core.SelectedTheme = Core.FindThemeByName("Dark");
            Core.AddEngine(engine);
            Core.RenameEngine("Zandro");
            Core.AddIwad(new[] { iwad });
            Core.AddMod(new[] { a, b });
            Core.AddSeparator(1);
            Core.RenameSeparator(Core.AllMods[1], "Maps");
            // Index 2 is b, so only the last entry comes back disabled.
            Core.ToggleMod(new[] { Core.AllMods[2] });
            // The preset is taken after all three entries exist, so it stores 3 mods.
            Core.AddModPreset("Coop");
            Core.ExtraParams = "-fast";
            Core.AddLaunchPreset("Fast", "-fast -nomonsters");
            Core.AddCommandLineAlias("x", "-skill 3");
            Core.Options.PlayTimeTrackingThreshold = 7;
            // The width is far larger than any screen, so it must come back clamped after the
            // reload.
            Core.WindowResolution = new[] { 5000, 700 };
            Core.SaveConfig();

            // Everything asserted below has to survive this simulated restart, so it must come
            // from the saved files.
            Reset();
            Core.Init();

            Assert.Equal("Zandro", Core.SelectedEngine.CustomName);
            Assert.Equal(engine, Core.AllEngines.Single().Location.FullName);
            Assert.Equal(iwad, Core.SelectedIwad.Location.FullName);
            Assert.Equal(new[] { a, Path.Combine(Dir, "---"), b }, ModPaths);
            Assert.Equal("Maps", Core.AllMods[1].CustomName);
            Assert.Equal(new[] { false, false, true }, Core.AllMods.Select(x => x.Disabled));
            Assert.Equal(3, Core.AllModPresets.Single(x => x.Name == "Coop").Mods.Count);
            Assert.Equal("-fast", Core.ExtraParams);
            Assert.Equal("-fast -nomonsters", Core.AllLaunchPresets.Single(x => x.Name == "Fast").Params);
            Assert.Equal("-skill 3", Core.AllAliases.Single(x => x.Shorthand == "x").FullString);
            Assert.Equal(7, Core.Options.PlayTimeTrackingThreshold);
            Assert.Equal(new[] { 1920, 700 }, Core.WindowResolution); // clamped to the screen
            Assert.Equal("Dark", Core.SelectedTheme.ToString());
            Assert.Equal(90, Core.AllTimes["a.pk3"].TotalMinutes);
        }

        [Fact]
        public void SaveOnExitWritesConfigAndLog()
        {
            Core.Init();
            string engine = MakeFile("gzdoom.exe");
            Core.AddEngine(engine);
            Core.WindowResolution[0] = 1024;

            // This form of the call is expected to write both Config.xml and ConsoleLog.txt, with
            // the log ending on the exit line.
            Core.SaveConfig(false, true);

            var config = new XmlDocument();
            config.Load("Config.xml");
            var element = (XmlElement)config.SelectSingleNode("/ALBELORConfig/Engines/Engine");
            Assert.Equal(engine, element.InnerText);
            Assert.Equal("True", element.GetAttribute("LastSelected"));
            Assert.Equal("1024x650", config.SelectSingleNode("//WindowResolution").InnerText);
            string log = File.ReadAllText("ConsoleLog.txt");
            Assert.Contains("Added engine \"gzdoom\".", log);
            Assert.EndsWith("Program exited." + Environment.NewLine, log);
        }

        [Fact]
        public void LauncherUpdateCheckFailsOffline()
        {
            Core.Init();

            // The check is expected to fail: it returns false with a null string and logs a
            // failure, not an up-to-date message.
            Tuple<bool, string> result = Core.CheckForLauncherUpdates();

            Assert.False(result.Item1);
            Assert.Null(result.Item2);
            Assert.Contains("Failed to check for updates.", Core.ConsoleText);
            Assert.DoesNotContain("Launcher is up to date.", Core.ConsoleText);
        }

        [Fact]
        public void LauncherUpdateCheckCanBeTurnedOff()
        {
            // The config is written before Init, so the update check is off from the start and
            // nothing about checking is logged.
            MakeFile("Config.xml", "<ALBELORConfig><CheckForLauncherUpdates>False</CheckForLauncherUpdates></ALBELORConfig>");
            Core.Init();

            Assert.False(Core.CheckForLauncherUpdates().Item1);
            Assert.DoesNotContain("Checking for launcher updates", Core.ConsoleText);
        }

        [Fact]
        public void MissingFilesAreLoggedEach()
        {
            Core.Init();
            Core.AddEngine(MakeFile("gzdoom.exe"));
            // The IWAD and gone.pk3 paths are built but never created. Only here.wad exists on
            // disk.
            Core.AddIwad(new[] { Path.Combine(Dir, "doom2.wad") });
            Core.AddMod(new[] { Path.Combine(Dir, "gone.pk3"), MakeFile("here.wad") });
            Core.AddSeparator();

            Assert.True(Core.CheckMissingFiles());
            Assert.Contains("Cannot find doom2.wad.", Core.ConsoleText);
            Assert.Contains("Cannot find gone.pk3.", Core.ConsoleText);
            Assert.DoesNotContain("Cannot find here.wad.", Core.ConsoleText);

            Core.RemoveIwad(Core.AllIwads[0]);
            Core.RemoveMod(new[] { Core.AllMods[0] });
            Assert.False(Core.CheckMissingFiles());

            Reset();
            // The mod entry is a folder rather than a file. It loads without a missing-file
            // message and keeps its CustomName.
            string pack = Path.GetDirectoryName(MakeFile("pack/a.wad"));
            MakeFile("Config.xml", $"<ALBELORConfig><LoadOrder><Mod CustomName=\"Pack\">{pack}</Mod><Mod>{Path.Combine(Dir, "lost.wad")}</Mod></LoadOrder></ALBELORConfig>");
            Core.Init(); // with no Tracker.xml
            Assert.Contains("Cannot find lost.wad.", Core.ConsoleText);
            Assert.Equal("Pack", Core.AllMods[0].ToString());
        }

        [Fact]
        public void OptionsFallBackOnMissingOrBadValues()
        {
            var doc = new XmlDocument();
            // "maybe" does not parse as a bool and "5 min" does not parse as an int, so the
            // fallbacks passed below are used.
            doc.LoadXml("<C><B>maybe</B><I>5 min</I><D>2.5</D><S>slade.exe</S></C>");
            bool b = false;
            int i = 0;
            double d = 0;
            string s = null, none = "x";

            Options.GetOption(doc, "B", ref b, true);
            Options.GetOption(doc, "I", ref i, 5);
            Options.GetOption(doc, "D", ref d);
            Options.GetOption(doc, "S", ref s);
            // "None" has no element, and the variable ends up null even though it started as "x".
            Options.GetOption(doc, "None", ref none);

            Assert.True(b);
            Assert.Equal(5, i);
            Assert.Equal(2.5, d);
            Assert.Equal("slade.exe", s);
            Assert.Null(none);
        }
    }
}
