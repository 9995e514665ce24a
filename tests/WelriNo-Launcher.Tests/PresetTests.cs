/*
 * Checks mod presets, which hold copies of the load order, and launch presets, which hold
 * parameters, through their Add, Update and Fail results and Config.xml.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ALBELOR.Tests
{
    public class PresetTests : CoreTest
    {
        [Fact]
        public void ModPresetsKeepCopiesOfTheLoadOrder()
        {
            Core.Init();
            string a = MakeFile("a.wad"), b = MakeFile("b.wad");
            Core.AddMod(new[] { a, b });
            Assert.Equal(Core.AddResult.Add, Core.AddModPreset("Coop"));
            ModPreset preset = Core.AllModPresets.Single();

            // Disabling the live mod leaves the preset's copy enabled, so the preset keeps Mod
            // objects of its own.
            Core.ToggleMod(new[] { Core.AllMods[0] });
            Assert.False(preset.Mods[0].Disabled);
            Core.RemoveMod(Core.AllMods.ToList());
            // Loading copies again: the paths match but the objects differ.
            Core.LoadModPreset(preset);
            Assert.Equal(new[] { a, b }, ModPaths);
            Assert.NotSame(preset.Mods[0], Core.AllMods[0]);

            Core.AddMod(new[] { MakeFile("c.wad") });
            // An existing name is updated with the current three mods.
            Assert.Equal(Core.AddResult.Update, Core.AddModPreset("Coop"));
            Assert.Equal(3, preset.Mods.Count);
            Core.RemoveModPreset(preset);
            Assert.Empty(Core.AllModPresets);
            Assert.DoesNotContain("Coop", File.ReadAllText("Config.xml"));
        }

        [Fact]
        public void ModPresetNeedsANameAndMods()
        {
            // Fails with no mods, and with an empty name even when mods exist; neither case adds a
            // preset.
            Assert.Equal(Core.AddResult.Fail, Core.AddModPreset("Empty"));
            Core.AddMod(new[] { MakeFile("a.wad") });
            Assert.Equal(Core.AddResult.Fail, Core.AddModPreset(""));
            Assert.Contains("Cannot make a preset with an empty name.", Core.ConsoleText);
            Assert.Empty(Core.AllModPresets);
        }

        [Fact]
        public void LaunchPresetsSaveAndRestoreParameters()
        {
            Core.Init();
            Core.ExtraParams = "-fast +map MAP01";
            // Without a second argument the preset takes the current ExtraParams.
            Assert.Equal(Core.AddResult.Add, Core.AddLaunchPreset("Fast"));
            Core.ExtraParams = "-nomonsters";

            Core.LoadLaunchPreset(Core.AllLaunchPresets.Single());
            Assert.Equal("-fast +map MAP01", Core.ExtraParams);
            // The params are saved as the LaunchPreset element's text.
            Assert.Contains("-fast +map MAP01</LaunchPreset>", File.ReadAllText("Config.xml"));
            // A second argument is stored instead of ExtraParams and updates the existing preset.
            Assert.Equal(Core.AddResult.Update, Core.AddLaunchPreset("Fast", "-fast"));
            Assert.Equal("-fast", Core.AllLaunchPresets.Single().Params);
            Core.RemoveLaunchPreset(Core.AllLaunchPresets.Single());
            Assert.Empty(Core.AllLaunchPresets);
        }

        [Fact]
        public void LaunchPresetNeedsANameAndParameters()
        {
            // Empty ExtraParams makes a preset without given params fail.
            Core.ExtraParams = "";
            Assert.Equal(Core.AddResult.Fail, Core.AddLaunchPreset("Fast"));
            Assert.Contains("Cannot make a preset with no command line arguments.", Core.ConsoleText);
            Assert.Equal(Core.AddResult.Fail, Core.AddLaunchPreset("", "-fast"));
            Assert.Contains("Cannot make a preset with an empty name.", Core.ConsoleText);
            Assert.Empty(Core.AllLaunchPresets);
        }
    }
}
