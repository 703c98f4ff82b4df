/*
 * Wraps an Outlook appointment so that its scheduling data can be kept in user properties and
 * turned into parameter strings for requests. Much of this data lives on the recurring series'
 * master item. GetParent opens the master for an occurrence or exception and returns this wrapper
 * otherwise. Each caller hands that result to DisposeParentItem in a finally block. Writes set two
 * change flags, one for this item and one for the master, and Save saves whichever items the flags
 * mark. GetQuery, GetStamp and GetDateStamp build their strings on a WebSubmitter910SP3, and
 * ResetAlerts uses the date stamp to clear the alert flags once the dates change.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using TalviVo;
using log4net;

namespace TalviVo
{
    class AppointmentItemWrapper910SP3 : ComWrapper910SP3<Microsoft.Office.Interop.Outlook.AppointmentItem>
    {
        /// <summary>
        /// Sent as the FormVersion parameter by GetDisplayQuery.
        /// </summary>
        private const string m_FormVersionRsCompat = "9.0";
        private static readonly ILog log = LogManager.GetLogger(typeof(AppointmentItemWrapper910SP3));
        
        #region Constants
        /// <summary>
        /// Names of the Outlook user properties this wrapper uses. The entry ID, date stamp and
        /// alert flags are read and written on the master through GetParent. The two schedule IDs
        /// are read from the item the wrapper holds.
        /// </summary>
        private const string BRIRAVEX_ENTRY_ID = "RSOCEntryID";
        private const string RS_SCHED_ID = "RsSchedID";
        private const string RS_CHILD_SCHED_ID = "RsBuf";
        private const string LAST_SAVED_DATE_STAMP = "RsLastSavedDateInfo";
        private const string ALERT_RES_NOT_ALL_AVAIL = "RsAlertResourcesNotAllAvailable";
        private const string ALERT_PATTERN_RESET = "RsAlertPatternReset";
        private const string ALERT_CATERING_CHANGE = "RsAlertCateringChange";
        private const string ALERT_RECUR_CONFLICT = "RsAlertRecurConflict";
        private const string ALERT_MANUAL_VERIFICATION = "RsAlertManualVerification";
        #endregion

        #region Fields
        /// <summary>
        /// Only read and written through IsNew; nothing else in this class uses it.
        /// </summary>
        private bool m_IsNew = false;
        /// <summary>
        /// Set only on master wrappers created by GetParent; it tells DisposeParentItem that the
        /// wrapper belongs to the caller and must be released.
        /// </summary>
        private bool m_ShouldBeDisposed = false;
        /// <summary>
        /// Cache for BriravexEntryID; it stays null until the first read, and after that the master
        /// is not asked again.
        /// </summary>
        private string m_OlId = null;

        /// <summary>
        /// Set when a SetProperty call on this wrapper reports a change. It is only ever ORed in,
        /// so once set it stays set, and Save then saves this item.
        /// </summary>
        private bool m_PropertiesChanged = false;
        /// <summary>
        /// The master wrapper is disposed right after each write, so its change flag is copied
        /// here; Save later reopens the master and saves it when this is set.
        /// </summary>
        private bool m_ParentPropertiesChanged = false;
        #endregion

        #region Ctor
        internal AppointmentItemWrapper910SP3(object item) : base(item) { }
        #endregion

        #region Parent

        private bool ShouldBeDisposed
        {
            get { return m_ShouldBeDisposed; }
        }

        /// <summary>
        /// Returns the master for an item that is recurring and is not itself the master. For a
        /// plain item or the master itself, it returns this. If creating the master wrapper throws,
        /// a message box is shown, the error is logged and this is returned, so the result is never
        /// null.
        /// </summary>
        private AppointmentItemWrapper910SP3 GetParent()
        {
            log.Info("GetParent() enter");
            AppointmentItemWrapper910SP3 p = null;
            if (Item.IsRecurring && Item.RecurrenceState != Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptMaster)
            {
                log.InfoFormat("!Parent is ready to be created: Item.RecurrenceState = {0}", Item.RecurrenceState);
                try
                {
                    p = new AppointmentItemWrapper910SP3(Item.Parent as Microsoft.Office.Interop.Outlook.AppointmentItem);
                    p.m_ShouldBeDisposed = true;
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("Error instantiating parent: " + e.Message);
                    log.Error("Parent Error instantiating parent", e);
                }
            }
            log.Info("GetParent() exit");
            return p ?? this;
        }

        /// <summary>
        /// Disposes p only when GetParent created it and this wrapper is not itself such a master,
        /// so a "parent" that is really this wrapper is never disposed. The caller's variable is
        /// set to null in every case.
        /// </summary>
        private void DisposeParentItem(ref AppointmentItemWrapper910SP3 p)
        {
            log.InfoFormat("DisposeParentItem()");
            if (p != null && !this.ShouldBeDisposed && p.ShouldBeDisposed)
            {
                log.InfoFormat("!Parent is ready to be disposed.");
                p.Dispose();
            }
            p = null;
        }
        #endregion

        #region Appointment related properties
        /// <summary>
        /// Reading MessageClass serves only as a probe: if the COM object can no longer be used,
        /// the read throws and the item counts as invalid.
        /// </summary>
        internal bool IsValid
        {
            get
            {
                bool result = (this.Item != null);
                if (result)
                {
                    try
                    {
                        string msgClass = Item.MessageClass;
                    }
                    catch (System.Exception)
                    {
                        result = false;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// True if the Item is lately created and not saved before.
        /// </summary>
        internal bool IsNew
        {
            get { return this.m_IsNew; }
            set { this.m_IsNew = value; }
        }

        /// <summary>
        /// True only for a valid item whose meeting status is either "not a meeting" or "meeting
        /// received"; an item that cannot be used gives false without touching MeetingStatus.
        /// </summary>
        internal bool OpenedByGuest
        {
            get
            {
                bool result = IsValid;
                if (result)
                {
                    result &= Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olNonMeeting ||
                        Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingReceived;
                    log.InfoFormat("OpenedByGuest: result: {0}, meetingStatus: {1}", result, Item.MeetingStatus);
                }
                else
                {
                    log.Info("OpenedByGuest: Item is Invalid");
                }
                return result;
            }
        }

        /// <summary>
        /// The schedule ID is read from the master, or from this item when there is no separate
        /// master; a missing or non-numeric value reads as 0, so it counts as not saved.
        /// </summary>
        internal bool SavedBefore
        {
            get
            {
                bool result = false;
                AppointmentItemWrapper910SP3 p = GetParent();
                try
                {
                    result = p.RsSchedId != 0;
                }
                finally
                {
                    DisposeParentItem(ref p);
                }
                return result;
            }
        }

        /// <summary>
        /// A single appointment is judged by its own status and a recurring one by the master's
        /// status; for the master itself, parent is this, so both give the same result.
        /// </summary>
        internal bool IsCancelled
        {
            get
            {
                bool isCancelled = false;
                AppointmentItemWrapper910SP3 parent = GetParent();
                try
                {
                    isCancelled =
                        (!Item.IsRecurring && Item.MeetingStatus == OlMeetingStatus.olMeetingCanceled) ||
                        (Item.IsRecurring && parent.Item.MeetingStatus == OlMeetingStatus.olMeetingCanceled);
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
                return isCancelled;
            }
        }
        #endregion

        #region wrapper methods
        private string GetParentString(string key)
        {
            string result = null;
            AppointmentItemWrapper910SP3 parent = GetParent();
            try
            {
                result = parent.GetString(key);
            }
            finally
            {
                DisposeParentItem(ref parent);
            }
            return result;
        }

        /// <summary>
        /// The master's change flag is copied over before the master is disposed, so that Save
        /// knows to save it.
        /// </summary>
        private string SetParentProperty(string key, object value)
        {
            string result = null;
            AppointmentItemWrapper910SP3 parent = GetParent();
            try
            {
                parent.SetProperty(key, value);
                this.m_ParentPropertiesChanged |= parent.m_PropertiesChanged;
            }
            finally
            {
                DisposeParentItem(ref parent);
            }
            return result;
        }

        private int GetParentInt(string key)
        {
            return GetIntByVal(GetParentString(key));
        }

        /// <summary>
        /// A new properties wrapper is opened and disposed for each read.
        /// </summary>
        private string GetString(string key)
        {
            string result = null;
            using (PropertiesWrapper910SP3 pw =
                new PropertiesWrapper910SP3(Item.UserProperties))
            {
                result = pw.GetString(key);
            }
            return result;
        }

        /// <summary>
        /// Missing, empty or non-numeric values read as 0, because TryParse sets result to 0 when
        /// it fails; for example, "12a" gives 0.
        /// </summary>
        private int GetInt(string key)
        {
            int result = 0;
            int.TryParse(GetString(key), out result);
            return result;
        }

        private int GetIntByVal(string value)
        {
            int result = 0;
            int.TryParse(value, out result);
            return result;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case; anything else, including a missing
        /// value, reads as false.
        /// </summary>
        private bool GetBool(string key)
        {
            bool result = false;
            bool.TryParse(GetString(key), out result);
            return result;
        }

        private void SetProperty(string key, object value)
        {
            using (PropertiesWrapper910SP3 p = new PropertiesWrapper910SP3(Item.UserProperties))
            {
                m_PropertiesChanged |= p.SetProperty(key, value);
            }
        }

        /// <summary>
        /// The first read takes the ID stored on the master; if there is none, it makes a new one
        /// and writes it to the master.
        /// </summary>
        internal string BriravexEntryID
        {
            get
            {
                log.Info("BriravexEntryID enter");
                if (m_OlId == null)
                {
                    AppointmentItemWrapper910SP3 p = GetParent();
                    try
                    {
                        // The assignment inside the test caches the stored value, so a non-empty
                        // ID found on the master is returned unchanged.
                        if (string.IsNullOrEmpty(m_OlId = p.GetString(BRIRAVEX_ENTRY_ID)))
                        {
                            // Generates "BRIRAVEX_" plus a 14-digit local timestamp plus a number from
                            // 001 to 998, e.g. BRIRAVEX_20240105093012042; two items created in the
                            // same second can collide only via the random part.
                            DateTime dt = DateTime.Now;
                            m_OlId = new StringBuilder("BRIRAVEX_")
                                .Append(dt.Year)
                                .Append(dt.Month.ToString("00"))
                                .Append(dt.Day.ToString("00"))
                                .Append(dt.Hour.ToString("00"))
                                .Append(dt.Minute.ToString("00"))
                                .Append(dt.Second.ToString("00"))
                                .Append((new Random().Next(998) + 1).ToString("000")).ToString();
                            // Set on the master but not saved here; its change flag is carried
                            // over so that Save() saves the master.
                            p.SetProperty(BRIRAVEX_ENTRY_ID, m_OlId);
                            m_ParentPropertiesChanged |= p.m_PropertiesChanged;
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref p);
                    }
                }
                log.InfoFormat("BriravexEntryID exit - sOlID = {0}", m_OlId);
                return m_OlId;
            }
        }

        /// <summary>
        /// Stored on the item itself, so an occurrence and its master can hold different values.
        /// </summary>
        internal int RsSchedId
        {
            get { return GetInt(RS_SCHED_ID); }
            set { SetProperty(RS_SCHED_ID, value); }
        }

        internal int RsChildSchedId
        {
            get { return GetInt(RS_CHILD_SCHED_ID); }
            set { SetProperty(RS_CHILD_SCHED_ID, value); }
        }

        /// <summary>
        /// Joins this item's recurrence parameters with the master's display parameters, then drops
        /// the schedule-ID and recurrence-state entries. The stamp therefore depends only on the
        /// appointment's content.
        /// </summary>
        internal string GetStamp()
        {
            // Note that the recur query adds "BRIRAVEX" and the display query adds "OlID", both from
            // the same entry ID.
            WebSubmitter910SP3 s = GetRecurQuery(new WebSubmitter910SP3());
            log.Info("Stamp: enter");
            AppointmentItemWrapper910SP3 p = GetParent();
            try
            {
                s = p.GetDisplayQuery(s);
                // RemoveItem drops every value stored under the key, not just one.
                s.RemoveItem(RS_SCHED_ID);
                s.RemoveItem("OrigSched");
                s.RemoveItem("RecurState");
                s.RemoveItem("RecurrenceState");
            }
            finally
            {
                DisposeParentItem(ref p);
            }
            log.Info("Stamp: exit");
            return s.GetParamData();
        }

        /// <summary>
        /// Kept on the master, so all occurrences of a series share one date stamp.
        /// </summary>
        internal string DateStamp
        {
            get { return GetParentString(LAST_SAVED_DATE_STAMP); }
            set { SetParentProperty(LAST_SAVED_DATE_STAMP, value); }
        }

        /// <summary>
        /// Creates a string made with appointment dates.
        /// </summary>
        internal string GetDateStamp()
        {
            // The date fields come from the master, which is this item when it is not a recurring
            // occurrence. AddItem appends, so AllDay, which GetRecurQuery has already added,
            // appears twice in the string.
            WebSubmitter910SP3 s = new WebSubmitter910SP3();
            s = GetRecurQuery(s);
            s.RemoveItem("RecurrenceState");
            AppointmentItemWrapper910SP3 p = GetParent();
            try
            {
                s.AddItem("Recur", p.Item.IsRecurring ? 1 : 0);
                s.AddItem("Start", TalviVoHelper910SP3.FormatSQLDateTime(p.Item.Start));
                s.AddItem("End", TalviVoHelper910SP3.FormatSQLDateTime(p.Item.End));
                s.AddItem("AllDay", p.Item.AllDayEvent ? 1 : 0);
            }
            finally
            {
                DisposeParentItem(ref p);
            }
            return s.GetParamData();
        }

        /// <summary>
        /// Reading an alert also marks it as shown: it returns the stored flag and writes true, so
        /// the alert shows once until ResetAlerts clears it.
        /// </summary>
        internal bool TriggerAlert(string key)
        {
            return TriggerAlert(true, key);
        }

        /// <summary>
        /// For each key, the stored flag is ORed into the result and then value is written over it,
        /// so the result is true if any key was already true. For example, with A stored as "True",
        /// B missing and value false, the call returns true and both flags are now false. An
        /// exception is logged and swallowed, and whatever was gathered so far is returned.
        /// </summary>
        internal bool TriggerAlert(bool value, params string[] keys)
        {
            bool result = false;
            AppointmentItemWrapper910SP3 p = GetParent();
            try
            {
                foreach (string k in keys)
                {
                    log.InfoFormat("Triggering Alert: {0}, value: {1}", k, value);
                    result |= p.GetBool(k);
                    p.SetProperty(k, value);
                    this.m_ParentPropertiesChanged |= p.m_PropertiesChanged;
                }
            }
            catch (System.Exception ex)
            {
                log.Error("Error while triggering alert.", ex);
            }
            finally
            {
                DisposeParentItem(ref p);
            }
            log.InfoFormat("Triggering Alert: exit; value: {0}", result);
            return result;
        }

        /// <summary>
        /// Each of these getters writes true to its flag on the master, so reading them changes
        /// state and makes Save save the master.
        /// </summary>
        internal bool AlertResourcesNotAllAvailable
        {
            get { return TriggerAlert(ALERT_RES_NOT_ALL_AVAIL); }
        }

        internal bool AlertPatternReset
        {
            get { return TriggerAlert(ALERT_PATTERN_RESET); }
        }
        internal bool AlertCateringChange
        {
            get { return TriggerAlert(ALERT_CATERING_CHANGE); }
        }
        internal bool AlertRecurConflict
        {
            get { return TriggerAlert(ALERT_RECUR_CONFLICT); }
        }
        internal bool AlertManualVerification
        {
            get { return TriggerAlert(ALERT_MANUAL_VERIFICATION); }
        }

        /// <summary>
        /// Compares the stored date stamp with one built from the current dates. When no stamp has
        /// been stored yet it reads as null, so the first call always resets. On a mismatch it
        /// stores the new stamp and sets all five alert flags to false.
        /// </summary>
        internal void ResetAlerts()
        {
            log.Info("ResetAlerts: enter.");
            string ds = GetDateStamp();
            if (DateStamp != ds)
            {
                log.Info("ResetAlerts: resetting alerts...");
                DateStamp = ds;
                TriggerAlert(false, new string[]
                    {
                        ALERT_RES_NOT_ALL_AVAIL, ALERT_PATTERN_RESET,
                        ALERT_CATERING_CHANGE, ALERT_RECUR_CONFLICT,
                        ALERT_MANUAL_VERIFICATION
                    });
            }
            log.Info("ResetAlerts: exit.");
        }

        /// <summary>
        /// Counted from the master's recurrence pattern; a non-recurring item gives 0 without
        /// opening the master.
        /// </summary>
        internal int ExceptionCount
        {
            get
            {
                int result = 0;
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper910SP3 p = GetParent();
                    try
                    {
                        using (ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern> rp = new ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern>(p.Item.GetRecurrencePattern()))
                        {
                            using (ExceptionsWrapper910SP3 ex = new ExceptionsWrapper910SP3(rp.Item.Exceptions))
                            {
                                result = ex.Count;
                            }
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref p);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Like ExceptionCount but counts the deleted occurrences; a non-recurring item gives 0.
        /// </summary>
        internal int DeletedExcCount
        {
            get
            {
                int result = 0;
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper910SP3 p = GetParent();
                    try
                    {
                        using (ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern> rp = new ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern>(p.Item.GetRecurrencePattern()))
                        {
                            using (ExceptionsWrapper910SP3 ex = new ExceptionsWrapper910SP3(rp.Item.Exceptions))
                            {
                                result = ex.DeletedCount;
                            }
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref p);
                    }
                }
                return result;
            }
        }

        internal string AttendeeList
        {
            get
            {
                string result = String.Empty;
                using (RecipientsWrapper910SP3 r = new RecipientsWrapper910SP3(Item.Recipients))
                {
                    result = r.AttendeeList;
                }
                return result;
            }
        }

        /// <summary>
        /// Saves both related properties if necessary.
        /// </summary>
        internal void Save()
        {
            // The master is saved before this item. For a non-recurring item the master is this
            // item, so it can be saved twice when both flags are set.
            log.Info("Save() enter");
            if (m_ParentPropertiesChanged)
            {
                log.Info("m_ParentPropertiesChanged");
                AppointmentItemWrapper910SP3 p = GetParent();
                try
                {
                    p.Item.Save();
                }
                finally
                {
                    DisposeParentItem(ref p);
                }
            }
            if (m_PropertiesChanged)
            {
                log.Info("m_PropertiesChanged");
                Item.Save();
            }
            log.Info("Save() exit");
        }
        #endregion

        #region Requests
        /// <summary>
        /// Recurrence parameters are added first, then display parameters, all on the same
        /// submitter; passing null starts a new one.
        /// </summary>
        internal WebSubmitter910SP3 GetQuery(WebSubmitter910SP3 submitter)
        {
            log.Info("GetQuery() enter");
            if (submitter == null)
            {
                submitter = new WebSubmitter910SP3();
            }

            submitter = GetDisplayQuery(GetRecurQuery(submitter));
            log.Info("GetQuery() exit");
            return submitter;
        }

        /// <summary>
        /// Uses the fields of the item this wrapper holds. GetStamp calls it on the master, so
        /// there the values are the series' values.
        /// </summary>
        private WebSubmitter910SP3 GetDisplayQuery(WebSubmitter910SP3 submitter)
        {
            log.Info("GetDisplayQuery() enter");
            submitter.AddItem("OlID", BriravexEntryID);
            submitter.AddItem(RS_SCHED_ID, RsSchedId);
            submitter.AddItem("RecurState", (int)Item.RecurrenceState);
            submitter.AddItem("Recur", Item.IsRecurring ? 1 : 0);
            submitter.AddItem("Desc", Item.Subject);
            submitter.AddItem("Start", TalviVoHelper910SP3.FormatSQLDateTime(Item.Start));
            submitter.AddItem("End", TalviVoHelper910SP3.FormatSQLDateTime(Item.End));
            submitter.AddItem("Sensitivity", (int)Item.Sensitivity);
            submitter.AddItem("FormVersion", m_FormVersionRsCompat);

            // A stored child schedule ID takes priority. Otherwise an occurrence or exception
            // sends its own RsSchedId as OrigSched, and the master or a single appointment sends
            // none.
            if (RsChildSchedId != 0)
            {
                submitter.AddItem("OrigSched", RsChildSchedId);
            }
            else if (Item.IsRecurring && Item.RecurrenceState != OlRecurrenceState.olApptMaster)
            {
                submitter.AddItem("OrigSched", RsSchedId);
            }

            string attendees = AttendeeList;
            // "~" stands in for an empty attendee list, so the parameter always has a value.
            submitter.AddItem("AttendeeList", (attendees.Length == 0 ? "~" : attendees));

            log.InfoFormat("GetDisplayQuery() exit - return value = {0}", submitter.GetParamData());
            return submitter;
        }

        /// <summary>
        /// Always adds BRIRAVEX, IsRecurring and AllDay. For a recurring item it also adds the
        /// master's pattern fields, this item's RecurrenceState and the exception parameters.
        /// </summary>
        private WebSubmitter910SP3 GetRecurQuery(WebSubmitter910SP3 submitter)
        {
            log.Info("GetRecurQuery() enter");
            submitter.AddItem("BRIRAVEX", BriravexEntryID);
            submitter.AddItem("IsRecurring", Item.IsRecurring ? 1 : 0);
            bool allDay = Item.AllDayEvent;
            if (Item.IsRecurring)
            {
                AppointmentItemWrapper910SP3 p = GetParent();
                try
                {
                    using (ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern> rp = new ComWrapper910SP3<Microsoft.Office.Interop.Outlook.RecurrencePattern>(p.Item.GetRecurrencePattern()))
                    {
                        // All-day is worked out from the pattern: 1440 minutes
                        // (TimeSpan.FromDays(1).TotalMinutes) starting at exactly 00:00:00. A
                        // pattern starting at 00:00 with Duration 1440 gives AllDay=1, and one
                        // starting at 09:00 gives 0.
                        allDay = (rp.Item.Duration == TimeSpan.FromDays(1).TotalMinutes &&
                            rp.Item.StartTime.Hour == 0 && rp.Item.StartTime.Minute == 0 &&
                            0 == rp.Item.StartTime.Second);

                        submitter.AddItem("RecurrenceType", (int)rp.Item.RecurrenceType);
                        submitter.AddItem("StartDate", TalviVoHelper910SP3.FormatSQLDate(rp.Item.PatternStartDate));
                        submitter.AddItem("StartTime", TalviVoHelper910SP3.FormatSQLTime(rp.Item.StartTime));
                        submitter.AddItem("EndDate", TalviVoHelper910SP3.FormatSQLDate(rp.Item.PatternEndDate));
                        submitter.AddItem("EndTime", TalviVoHelper910SP3.FormatSQLTime(rp.Item.EndTime));
                        submitter.AddItem("Occurences", rp.Item.Occurrences);
                        submitter.AddItem("Duration", rp.Item.Duration);
                        submitter.AddItem("NoEndDate", rp.Item.NoEndDate ? 1 : 0);
                        submitter.AddItem("Interval", rp.Item.Interval);
                        submitter.AddItem("DayOfWeekMask", (int)rp.Item.DayOfWeekMask);
                        submitter.AddItem("DayOfMonth", rp.Item.DayOfMonth);
                        submitter.AddItem("Instance", rp.Item.Instance);
                        submitter.AddItem("MonthOfYear", rp.Item.MonthOfYear);
                        submitter.AddItem("RecurrenceState", (int)Item.RecurrenceState);
                        using (ExceptionsWrapper910SP3 ex = new ExceptionsWrapper910SP3(rp.Item.Exceptions))
                        {
                            log.InfoFormat("FillRecurQuery(pattern)\t\tExceptionCount = {0}", ex.Count);
                            submitter.AddItem("ExceptionCount", ex.Count);

                            // The exceptions wrapper appends its own parameters and returns the
                            // submitter, which then replaces the local reference.
                            submitter = ex.GetQuery(submitter);
                        }
                    }
                }
                finally
                {
                    DisposeParentItem(ref p);
                }
            }

            submitter.AddItem("AllDay", allDay ? 1 : 0);
            log.Info("GetRecurQuery() exit");
            return submitter;
        }
        #endregion
    }
}
