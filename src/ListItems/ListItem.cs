/*
 * Wraps a file or folder path and derives its display name. CleanName cuts the text after the last
 * dot unless MustIncludeExtension is set; ToString prefers a custom name, then a file's version
 * description, then CleanName.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;

namespace ALBELOR
{
    /// <summary>
    /// Base item class for Engine, Iwad, and Mod.
    /// </summary>
    internal class ListItem
    {
        public FileInfo Location { get; set; }
        public string CustomName { get; set; }
        public string CleanName
        { get {
            int ExtIndex = Location.Name.LastIndexOf('.');
            if (ExtIndex <= -1 || MustIncludeExtension)
                return Location.Name;
            // For doom2.wad this gives doom2; a name whose only dot is its first character, such
            // as .wad, gives an empty string.
            return Location.Name[0..ExtIndex];
        } }

        protected bool MustIncludeExtension { get; set; } = false;

        public ListItem(string path)
        {
            Location = new FileInfo(path);
        }

        public virtual bool IsValidPath
        {
            get { // Checking path this way to allow mod folders
                return (File.Exists(Location.FullName) || Directory.Exists(Location.FullName));
            }
        }

        public override string ToString()
        {
            if (!IsValidPath)
                return "[???] " + CleanName;

            if (File.Exists(Location.FullName))
            {
                // Only files are queried for version info; folders fall through to the last line.
                var info = FileVersionInfo.GetVersionInfo(Location.FullName);
                return string.IsNullOrEmpty(CustomName)
                    ? (string.IsNullOrEmpty(info.FileDescription)
                        ? CleanName
                        : info.FileDescription)
                    : CustomName;
            }
            return string.IsNullOrEmpty(CustomName) ? CleanName : CustomName;
        }

        /// <summary>
        /// MemberwiseClone copies the Location reference, so the copy and the original share one
        /// FileInfo.
        /// </summary>
        public ListItem ShallowCopy() => (ListItem)MemberwiseClone();
    }
}
