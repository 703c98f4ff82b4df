/*
 * Copies the id, schedule id, guest flag, saved-before flag and start time from an
 * AppointmentItemWrapper910SP3 once, at construction, so later changes to the item do not reach
 * the copy. Only SavedBefore can still be changed afterwards. ToString prints all five values,
 * labelling the id as OlID.
 */
using System;

namespace TalviVo
{
    /// <summary>
    /// Snapshot of an item's booking values, taken when a delete is asked for.
    /// </summary>
    class SelectedItem910SP3
    {
        #region Fields
        private readonly string m_BriravexId;
        private readonly int m_RsSchedId;
        private readonly bool m_OpenedByGuest;
        private readonly DateTime m_Start;
        private bool m_SavedBefore;
        #endregion

        #region Ctor
        internal SelectedItem910SP3(AppointmentItemWrapper910SP3 item)
        {
            m_BriravexId = item.BriravexEntryID;
            m_RsSchedId = item.RsSchedId;
            m_OpenedByGuest = item.OpenedByGuest;
            m_SavedBefore = item.SavedBefore;
            // This is the item's start at the moment of copying, read through the wrapper's Item.
            m_Start = item.Item.Start;
        }
        #endregion

        #region Properties
        internal string BriravexId { get { return m_BriravexId; } }
        internal int RsSchedId { get { return m_RsSchedId; } }
        internal bool OpenedByGuest { get { return m_OpenedByGuest; } }
        internal DateTime Start { get { return m_Start; } }

        internal bool SavedBefore
        {
            get { return m_SavedBefore; }
            set { m_SavedBefore = value; }
        }
        #endregion

        public override string ToString()
        {
            return string.Format("OlID = {0}, RsSchedId = {1}, OpenedByGuest = {2}, SavedBefore = {3}, Start = {4}",
                m_BriravexId, m_RsSchedId, m_OpenedByGuest, m_SavedBefore, m_Start);
        }
    }
}
