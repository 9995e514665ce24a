namespace ALBELOR
{
    /// <summary>
    /// See ListItem.
    /// </summary>
    internal class Iwad : ListItem
    {
        /// <summary>
        /// All behaviour comes from ListItem; this type only marks an item as an IWAD.
        /// </summary>
        public Iwad(string path) : base(path)
        {   }
    }
}
