using System;

namespace TalviVo
{
    /// <summary>
    /// A delete waiting in the helper's queue: the item's snapshot and the time it was queued.
    /// </summary>
    class RsDeletedItem
    {
        private readonly SelectedItem920RU5 m_Item;
        private readonly DateTime m_Added;

        internal RsDeletedItem(SelectedItem920RU5 item)
        {
            this.m_Item = item;
            this.m_Added = DateTime.Now;
        }

        internal SelectedItem920RU5 Item { get { return this.m_Item; } }
        internal DateTime Added { get { return this.m_Added; } }
    }
}
