using System.Collections.Generic;

namespace ALBELOR
{
    /// <summary>
    /// Handlers refresh a list; the args say what changed.
    /// </summary>
    internal delegate void ItemUpdateEvent(object sender, ItemUpdateEventArgs e);
    internal delegate void ModUpdateEvent(object sender, ModUpdateEventArgs e);

    /// <summary>
    /// Contains information about why a ListViewItemUpdate was called for
    /// the mod ListView, i.e. it contains data for such a method.
    /// </summary>
    internal class ModUpdateEventArgs
    {
        public bool ScrollToBottom { get; set; }
    }

    /// <summary>
    /// Contains information about why a ListViewItemUpdate was called for
    /// an item ListView, such as setting a new, updated item list.
    /// </summary>
    internal class ItemUpdateEventArgs
    {
        /// <summary>
        /// The list to show and the item to select in it afterwards.
        /// </summary>
        public IEnumerable<object> NewList { get; set; }
        public object ToSelect { get; set; }
    }
}
