/*
 * Tests theme handling: listing the Themes folder with Default first, finding a theme by name,
 * parsing colors and UI sounds, reloading from disk, and logging themes that are bad or missing.
 * Non-XML files in the folder are not listed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ALBELOR.Tests
{
    public class ThemeTests : CoreTest
    {
        [Fact]
        public void ThemesAreListedPickedRefreshedWithSounds()
        {
            MakeFile("Themes/Dark.xml", "<Theme><Colors><Background>#202020</Background><Foreground>#E0E0E0</Foreground></Colors>"
                + "<Sounds><ClickButton Volume=\"0.5\">click.wav</ClickButton><HoverMod Volume=\"7\">sounds/hover.wav</HoverMod></Sounds></Theme>");
            MakeFile("Themes/readme.txt");
            Core.Init();
            Assert.Equal(new[] { "Default", "Dark" }, Core.AllThemes.Select(x => x.ToString()));
            // The Default theme's background color is used before any theme is picked.
            Assert.Equal("#F0F0F0", Core.SelectedTheme.Colors["Col_Background"]);

            // The lowercase "dark" still finds the "Dark" theme.
            Core.SelectedTheme = Core.FindThemeByName("dark");
            Theme dark = Core.SelectedTheme;
            // Only the colors the file sets are present, each keyed with a "Col_" prefix.
            Assert.Equal(new[] { "Col_Background", "Col_Foreground" }, dark.Colors.Keys);
            Assert.Equal("#202020", dark.Colors["Col_Background"]);
            Assert.Equal(Path.Combine(Dir, "Themes"), dark.Location.DirectoryName);
            // The sound path is kept as written, not joined to the theme folder.
            Assert.Equal("click.wav", dark.UiSounds[Theme.UiSound.ClickButton].Path);
            Assert.Equal(0.5, dark.UiSounds[Theme.UiSound.ClickButton].Volume);
            // A volume of 7 comes out as 1.
            Assert.Equal(1, dark.UiSounds[Theme.UiSound.HoverMod].Volume);

            // F5: edits to the file show and new files are listed.
            MakeFile("Themes/Dark.xml", "<Theme><Colors><Background>#000000</Background></Colors></Theme>");
            MakeFile("Themes/Light.xml", "<Theme/>");
            // The same Theme object held in dark shows the new file contents after the rescan and
            // reselect, so existing instances are reloaded rather than replaced.
            Core.InitThemes();
            Core.SelectedTheme = Core.SelectedTheme;
            Assert.Equal("#000000", dark.Colors["Col_Background"]);
            // The rewritten file has no Sounds element, so the earlier sounds are cleared, not
            // kept.
            Assert.Empty(dark.UiSounds);
            Assert.Equal(new[] { "Default", "Dark", "Light" }, Core.AllThemes.Select(x => x.ToString()));
            Core.SaveConfig();
            Assert.Contains("<LastTheme>Dark</LastTheme>", File.ReadAllText("Config.xml"));
        }

        [Fact]
        public void BadThemesAreLogged()
        {
            // The XML is left unclosed on purpose, so loading this theme fails.
            MakeFile("Themes/Broken.xml", "<Theme><Colors>");
            MakeFile("Themes/Odd.xml", "<Theme><Sounds><Explode>boom.wav</Explode></Sounds></Theme>");
            MakeFile("Config.xml", "<ALBELORConfig><LastTheme>Gone</LastTheme></ALBELORConfig>");
            Core.Init();
            // A LastTheme naming a theme that does not exist falls back to Default and logs that.
            Assert.Contains("Invalid theme \"Gone\". Switching to Default.", Core.ConsoleText);
            Assert.Equal("Default", Core.SelectedTheme.ToString());
            Assert.Null(Core.FindThemeByName("Gone"));

            Core.SelectedTheme = Core.FindThemeByName("Broken");
            Assert.Contains("Failed to load theme \"Broken\".", Core.ConsoleText);
            // The broken theme stays selected, but it has no colors.
            Assert.Empty(Core.SelectedTheme.Colors);
            Core.SelectedTheme = Core.FindThemeByName("Odd");
            Assert.Contains("Unknown UI sound \"Explode\" in theme \"Odd\".", Core.ConsoleText);
            // The unknown sound name is logged and skipped, leaving no sounds.
            Assert.Empty(Core.SelectedTheme.UiSounds);
        }
    }
}
