/*
 * Tests mod actions that run outside programs: git to check and pull updates, and host programs
 * from MakeHost to open folders, Slade and repository links, whose runs WaitForHosts reads back.
 * GitLocation is written to Config.xml before Core.Init, and update checks finish in the
 * background, so tests wait for 'Checked all mods.'
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ALBELOR.Tests
{
    public class ModTests : CoreTest
    {
        [Fact]
        public async Task SyncFetchesThenPullsGitMods()
        {
            // Origin gets one commit, the mod is cloned from it, then a second commit is pushed,
            // leaving the mod one commit behind.
            Git("", "init -q --bare origin.git");
            Git("", "clone -q origin.git upstream");
            MakeFile("upstream/map01.wad");
            Git("upstream", "add .");
            Git("upstream", "commit -q -m one");
            Git("upstream", "push -q origin HEAD");
            Git("", "clone -q origin.git mod");
            MakeFile("upstream/map02.wad");
            Git("upstream", "add .");
            Git("upstream", "commit -q -m two");
            Git("upstream", "push -q origin HEAD");
            MakeFile("Config.xml", $"<ALBELORConfig><GitLocation>{GitPath}</GitLocation></ALBELORConfig>");
            Core.Init();
            Core.AddMod(new[] { Path.Combine(Dir, "mod"), MakeFile("plain.wad") });
            Mod mod = Core.AllMods[0];

            // With no flags the check only marks the mod as having updates, shown by the [UPD]
            // prefix.
            Core.CheckForModUpdates(0);
            WaitForLog("Checked all mods.");
            Assert.StartsWith("[UPD] mod", mod.ToString());

            Core.ClearConsole();
            // Pull brings in map02.wad and clears HasUpdates.
            Core.CheckForModUpdates(Core.CheckUpdateFlags.Pull);
            WaitForLog("Checked all mods.");
            Assert.Contains("Updated mod.", Core.ConsoleText);
            Assert.False(mod.HasUpdates);
            Assert.True(File.Exists(Path.Combine(Dir, "mod", "map02.wad")));

            // Awaiting the mod's own check needs no log wait; LogIfNoUpdates reports that nothing
            // is new.
            await mod.CheckForUpdates(Core.CheckUpdateFlags.Pull | Core.CheckUpdateFlags.LogIfNoUpdates);
            Assert.Contains("mod has no updates.", Core.ConsoleText);
        }

        [Fact]
        public void SyncNeedsGitMods()
        {
            MakeFile("Config.xml", $"<ALBELORConfig><GitLocation>{GitPath}</GitLocation></ALBELORConfig>");
            Core.Init();
            Core.AddMod(new[] { MakeFile("plain.wad") });

            // With no repository among the mods the message is logged at once, so no wait is
            // needed.
            Core.CheckForModUpdates(Core.CheckUpdateFlags.Pull);
            Assert.Contains("No valid mods for updating.", Core.ConsoleText);
        }

        [Fact]
        public void ModMenuOpensLocationSladeRepositoryAndShowsPlayTime()
        {
            // PATH is restored in finally, and only while it is changed does it find the placed
            // explorer.exe and xdg-open.
            string path = Environment.GetEnvironmentVariable("PATH");
            MakeHost("bin/explorer.exe");
            MakeHost("bin/xdg-open");
            string slade = MakeHost("slade/slade.exe");
            Git("", "init -q repo");
            // This remote URL is what OpenGitRepository passes to xdg-open.
            Git("repo", "remote add origin https://git.example/maps.git");
            MakeFile("Config.xml", $"<ALBELORConfig><GitLocation>{GitPath}</GitLocation><SladeLocation>{slade}</SladeLocation></ALBELORConfig>");
            MakeFile("Tracker.xml", "<ALBELORTracker><PlayTimes><Time Name=\"maps.wad\">75</Time></PlayTimes></ALBELORTracker>");
            Core.Init();
            string wad = MakeFile("maps.wad"), repo = Path.Combine(Dir, "repo");
            Core.AddMod(new[] { wad, repo });
            Mod file = Core.AllMods[0], folder = Core.AllMods[1];

            try
            {
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Dir, "bin") + ":" + path);
                // Waiting after each call keeps the records in call order, which the final check
                // relies on.
                file.OpenLocation();
                WaitForHosts(1);
                folder.OpenLocation();
                WaitForHosts(2);
                file.OpenWithSlade();
                WaitForHosts(3);
                folder.OpenGitRepository();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // A file is selected in explorer with /select, a folder is opened directly, and Slade
            // gets the file path.
            Assert.Equal(new[] { $"explorer.exe|{Dir}|/select,{wad}", $"explorer.exe|{Dir}|{repo}", $"slade.exe|{Dir}|{wad}", $"xdg-open|{Dir}|https://git.example/maps.git" }, WaitForHosts(4));

            // 75 minutes in Tracker.xml prints as 1 hour and 15 minutes; a mod with no entry gets
            // a message instead.
            file.ShowPlayTime();
            Assert.Contains("maps.wad: 1 hour and 15 minutes.", Core.ConsoleText);
            folder.ShowPlayTime();
            Assert.Contains("repo does not have any logged play time.", Core.ConsoleText);
        }

        [Fact]
        public void ModMenuNeedsSladeAndARemote()
        {
            MakeFile("Config.xml", $"<ALBELORConfig><GitLocation>{GitPath}</GitLocation></ALBELORConfig>");
            Core.Init();
            Git("", "init -q repo");
            Core.AddMod(new[] { MakeFile("maps.wad"), Path.Combine(Dir, "repo") });

            // Slade is checked for being set, then for existing; each failing action starts no
            // program, so record.txt never appears.
            Core.AllMods[0].OpenWithSlade();
            Assert.Contains("Slade path not set up.", Core.ConsoleText);
            Core.Options.SladeLocation = Path.Combine(Dir, "slade.exe");
            Core.AllMods[0].OpenWithSlade();
            Assert.Contains("Slade path is invalid.", Core.ConsoleText);
            Core.AllMods[0].OpenGitRepository();
            Assert.Contains("maps.wad is not a repository.", Core.ConsoleText);
            Core.AllMods[1].OpenGitRepository();
            Assert.Contains("Repository does not have a remote location", Core.ConsoleText);
            Assert.False(File.Exists("record.txt"));
        }
    }
}
