/*
 * Checks Core's engine, IWAD and mod load order lists: adding, selecting, renaming, moving,
 * toggling, removing and writing the order as text. Mods are compared by path through ModPaths or
 * as the very objects Core stores.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ALBELOR.Tests
{
    public class ListTests : CoreTest
    {
        [Fact]
        public void EnginesAddSelectRenameRemove()
        {
            Core.Init();
            Engine gz = Core.AddEngine(MakeFile("gzdoom.exe"));
            Engine zan = Core.AddEngine(MakeFile("zandronum.exe"));
            // The newest engine becomes selected, and adding a path already listed returns null.
            Assert.Same(zan, Core.SelectedEngine);
            Assert.Null(Core.AddEngine(gz.Location.FullName));

            Core.SelectEngine(gz);
            Core.HandleCommand("rename engine Choc");
            Assert.Equal("Choc", gz.ToString());
            // '*' as the name restores the one taken from the file name.
            Core.HandleCommand("rename engine *");
            Assert.Equal("gzdoom", gz.ToString());
            Assert.Contains("Restored gzdoom's name to gzdoom.", Core.ConsoleText);

            // Removing an unselected engine keeps the selection; removing the last one leaves
            // none, which rename then reports.
            Core.RemoveEngine(gz);
            Assert.Equal(new[] { zan }, Core.AllEngines);
            Assert.Same(zan, Core.SelectedEngine);
            Assert.Contains("Removed engine \"gzdoom\".", Core.ConsoleText);
            Core.RemoveEngine(zan);
            Assert.Null(Core.SelectedEngine);
            Core.HandleCommand("rename engine Choc");
            Assert.EndsWith("No engine selected." + Environment.NewLine, Core.ConsoleText);
        }

        [Fact]
        public void IwadsAddSeveralSelectRenameRemove()
        {
            Core.Init();
            // Adding several IWADs at once selects the first of them.
            Iwad doom = Core.AddIwad(new[] { MakeFile("doom.wad"), MakeFile("doom2.wad") });
            Assert.Equal(2, Core.AllIwads.Count);
            Assert.Same(doom, Core.SelectedIwad);
            Iwad tnt = Core.AddIwad(new[] { MakeFile("tnt.wad") });
            Assert.Same(tnt, Core.SelectedIwad);

            Core.HandleCommand("rename iwad 'TNT: Evilution'");
            Assert.Equal("TNT: Evilution", tnt.ToString());
            Core.RemoveIwad(tnt);
            Assert.Same(doom, Core.SelectedIwad);
            // The removal message uses the renamed display name.
            Assert.Contains("Removed IWAD \"TNT: Evilution\".", Core.ConsoleText);
        }

        [Fact]
        public void DroppedFilesFoldersAndZdl()
        {
            Core.Init();
            string a = MakeFile("a.wad"), b = MakeFile("b.pk3"), c = MakeFile("pack/c.wad");
            string pack = Path.GetDirectoryName(c), sub = Directory.CreateDirectory(Path.Combine(pack, "sub")).FullName;

            // The repeated a.wad is added only once.
            Core.AddMod(new[] { a, b, a });
            Assert.Equal(new[] { a, b }, ModPaths);
            // With both flags the folder's files are added without the empty sub folder; with only
            // the first flag, sub itself is added and c.wad is not repeated.
            Core.AddMod(new[] { pack }, true, true);
            Assert.Equal(new[] { a, b, c }, ModPaths);
            Core.AddMod(new[] { pack }, true);
            Assert.Equal(new[] { a, b, c, sub }, ModPaths);

            // A .zdl replaces the whole load order with its file0 and file1 entries, in that
            // order.
            Core.LoadZdlFile(MakeFile("set.zdl", $"[zdl.save]\niwad=doom2\nfile0={c}\nfile1={a}\n"));
            Assert.Equal(new[] { c, a }, ModPaths);
        }

        [Fact]
        public void LoadOrderDeleteMoveToggleAndSeparators()
        {
            Core.Init();
            Core.AddMod(new[] { MakeFile("a.wad"), MakeFile("b.wad"), MakeFile("c.wad") });
            Mod a = Core.AllMods[0], b = Core.AllMods[1], c = Core.AllMods[2];

            // Each move shifts one place: a,b,c becomes a,c,b, then c,a,b.
            Core.MoveMod(new[] { c }, Core.MoveDirection.Up);
            Core.MoveMod(new[] { a }, Core.MoveDirection.Down);
            Assert.Equal(new[] { c, a, b }, Core.AllMods);
            Core.ToggleMod(new[] { a });
            Assert.Equal("[X] a.wad", a.ToString());
            // Inserted at index 1, the separator sits between c and a, so removing c and b leaves
            // it first.
            Core.AddSeparator(1);
            Mod separator = Core.AllMods[1];
            Core.RenameSeparator(separator, "Maps");
            Assert.Contains("--- Maps ---", separator.ToString());
            Assert.Contains("Renamed separator to Maps.", Core.ConsoleText);
            Core.RemoveMod(new[] { c, b });
            Assert.Equal(new[] { separator, a }, Core.AllMods);
        }

        [Fact]
        public void MovesStopAtEitherEnd()
        {
            Core.AddMod(new[] { MakeFile("a.wad"), MakeFile("b.wad"), MakeFile("c.wad") });
            Mod a = Core.AllMods[0], b = Core.AllMods[1], c = Core.AllMods[2];

            // When any chosen mod is already at the end it would move past, nothing moves at all;
            // b and c can still go up together.
            Core.MoveMod(new[] { a, c }, Core.MoveDirection.Up);
            Assert.Equal(new[] { a, b, c }, Core.AllMods);
            Core.MoveMod(new[] { a, c }, Core.MoveDirection.Down);
            Assert.Equal(new[] { a, b, c }, Core.AllMods);
            Core.MoveMod(new[] { b, c }, Core.MoveDirection.Up);
            Assert.Equal(new[] { b, c, a }, Core.AllMods);
        }

        [Fact]
        public void ToggleDisablesAMixedSelectionAndSkipsSeparators()
        {
            Core.AddMod(new[] { MakeFile("a.wad"), MakeFile("b.wad") });
            Core.AddSeparator();
            Mod a = Core.AllMods[0], b = Core.AllMods[1], separator = Core.AllMods[2];
            // With only b disabled, toggling all disables both and a second toggle enables both;
            // separators never become disabled.
            Core.ToggleMod(new[] { b });

            Core.ToggleMod(Core.AllMods);
            Assert.True(a.Disabled && b.Disabled);
            Assert.False(separator.Disabled);
            Core.ToggleMod(Core.AllMods);
            Assert.False(a.Disabled || b.Disabled);
        }

        [Fact]
        public void LoadOrderAsTextHasEnabledPresentModsFiveALine()
        {
            Core.AddMod(new[] { MakeFile("m1.wad"), MakeFile("m2.wad"), MakeFile("off.wad"), MakeFile("m3.wad") });
            Core.AddSeparator();
            Core.AddMod(new[] { Path.Combine(Dir, "gone.wad"), MakeFile("m4.wad"), MakeFile("m5.wad"), MakeFile("m6.wad") });
            Core.ToggleMod(new[] { Core.AllMods[2] });

            // Enabled, present mods are joined by ' --- ', five a line: off.wad is disabled,
            // gone.wad is missing and the separator is skipped, so m6 starts line two.
            Assert.Equal($"m1.wad --- m2.wad --- m3.wad --- m4.wad --- m5.wad{Environment.NewLine}m6.wad", Core.GetLoadOrderAsText());
            // An empty load order gives null, not empty text.
            Core.RemoveMod(Core.AllMods.ToList());
            Assert.Null(Core.GetLoadOrderAsText());
        }
    }
}
