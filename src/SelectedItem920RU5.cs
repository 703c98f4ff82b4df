/*
 * Takes the same values from an AppointmentItemWrapper920RU5 that SelectedItem910SP3 takes from
 * its wrapper, plus the live-meeting flag, all at construction. Everything except SavedBefore is
 * read-only after that, and ToString adds IsLiveMeeting at the end of its line.
 */
using System;

namespace TalviVo
{
    /// <summary>
    /// Snapshot of an item's booking values, taken when a delete is asked for, so the delete can
    /// still be sent once the Outlook item is closed.
    /// </summary>
    class SelectedItem920RU5
    {
        #region Variables

        private readonly string m_BriravexId;
        private readonly int m_RsSchedId;
        private readonly bool m_OpenedByGuest;
        private readonly DateTime m_Start;
        private readonly bool m_IsLiveMeeting;
        /// <summary>
        /// The one value that can change after the copy, through the SavedBefore setter. The others
        /// keep what they held when the snapshot was taken.
        /// </summary>
        private bool m_SavedBefore;

        #endregion

        #region Constructor

        internal SelectedItem920RU5(AppointmentItemWrapper920RU5 item)
        {
            // BriravexEntryID is kept as BriravexId and printed as OlID by ToString.
            this.m_BriravexId = item.BriravexEntryID;
            this.m_RsSchedId = item.RsSchedId;
            this.m_OpenedByGuest = item.OpenedByGuest;
            this.m_SavedBefore = item.SavedBefore;
            this.m_Start = item.Item.Start;
            this.m_IsLiveMeeting = item.IsLiveMeeting;
        }

        #endregion

        #region Properties

        internal string BriravexId { get { return this.m_BriravexId; } }
        internal int RsSchedId { get { return this.m_RsSchedId; } }
        internal bool OpenedByGuest { get { return this.m_OpenedByGuest; } }
        internal DateTime Start { get { return this.m_Start; } }
        internal bool IsLiveMeeting { get { return this.m_IsLiveMeeting; } }

        internal bool SavedBefore
        {
            get { return this.m_SavedBefore; }
            set { this.m_SavedBefore = value; }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("OlID = {0}, RsSchedId = {1}, OpenedByGuest = {2}, SavedBefore = {3}, Start = {4}, IsLiveMeeting = {5}",
                this.m_BriravexId, this.m_RsSchedId, this.m_OpenedByGuest, this.m_SavedBefore, this.m_Start, this.m_IsLiveMeeting);
        }
    }
}
