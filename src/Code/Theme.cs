using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Xml;

namespace ALBELOR
{
    /// <summary>
    /// A set of colors and UI sounds, read from Themes/name.xml.
    /// The Default theme is built in and has no sounds.
    /// </summary>
    internal class Theme
    {
        public enum UiSound
        {
            ClickButton,
            ClickLaunchButton,
            ClickDropDownItem,
            ClickMod,
            ClickContextMenuItem,
            OpenDropDown,
            OpenContextMenu,
            HoverButton,
            HoverLaunchButton,
            HoverDropDownItem,
            HoverMod,
            HoverContextMenuItem
        }

        /// <summary>
        /// A sound file, relative to the theme's folder, and its volume from 0 to 1.
        /// </summary>
        public class Sound
        {
            public string Path { get; set; }
            public double Volume { get; set; }
        }

        /// <summary>
        /// Color resources in App.xaml start with this, followed by the theme file's element name.
        /// </summary>
        public const string ColorPrefix = "Col_";
        private static readonly Dictionary<string, string> DefaultColors = new Dictionary<string, string>
        {
            { "Background", "#F0F0F0" },
            { "Foreground", "#000000" },
            { "ListBackground", "#FFFFFF" }
        };

        public FileInfo Location { get; }
        /// <summary>
        /// The colors read by Init, by resource key, as written in the theme file.
        /// </summary>
        public Dictionary<string, string> Colors { get; } = new Dictionary<string, string>();
        public Dictionary<UiSound, Sound> UiSounds { get; } = new Dictionary<UiSound, Sound>();

        /// <summary>
        /// The Default theme.
        /// </summary>
        public Theme()
        {   }

        public Theme(FileInfo file)
        {
            Location = file;
        }

        /// <summary>
        /// (Re)reads the colors and sounds, so that edits to the file show.
        /// </summary>
        public void Init()
        {
            Colors.Clear();
            UiSounds.Clear();
            if (Location == null)
            {
                foreach (var pair in DefaultColors)
                    Colors[ColorPrefix + pair.Key] = pair.Value;
                return;
            }

            var doc = new XmlDocument();
            try
            {
                doc.Load(Location.FullName);
            }
            catch (Exception e)
            {
                Core.Log($"Failed to load theme \"{this}\". Error: {e.Message}", Core.LogLevel.Critical);
                return;
            }

            foreach (XmlElement colors in doc.GetElementsByTagName("Colors"))
            {
                foreach (XmlElement color in colors.GetElementsByTagName("*"))
                    Colors[ColorPrefix + color.Name] = color.InnerText.Trim();
            }
            foreach (XmlElement sounds in doc.GetElementsByTagName("Sounds"))
            {
                foreach (XmlElement sound in sounds.GetElementsByTagName("*"))
                {
                    if (!Enum.TryParse(sound.Name, out UiSound type))
                    {
                        Core.Log($"Unknown UI sound \"{sound.Name}\" in theme \"{this}\".", Core.LogLevel.Critical);
                        continue;
                    }
                    if (!double.TryParse(sound.GetAttribute(nameof(Sound.Volume)), NumberStyles.Float, CultureInfo.InvariantCulture, out double volume))
                        volume = 1d;
                    UiSounds[type] = new Sound { Path = sound.InnerText.Trim(), Volume = Math.Clamp(volume, 0d, 1d) };
                }
            }
        }

        /// <summary>
        /// The brush for each App.xaml color resource. Made only when asked for, as it needs WPF.
        /// </summary>
        public Dictionary<string, Brush> Brushes
        {
            get
            {
                var brushes = new Dictionary<string, Brush>();
                foreach (var pair in Colors)
                {
                    try
                    {
                        brushes[pair.Key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pair.Value));
                    }
                    catch (FormatException)
                    {
                        Core.Log($"Invalid color \"{pair.Value}\" for element \"{pair.Key[ColorPrefix.Length..]}\" in theme \"{this}\".", Core.LogLevel.Critical, Core.LogFlags.NoSpam);
                    }
                }
                return brushes;
            }
        }

        /// <summary>
        /// The Default theme as a theme file, to serve as a template for new themes.
        /// </summary>
        public XmlDocument DefaultToXmlDoc()
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement(nameof(Theme));
            XmlElement colors = doc.CreateElement(nameof(Colors));
            foreach (var pair in DefaultColors)
            {
                XmlElement color = doc.CreateElement(pair.Key);
                color.InnerText = pair.Value;
                colors.AppendChild(color);
            }
            XmlElement sounds = doc.CreateElement("Sounds");
            sounds.AppendChild(doc.CreateComment("File names relative to this folder, e.g. <ClickButton Volume=\"0.5\">click.wav</ClickButton>"));
            foreach (UiSound type in Enum.GetValues<UiSound>())
            {
                XmlElement sound = doc.CreateElement(type.ToString());
                sound.SetAttribute(nameof(Sound.Volume), "1");
                sounds.AppendChild(sound);
            }
            root.AppendChild(colors);
            root.AppendChild(sounds);
            doc.AppendChild(root);
            return doc;
        }

        public override string ToString() => Location == null ? "Default" : Path.GetFileNameWithoutExtension(Location.Name);
    }
}
