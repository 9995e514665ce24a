namespace ALBELOR
{
    /// <summary>
    /// See ListItem.
    /// </summary>
    internal class Engine : ListItem
    {
        /// <summary>
        /// All behaviour comes from ListItem; this type only marks an item as an engine.
        /// </summary>
        public Engine(string path) : base(path)
        {   }
    }
}
