/*
 * Launches the engine as a host program placed by MakeHost and checks the recorded command line,
 * the console warnings and Tracker.xml. A tracking threshold of 0 lets the short run's play time
 * be saved, which WaitForTracker needs.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ALBELOR.Tests
{
    public class LaunchTests : CoreTest
    {
        [Fact]
        public void LaunchStartsEngineWithLoadOrderAliasesAndTracksTime()
        {
            MakeFile("Config.xml", "<ALBELORConfig><PlayTimeTrackingThreshold>0</PlayTimeTrackingThreshold></ALBELORConfig>");
            Core.Init();
            string engine = MakeHost("engine/gzdoom.exe"), iwad = MakeFile("doom2.wad");
            string a = MakeFile("mods/a.wad"), deh = MakeFile("mods/a.deh"), off = MakeFile("mods/off.wad"), b = MakeFile("mods/b.pk3");
            string s = MakeFile("mods/sigil.wad-v1.21/sigil.wad"), sdeh = MakeFile("mods/sigil.wad-v1.21/sigil.deh");
            string gone = Path.Combine(Dir, "mods", "gone.wad");
            Core.AddEngine(engine);
            Core.AddIwad(new[] { iwad });
            Core.AddMod(new[] { a, off, b, s, gone });
            Core.AddSeparator(1);
            // The separator at index 1 moves off.wad from index 1 to 2, so this disables off.wad.
            Core.ToggleMod(new[] { Core.AllMods[2] });
            Core.HandleCommand("alias add x '-skill 3'");
            Core.ExtraParams = "$x +map MAP01";

            Assert.True(Core.LaunchGame());

            // Order: iwad, then -file with the enabled mods including the missing gone.wad, then
            // -deh with the .deh files beside a.wad and sigil.wad, then the expanded $x alias and
            // +map MAP01.
            Assert.Equal($"gzdoom.exe|{Dir}/engine|-iwad|{iwad}|-file|{a}|{b}|{s}|{gone}|-deh|{deh}|{sdeh}|-skill|3|+map|MAP01", WaitForHosts(1).Single());
            Assert.Contains("Cannot find gone.wad.", Core.ConsoleText);
            string tracker = WaitForTracker();
            // Engine and IWAD are tracked without extension and mods by file name; the disabled
            // mod is not tracked.
            foreach (string name in new[] { "gzdoom", "doom2", "a.wad", "b.pk3" })
                Assert.Contains($"Name=\"{name}\"", tracker);
            Assert.DoesNotContain("off.wad", tracker);
            Assert.True(Core.AllTimes.ContainsKey("a.wad"));
        }

        [Fact]
        public void LaunchWithAnAliasOnAFirstStart()
        {
            Core.Init();
            Core.AddEngine(MakeHost("gzdoom.exe"));
            Core.HandleCommand("alias add x \"-skill 3\"");
            Core.Options.PlayTimeTrackingThreshold = 0;

            Assert.True(Core.LaunchGame());

            // The alias is defined but unused, so with no IWAD or mods the engine gets no
            // arguments.
            Assert.Equal($"gzdoom.exe|{Dir}", WaitForHosts(1).Single());
            WaitForTracker();
        }

        [Fact]
        public void LaunchNeedsAnEngineThatExists()
        {
            Core.Init();
            Assert.False(Core.LaunchGame());
            Assert.Contains("No engine selected.", Core.ConsoleText);

            // A missing engine file is still added, but launching stops before running anything.
            Core.AddEngine(Path.Combine(Dir, "gzdoom.exe"));
            Assert.False(Core.LaunchGame());
            Assert.Contains("Cannot find gzdoom.exe.", Core.ConsoleText);
            Assert.Contains("Cannot find the engine specified.", Core.ConsoleText);
            Assert.False(File.Exists("record.txt"));
        }
    }
}
