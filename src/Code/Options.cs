/*
 * Holds the launcher settings and reads them from XML. Each GetOption overload takes the first
 * element with the given tag, parses its text and writes the result through the ref argument, or
 * writes the default when the element is missing or unparsable. SetDefaults sets only the non-zero
 * defaults.
 */
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

#pragma warning disable CS0649
namespace ALBELOR
{
    internal struct Options
    {
        public string GitLocation;
        public string SladeLocation;
        public bool SkipPullDialog;
        public bool AutoselectNewIwads;
        public bool AutoselectNewEngines;
        public bool InvertGameLaunchBehavior;
        public bool CheckForLauncherUpdates;
        public int PlayTimeTrackingThreshold;
        public bool EnableUiSounds;

        public void SetDefaults()
        {
            // Quit trying to make default value on compiled defaults
            // so much easier to just do it this way
            CheckForLauncherUpdates = true;
            AutoselectNewIwads = true;
            AutoselectNewEngines = true;
            PlayTimeTrackingThreshold = 5;
            EnableUiSounds = true;
        }

        // Naughty overloading!
        public static void GetOption(XmlDocument doc, string name, ref string option, string def = null)
        {
            var list = doc.GetElementsByTagName(name);
            // An element that is present but empty gives an empty string, not def.
            option = (list.Count > 0) ? list[0].InnerText : def;
        }

        public static void GetOption(XmlDocument doc, string name, ref bool option, bool def = false)
        {
            var list = doc.GetElementsByTagName(name);
            // TryParse leaves false in option on failure, hence the reassignment; text such as 1
            // falls back to def.
            if (list.Count == 0 || bool.TryParse(list[0].InnerText, out option) == false)
                option = def;
        }

        public static void GetOption(XmlDocument doc, string name, ref int option, int def = 0)
        {
            var list = doc.GetElementsByTagName(name);
            // Invariant culture makes 5 parse the same in any locale; 5.0 fails and gives def.
            if (list.Count == 0 || int.TryParse(list[0].InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out option) == false)
                option = def;
        }

        public static void GetOption(XmlDocument doc, string name, ref double option, double def = 0d)
        {
            var list = doc.GetElementsByTagName(name);
            // 1.5 parses, while 1,5 fails and gives def.
            if (list.Count == 0 || double.TryParse(list[0].InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out option) == false)
                option = def;
        }
    }
}
