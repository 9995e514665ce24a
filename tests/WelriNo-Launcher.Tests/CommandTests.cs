/*
 * Drives Core's console commands through HandleCommand and checks their effects in ConsoleText,
 * Config.xml and Tracker.xml. Tests that need saved play times write Tracker.xml with MakeTracker
 * before Core.Init, which reads it into Core.AllTimes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ALBELOR.Tests
{
    public class CommandTests : CoreTest
    {
        /// <summary>
        /// Three entries of 150, 61 and 5 minutes, as the expected text shows: 150 prints as 2
        /// hours and 30 minutes.
        /// </summary>
        private void MakeTracker() => MakeFile("Tracker.xml", "<ALBELORTracker><PlayTimes>"
            + "<Time Name=\"GZDoom\">150</Time><Time Name=\"Ancient Aliens.wad\">61</Time><Time Name=\"doom2\">5</Time>"
            + "</PlayTimes></ALBELORTracker>");

        [Fact]
        public void HelpClearAliasAndPlayTimeCommands()
        {
            MakeTracker();
            Core.Init();
            Core.HandleCommand("help");
            Assert.Contains("Available commands:", Core.ConsoleText);
            Assert.Contains("playtime <name|all|purge #>", Core.ConsoleText);
            // clear empties the console, so the checks that follow see only new output.
            Core.HandleCommand("clear");
            Assert.Equal(string.Empty, Core.ConsoleText);
            Core.HandleCommand("help alias");
            Assert.Contains("Syntax: alias <list|add name command|remove name>", Core.ConsoleText);

            // Quotes keep '+map MAP01' as one argument, and list shows the alias with a $ prefix.
            Core.HandleCommand("alias add map01 '+map MAP01'");
            Core.HandleCommand("alias list");
            Assert.Contains("$map01: +map MAP01", Core.ConsoleText);
            // Removing MAP01 deletes the alias added as map01, so names match regardless of case,
            // and Config.xml is saved with an empty Aliases element.
            Core.HandleCommand("alias remove MAP01");
            Assert.Empty(Core.AllAliases);
            Assert.Contains("<Aliases />", File.ReadAllText("Config.xml"));

            Core.ClearConsole();
            Core.HandleCommand("playtime all");
            string nl = Environment.NewLine;
            // Every entry gets its own line, with singular units where the count is 1: 61 minutes
            // prints as 1 hour and 1 minute.
            Assert.EndsWith($"{nl}GZDoom: 2 hours and 30 minutes.{nl}Ancient Aliens.wad: 1 hour and 1 minute.{nl}doom2: 0 hours and 5 minutes.{nl}", Core.ConsoleText);
            Core.ClearConsole();
            Core.HandleCommand("playtime aliens");
            Assert.Contains("Ancient Aliens.wad: 1 hour and 1 minute.", Core.ConsoleText);
            Assert.DoesNotContain("GZDoom", Core.ConsoleText);
            // Purging removes entries below the given time, here only doom2's 5, and rewrites
            // Tracker.xml at once.
            Core.HandleCommand("playtime purge 10");
            Assert.Contains("Purged 1 item.", Core.ConsoleText);
            Assert.DoesNotContain("doom2", File.ReadAllText("Tracker.xml"));

            // Seventeen equal times plus GZDoom and Ancient Aliens (doom2 was purged) must give 19
            // lines with ' hour', as 20 minutes prints as 0 hours and 20 minutes.
            for (int i = 0; i < 17; i++) // equal times
                ((IDictionary<string, TimeSpan>)Core.AllTimes)[$"map{i}.wad"] = TimeSpan.FromMinutes(20);
            Core.ClearConsole();
            Core.HandleCommand("playtime all");
            Assert.Equal(19, Core.ConsoleText.Split(Environment.NewLine).Count(x => x.Contains(" hour")));
        }

        [Fact]
        public void PurgingEveryPlayTimeLastsPastARestart()
        {
            MakeTracker();
            Core.Init();
            Core.HandleCommand("playtime purge 1000");
            Assert.Contains("Purged 3 items.", Core.ConsoleText);

            // Reset then Init reloads from disk, so the emptied tracker must have been written.
            Reset();
            Core.Init();
            Assert.Empty(Core.AllTimes);
        }

        [Fact]
        public void CommandsReportBadInput()
        {
            // Each input is paired with the answer at the same index, which must end the console
            // text.
            string[] inputs = { "rename engine", "playtime", "alias", "alias add x", "alias remove", "playtime purge", "rename foo bar", "alias foo", "help foo", "foo bar", "playtime zzz" };
            string[] answers = { "Insufficient arguments for 'rename'", "Insufficient arguments for 'playtime'", "Insufficient arguments for 'alias'",
                "Insufficient arguments for 'alias'", "Insufficient arguments for 'alias'", "Duration not specified.", "Unrecognized type 'foo'",
                "Unknown subcommand 'foo'", "Unknown command 'foo'.", "Unknown command 'foo'.", "Nothing with that name was found." };
            for (int i = 0; i < inputs.Length; i++)
            {
                Core.ClearConsole();
                Core.HandleCommand(inputs[i]);
                Assert.EndsWith(answers[i] + Environment.NewLine, Core.ConsoleText);
            }
            // Blank input must not leave a different last line.
            Core.HandleCommand("   ");
            Assert.EndsWith(answers[^1] + Environment.NewLine, Core.ConsoleText);
        }

        [Fact]
        public void AliasNamesAndCommandsAreChecked()
        {
            Core.HandleCommand("alias add 'a b' -fast");
            Assert.Contains("Aliases cannot have spaces in them.", Core.ConsoleText);
            Assert.Equal(Core.AddResult.Fail, Core.AddCommandLineAlias("", "-fast"));
            Assert.Contains("Cannot make an alias with an empty name.", Core.ConsoleText);
            Assert.Equal(Core.AddResult.Fail, Core.AddCommandLineAlias("x", ""));
            Assert.Contains("Cannot make an alias with no command line arguments.", Core.ConsoleText);
            Assert.Empty(Core.AllAliases);

            Core.AddCommandLineAlias("x", "-fast");
            // Adding an existing name replaces its command and returns Update instead of adding a
            // second alias.
            Assert.Equal(Core.AddResult.Update, Core.AddCommandLineAlias("x", "-skill 4"));
            Assert.Equal("-skill 4", Core.AllAliases.Single().FullString);
            Core.RemoveCommandLineAlias("y");
            Assert.Contains("Cannot find an alias \"y\".", Core.ConsoleText);
        }

        [Fact]
        public void PlayTimeNamesMatchInOrderIgnoringCaseAndSpaces()
        {
            MakeTracker();
            Core.Init();

            // The query's characters must appear in the name in that order, ignoring case and
            // spaces, so 'gzd' finds GZDoom but 'zg' finds nothing.
            Assert.Equal(new[] { "GZDoom" }, Core.FindTimeByName("gzd").Keys);
            Assert.Equal(new[] { "Ancient Aliens.wad" }, Core.FindTimeByName("A Aliens wad").Keys);
            // Sorted ordinally so the check does not depend on result order; uppercase GZDoom
            // sorts before doom2.
            Assert.Equal(new[] { "GZDoom", "doom2" }, Core.FindTimeByName("DOOM").Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Empty(Core.FindTimeByName("zg"));
        }

        [Fact]
        public void PredictCompletesCommandNames()
        {
            // Leading spaces are skipped before matching a command's start; no match, or only
            // spaces, gives null.
            Assert.Equal(Tuple.Create("playtime", 3), Core.Predict("  pla"));
            Assert.Equal("alias", Core.Predict("al").Item1);
            Assert.Null(Core.Predict("x"));
            Assert.Null(Core.Predict(" "));
        }
    }
}
