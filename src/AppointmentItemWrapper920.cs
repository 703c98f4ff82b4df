/*
 * Wraps one Outlook appointment: it turns the appointment into parameter lists for
 * WebSubmitter920RU5 and keeps named user properties on the item. For an occurrence or exception
 * of a recurring series, most shared values are read from and written to the series master.
 * GetParent opens the master as a second wrapper, and DisposeParentItem releases it after each
 * use. Most property writes only set the dirty flags m_PropertiesChanged and
 * m_ParentPropertiesChanged. Save then commits the master first and this item second, so callers
 * set values first and call Save afterwards. GetQuery chains GetRecurQuery into GetDisplayQuery to
 * build the full query, and GetStamp and GetDateStamp build reduced variants of it.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;
using Tools = Microsoft.Office.Tools.Outlook;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using System.Web;
using System.Text;

namespace TalviVo
{
    /// <summary>
    /// Item, inherited from ComWrapper920, is the wrapped appointment. Wrappers that GetParent
    /// creates for a master carry m_ShouldBeDisposed, so they can be told apart from the wrapper
    /// the caller owns.
    /// </summary>
    internal class AppointmentItemWrapper920 : ComWrapper920<Microsoft.Office.Interop.Outlook.AppointmentItem>
    {
        /// <summary>
        /// Sent unchanged as FormVersion by GetDisplayQuery.
        /// </summary>
        private const string m_FormVersionRsCompat = "9.0";

        private static readonly ILog log = LogManager.GetLogger(typeof(AppointmentItemWrapper920));
        /// <summary>
        /// Prefix for named user properties: each key below is appended to it to form the DASL name
        /// passed to the PropertyAccessor.
        /// </summary>
        private const string USER_PROPERTY_SCHEMA = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
        /// <summary>
        /// Keys of the user properties this wrapper keeps. Values are stored as text and parsed
        /// back with TryParse, so unreadable values come back as 0 or false.
        /// </summary>
        private const string BRIRAVEX_ENTRY_ID = "RSOCEntryID";
        private const string RS_SCHED_ID = "RsSchedID";
        private const string RS_CHILD_SCHED_ID = "RsBuf";
        private const string LAST_SAVED_DATE_STAMP = "RsLastSavedDateInfo";
        private const string DISPLAYED_ALERTS = "RsDisplayedAlerts";
        private const string RS_SAVED_BEFORE = "RsSavedBefore";
        /// <summary>
        /// IsLiveMeeting only checks whether this key has any value at all.
        /// </summary>
        private const string LM_PROPERTY = "LMOLAddinSchema";

        /// <summary>
        /// Only set and read through IsNew; nothing else in this class acts on it.
        /// </summary>
        private bool m_IsNew = false;
        /// <summary>
        /// True only on wrappers made by GetParent, which marks them for release by
        /// DisposeParentItem.
        /// </summary>
        private bool m_ShouldBeDisposed = false;
        /// <summary>
        /// Cache for the entry id: the BriravexEntryID getter fills it and SetBriravexID writes it
        /// to the master.
        /// </summary>
        string m_OlId = null;
        /// <summary>
        /// Set when a write really changed a value on this item; Save calls Item.Save only while it
        /// is set.
        /// </summary>
        bool m_PropertiesChanged = false;
        /// <summary>
        /// Set when a write made through the parent changed the master; Save then saves the master
        /// before this item.
        /// </summary>
        bool m_ParentPropertiesChanged = false;

        internal AppointmentItemWrapper920(object item)
            : base(item)
        { }

        private bool ShouldBeDisposed
        {
            get
            {
                return m_ShouldBeDisposed;
            }
        }

        /// <summary>
        /// Returns a new wrapper around Item.Parent when this item is an occurrence or exception of
        /// a series, and otherwise returns this wrapper itself. Callers pass the result to
        /// DisposeParentItem, which releases only the new wrapper. If creating it throws, the error
        /// is shown and logged and the method falls back to this wrapper, so callers always get a
        /// usable object.
        /// </summary>
        private AppointmentItemWrapper920 GetParent()
        {
            log.Info("GetParent() enter");
            AppointmentItemWrapper920 parent = null;

            if (Item.IsRecurring && Item.RecurrenceState != Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptMaster)
            {
                log.InfoFormat("!Parent is ready to be created: Item.RecurrenceState = {0}", Item.RecurrenceState);
                try
                {
                    parent = new AppointmentItemWrapper920(Item.Parent as Microsoft.Office.Interop.Outlook.AppointmentItem);
                    parent.m_ShouldBeDisposed = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error instantiating parent: " + ex.Message);
                    log.Error("Parent Error instantiating parent", ex);
                }
            }
            log.Info("GetParent() exit");

            return (parent == null) ? this : parent;
        }

        /// <summary>
        /// Disposes p only when it was made by GetParent and this wrapper was not itself made that
        /// way, then clears the caller's reference. When GetParent returned this wrapper,
        /// p.ShouldBeDisposed is false, so the wrapper in use stays open.
        /// </summary>
        private void DisposeParentItem(ref AppointmentItemWrapper920 p)
        {
            log.InfoFormat("DisposeParentItem()");

            if (p != null && !ShouldBeDisposed && p.ShouldBeDisposed)
            {
                log.InfoFormat("!Parent is ready to be disposed.");
                p.Dispose();
            }

            p = null;
        }

        /// <summary>
        /// Reading MessageClass makes a real call on the COM object; if that call throws, the
        /// wrapper is reported as invalid instead of passing the error on.
        /// </summary>
        internal bool IsValid
        {
            get
            {
                bool ret = (Item != null);

                if (ret)
                {
                    try
                    {
                        string str = Item.MessageClass;
                    }
                    catch (Exception x)
                    {
                        ret = false;
                    }
                }

                return ret;
            }
        }

        internal bool IsNew
        {
            get
            {
                return m_IsNew;
            }
            set
            {
                m_IsNew = value;
            }
        }

        /// <summary>
        /// True only when the item is valid and its meeting status says it was received from an
        /// organizer, either as a normal invite or as a cancellation.
        /// </summary>
        internal bool OpenedByGuest
        {
            get
            {
                bool ret = IsValid;

                if (ret)
                {
                    ret &= Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingReceived
                            ||
                            Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingReceivedAndCanceled;
                    log.InfoFormat("OpenedByGuest: result: {0}, meetingStatus: {1}", ret, Item.MeetingStatus);
                }
                else
                {
                    log.Info("OpenedByGuest: Item is Invalid");
                }

                return ret;
            }
        }

        /// <summary>
        /// Read from and written to the master. Unlike the other setters, writing saves the master
        /// at once, but only when the stored text actually changed. Errors are logged and not
        /// thrown, and the parent is released in every case.
        /// </summary>
        internal bool SavedBefore
        {
            get
            {
                return GetParentBool(RS_SAVED_BEFORE);
            }
            set
            {
                AppointmentItemWrapper920 parent = GetParent();
                try
                {
                    if (parent.SetProperty(RS_SAVED_BEFORE, value))
                    {
                        parent.Item.Save();
                    }
                }
                catch (System.Exception ex)
                {
                    log.Error("SavedBefore could not be stored", ex);
                }
                DisposeParentItem(ref parent);
            }
        }

        /// <summary>
        /// For a single item, its own status decides. For a recurring item, the master's status
        /// decides, so a cancelled series makes each of its occurrences count as cancelled.
        /// </summary>
        internal bool IsCancelled
        {
            get
            {
                bool ret = false;
                AppointmentItemWrapper920 parent = GetParent();
                try
                {
                    ret = (!Item.IsRecurring && Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingCanceled) ||
                           (Item.IsRecurring && parent.Item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingCanceled);
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
                return ret;
            }
        }

        internal String Location
        {
            get
            {
                return Item.Location;
            }
            // Compares before assigning, so setting the same value does not mark the item as
            // changed.
            set
            {
                if (Location != value)
                {
                    Item.Location = value;
                    m_PropertiesChanged = true;
                }
            }
        }

        /// <summary>
        /// Reads a user property from the master, or from this item when it has no master, and
        /// releases the parent even if the read throws.
        /// </summary>
        private String GetParentString(string key)
        {
            string ret = null;
            AppointmentItemWrapper920 parent = GetParent();
            try
            {
                ret = parent.GetString(key);
            }
            finally
            {
                DisposeParentItem(ref parent);
            }

            return ret;
        }
        /// <summary>
        /// Writes the value on the master and copies the master's dirty flag into
        /// m_ParentPropertiesChanged. The copy is needed because the parent wrapper is disposed
        /// right after, and Save must still know to save the master.
        /// </summary>
        private string SetParentProperty(string key, object value)
        {
            string ret = null;
            AppointmentItemWrapper920 parent = GetParent();
            try
            {
                parent.SetProperty(key, value);
                m_ParentPropertiesChanged |= parent.m_PropertiesChanged;
            }
            finally
            {
                DisposeParentItem(ref parent);
            }

            return ret;
        }
        /// <summary>
        /// A missing or non-numeric value on the master yields 0.
        /// </summary>
        private int GetParentInt(string key)
        {
            return GetIntByVal(GetParentString(key));
        }

        /// <summary>
        /// Opens a PropertyAccessor for this one read and releases it afterwards.
        /// </summary>
        private T getByDASL<T>(string dasl)
        {
            using (ComWrapper920<Outlook.PropertyAccessor> pa = new ComWrapper920<Outlook.PropertyAccessor>(Item.PropertyAccessor))
            {
                return getByDASL<T>(dasl, pa);
            }
        }

        /// <summary>
        /// Any failure, whether the property is absent or its value cannot be cast to T, returns
        /// default(T): null for string, 0 for int, DateTime.MinValue for DateTime. Callers treat
        /// these defaults as not set.
        /// </summary>
        private T getByDASL<T>(string dasl, ComWrapper920<Outlook.PropertyAccessor> pa)
        {
            T ret = default(T);

            try
            {
                ret = (T)pa.Item.GetProperty(dasl);
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// Stores the value as its ToString text, and only when that text differs from what is
        /// stored now. It returns true only if a write happened: for example, writing the int 5
        /// where "5" is already stored writes nothing and returns false. Errors are logged and also
        /// give false.
        /// </summary>
        private bool setByDASL<T>(string dasl, T value)
        {
            bool ret = false;
            try
            {
                using (ComWrapper920<Outlook.PropertyAccessor> pa = new ComWrapper920<Outlook.PropertyAccessor>(Item.PropertyAccessor))
                {
                    string currValue = getByDASL<string>(dasl, pa);

                    string newValue = (value == null) ? null : value.ToString();

                    if (currValue != newValue)
                    {
                        pa.Item.SetProperty(dasl, newValue);
                        ret = true;
                    }
                }
            }
            catch (System.Exception x)
            {
                log.Error("Unexpected error while setting user property by DASL", x);
            }

            return ret;
        }

        /// <summary>
        /// Null when the property is absent or unreadable.
        /// </summary>
        private string GetString(string key)
        {
            return getByDASL<string>(USER_PROPERTY_SCHEMA + key);
        }
        /// <summary>
        /// 0 when the property is missing or not numeric.
        /// </summary>
        private int GetInt(string key)
        {
            int ret = 0;
            int.TryParse(GetString(key), out ret);

            return ret;
        }

        /// <summary>
        /// Same parsing as GetInt, for text already fetched, such as a value read from the master.
        /// </summary>
        private int GetIntByVal(string value)
        {
            int ret = 0;
            int.TryParse(value, out ret);

            return ret;
        }

        /// <summary>
        /// False unless the stored text parses as a bool, for example "True" or "false".
        /// </summary>
        private bool GetBool(string key)
        {
            bool ret = false;
            bool.TryParse(GetString(key), out ret);

            return ret;
        }
        private bool GetParentBool(string key)
        {
            bool ret = false;
            bool.TryParse(GetParentString(key), out ret);

            return ret;
        }

        /// <summary>
        /// Writes on this wrapper's own item and sets its dirty flag only on a real change. When it
        /// is called on a parent wrapper, the flag is set on that parent and not on the caller, so
        /// callers copy it across.
        /// </summary>
        private bool SetProperty(string key, object value)
        {
            bool ret = setByDASL(USER_PROPERTY_SCHEMA + key, value);

            m_PropertiesChanged |= ret;

            return ret;
        }
        #region Properties

        #region Internal
        /// <summary>
        /// Returns the id stored on the master, or a newly generated one when none is stored. The
        /// result is cached in m_OlId, so later reads do not touch Outlook and always return the
        /// same value.
        /// </summary>
        internal string BriravexEntryID
        {
            get
            {
                log.Info("BriravexEntryID get enter");
                if (m_OlId == null)
                {
                    log.Info("BriravexEntryID get - m_OlId was null, looking at parent...");
                    AppointmentItemWrapper920 parent = GetParent();
                    try
                    {
                        if (string.IsNullOrEmpty(m_OlId = parent.GetString(BRIRAVEX_ENTRY_ID)))
                        {
                            log.Info("BriravexEntryID get - m_OlId was null, generating new id...");
                            DateTime dtNow = DateTime.Now;
                            // A generated id has the form BRIRAVEX_ + yyyyMMddHHmmss + a three-digit
                            // number from 001 to 998, e.g. BRIRAVEX_20240105093007042. It lives only
                            // in memory until SetBriravexID stores it.
                            m_OlId = new StringBuilder("BRIRAVEX_")
                                .Append(dtNow.Year)
                                .Append(dtNow.Month.ToString("00")).Append(dtNow.Day.ToString("00"))
                                .Append(dtNow.Hour.ToString("00")).Append(dtNow.Minute.ToString("00")).Append(dtNow.Second.ToString("00"))
                                .Append((new Random().Next(998) + 1).ToString("000"))
                                .ToString();
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref parent);
                    }
                }

                log.InfoFormat("BriravexEntryID get exit - sOlID = {0}", m_OlId);
                return m_OlId;
            }

        }
        /// <summary>
        /// Writes the cached id to the master only when the master has none yet, so an id that is
        /// already stored is never overwritten. The change is kept in memory until the next Save.
        /// </summary>
        internal void SetBriravexID()
        {
            log.Info("SetBriravexID enter");
            // Nothing is written unless BriravexEntryID was read first, because m_OlId is only filled
            // by that getter.
            if (m_OlId != null)
            {
                log.Info("SetBriravexID - m_OlId not null, getting parent item...");
                AppointmentItemWrapper920 parent = GetParent();
                try
                {
                    if (string.IsNullOrEmpty(parent.GetString(BRIRAVEX_ENTRY_ID)))
                    {
                        log.Info("SetBriravexID - m_OlId not null, setting property...");

                        parent.SetProperty(BRIRAVEX_ENTRY_ID, m_OlId);
                        m_ParentPropertiesChanged |= parent.m_PropertiesChanged;
                    }
                    else
                    {
                        log.Info("SetBriravexID - BRIRAVEXEntryId already set on parent - skipping action...");
                    }
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }

            log.InfoFormat("SetBriravexID exit");
        }

        /// <summary>
        /// Stored on the master, so every occurrence of a series shares it. 0 means unset or not
        /// numeric, and GetStamp then adds New=true.
        /// </summary>
        internal int RsSchedId
        {
            get
            {
                return GetParentInt(RS_SCHED_ID);
            }
            set
            {
                SetParentProperty(RS_SCHED_ID, value);
            }
        }

        /// <summary>
        /// Unlike RsSchedId, this lives on the item itself, so an exception of a series can hold
        /// its own value. When it is nonzero, GetDisplayQuery sends it as OrigSched.
        /// </summary>
        internal int RsChildSchedId
        {
            get
            {
                return GetInt(RS_CHILD_SCHED_ID);
            }
            set
            {
                SetProperty(RS_CHILD_SCHED_ID, value);
            }
        }

        /// <summary>
        /// Builds a parameter string: the recurrence fields come from this item and the display
        /// fields from the master. OriginalDate, both schedule ids and both recurrence state fields
        /// are removed, so the result does not depend on them. When RsSchedId is 0, New=true is
        /// added.
        /// </summary>
        internal string GetStamp()
        {
            WebSubmitter920RU5 ret = GetRecurQuery(new WebSubmitter920RU5());
            ret.RemoveItem("OriginalDate");

            log.Info("Stamp: enter");

            AppointmentItemWrapper920 parent = GetParent();
            try
            {
                ret = parent.GetDisplayQuery(ret);
                if (RsSchedId == 0)
                {
                    ret.AddItem("New", true);
                }
                ret.RemoveItem(RS_SCHED_ID);
                ret.RemoveItem("OrigSched");
                ret.RemoveItem("RecurState");
                ret.RemoveItem("RecurrenceState");
            }
            finally
            {
                this.DisposeParentItem(ref parent);
            }
            log.Info("Stamp: exit");

            return ret.GetParamData();
        }

        /// <summary>
        /// Stored on the master as plain text, so it is shared by all occurrences.
        /// </summary>
        internal string DateStamp
        {
            get
            {
                return GetParentString(LAST_SAVED_DATE_STAMP);
            }
            set
            {
                SetParentProperty(LAST_SAVED_DATE_STAMP, value);
            }
        }

        /// <summary>
        /// Adds the master's recurring flag, start, end and all-day flag after the recurrence
        /// fields, and drops RecurrenceState, so these values describe the master rather than this
        /// occurrence.
        /// </summary>
        internal string GetDateStamp()
        {
            WebSubmitter920RU5 ret = new WebSubmitter920RU5();
            ret = GetRecurQuery(ret);
            ret.RemoveItem("RecurrenceState");

            AppointmentItemWrapper920 parent = GetParent();
            try
            {
                ret.AddItem("Recur", (parent.Item.IsRecurring) ? 1 : 0);
                ret.AddItem("Start", TalviVoHelper920RU5.FormatSQLDateTime(parent.Item.Start));
                ret.AddItem("End", TalviVoHelper920RU5.FormatSQLDateTime(parent.Item.End));
                ret.AddItem("AllDay", (parent.Item.AllDayEvent) ? 1 : 0);
            }
            finally
            {
                this.DisposeParentItem(ref parent);
            }

            return ret.GetParamData();
        }

        /// <summary>
        /// Stored on the master and read back as an int, so unset gives 0.
        /// </summary>
        internal int DisplayedAlerts
        {
            get
            {
                return GetParentInt(DISPLAYED_ALERTS);
            }
            set
            {
                SetParentProperty(DISPLAYED_ALERTS, value);
            }
        }

        /// <summary>
        /// Checks only this item, not the master.
        /// </summary>
        internal bool IsLiveMeeting
        {
            get
            {
                return GetString(LM_PROPERTY) != null;
            }

        }

        /// <summary>
        /// 0 for a non-recurring item. Otherwise the exceptions are counted on the master's
        /// recurrence pattern, and the pattern and the exceptions wrapper are both released before
        /// returning.
        /// </summary>
        internal int ExceptionCount
        {
            get
            {
                int ret = 0;
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper920 parent = GetParent();
                    try
                    {
                        using (ComWrapper920<Outlook.RecurrencePattern> pattern = new ComWrapper920<Outlook.RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                        using (ExceptionsWrapper920 excepts = new ExceptionsWrapper920(pattern.Item.Exceptions))
                        {
                            ret = excepts.Count;
                        }
                    }
                    finally
                    {
                        this.DisposeParentItem(ref parent);
                    }

                }
                return ret;
            }
        }

        /// <summary>
        /// Same path as ExceptionCount, but it returns DeletedCount from the exceptions wrapper.
        /// </summary>
        internal int DeletedExcCount
        {
            get
            {
                int ret = 0;
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper920 parent = GetParent();
                    try
                    {
                        using (ComWrapper920<Outlook.RecurrencePattern> pattern = new ComWrapper920<Outlook.RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                        using (ExceptionsWrapper920 excepts = new ExceptionsWrapper920(pattern.Item.Exceptions))
                        {
                            ret = excepts.DeletedCount;
                        }
                    }
                    finally
                    {
                        this.DisposeParentItem(ref parent);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Built by RecipientsWrapper920, which is released before the text is returned.
        /// </summary>
        internal string AttendeeList
        {
            get
            {
                string ret = string.Empty;

                using (RecipientsWrapper920 recipients = new RecipientsWrapper920(Item.Recipients))
                {
                    ret = recipients.AttendeeList;
                }

                return ret;
            }
        }

        internal bool Saved
        {
            get
            {
                // Either this item or its master being unsaved leaves the whole booking unsaved.
                AppointmentItemWrapper920 parent = GetParent();
                try
                {
                    return Item.Saved && parent.Item.Saved;
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }
        }
        #endregion
        #endregion

        #region Methods

        #region Internal
        /// <summary>
        /// Saves the master before this item, and skips each save whose flag shows no change. The
        /// flags are not cleared here, so a second call saves again.
        /// </summary>
        internal void Save()
        {
            log.Info("Save() enter");
            if (m_ParentPropertiesChanged)
            {
                log.Info("m_ParentPropertiesChanged");
                AppointmentItemWrapper920 parent = this.GetParent();
                try
                {
                    parent.Item.Save();
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }
            if (m_PropertiesChanged)
            {
                log.Info("m_PropertiesChanged");
                Item.Save();
            }
            log.Info("Save() exit");
        }
        /// <summary>
        /// A null submitter is replaced with a new one. Recurrence fields are added first, then
        /// display fields, all into the same submitter.
        /// </summary>
        internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetQuery() enter");
            if (submitter == null) { submitter = new WebSubmitter920RU5(); }

            submitter =
            GetDisplayQuery(
                GetRecurQuery(submitter)
            );

            log.Info("GetQuery() exit");

            return submitter;
        }

        /// <summary>
        /// Reading BriravexEntryID here can generate an id that stays only in memory until
        /// SetBriravexID. GetStamp calls this on the master, so Item is the master in that case.
        /// </summary>
        private WebSubmitter920RU5 GetDisplayQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetDisplayQuery() enter");

            submitter.AddItem("OlID", BriravexEntryID);
            submitter.AddItem(RS_SCHED_ID, RsSchedId);
            submitter.AddItem("RecurState", (int)Item.RecurrenceState);
            submitter.AddItem("Recur", (Item.IsRecurring) ? 1 : 0);

            submitter.AddItem("Desc", Item.Subject);
            submitter.AddItem("Start", TalviVoHelper920RU5.FormatSQLDateTime(Item.Start));
            submitter.AddItem("End", TalviVoHelper920RU5.FormatSQLDateTime(Item.End));
            submitter.AddItem("Sensitivity", (int)Item.Sensitivity);
            submitter.AddItem("FormVersion", m_FormVersionRsCompat);
            submitter.AddItem("Location", Item.Location);

            // A stored child id takes priority. Otherwise an occurrence or exception of a series
            // sends the master's schedule id, and a master or single item sends no OrigSched.
            if (RsChildSchedId != 0)
            {
                submitter.AddItem("OrigSched", RsChildSchedId);
            }
            else if (Item.IsRecurring && Item.RecurrenceState != Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptMaster)
            {
                submitter.AddItem("OrigSched", RsSchedId);
            }

            string attl = AttendeeList;
            // An empty attendee list is sent as ~ rather than as an empty value.
            submitter.AddItem("AttendeeList", (attl.Length == 0) ? "~" : attl);
            log.InfoFormat("GetDisplayQuery() exit - return value = {0}", submitter.GetParamData());

            return submitter;
        }

        /// <summary>
        /// A recurring item reads the pattern from its master, while a single item adds only
        /// OriginalDate. IsRecurring and AllDay are added in both cases.
        /// </summary>
        private WebSubmitter920RU5 GetRecurQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetRecurQuery() enter");


            submitter.AddItem("IsRecurring", (Item.IsRecurring) ? 1 : 0);

            // A single item uses its own all-day flag; for a series it is replaced by the test on
            // the pattern below.
            bool allDay = Item.AllDayEvent;

            if (Item.IsRecurring)
            {
                AppointmentItemWrapper920 parent = GetParent();
                try
                {
                    using (ComWrapper920<Outlook.RecurrencePattern> pattern = new ComWrapper920<Outlook.RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                    {
                        // A series counts as all-day when each occurrence lasts 1440 minutes and
                        // starts exactly at midnight. For example, Duration 1440 with StartTime
                        // 00:00:00 gives true, while Duration 1440 starting at 08:00 gives false.
                        allDay = (pattern.Item.Duration == TimeSpan.FromDays(1).TotalMinutes && pattern.Item.StartTime.Hour == 0 && pattern.Item.StartTime.Minute == 0 && 0 == pattern.Item.StartTime.Second);
                        submitter.AddItem("RecurrenceType", (int?)pattern.Item.RecurrenceType);
                        submitter.AddItem("StartDate", TalviVoHelper920RU5.FormatSQLDate(pattern.Item.PatternStartDate));
                        submitter.AddItem("StartTime", TalviVoHelper920RU5.FormatSQLTime(pattern.Item.StartTime));
                        submitter.AddItem("EndDate", TalviVoHelper920RU5.FormatSQLDate(pattern.Item.PatternEndDate));
                        submitter.AddItem("EndTime", TalviVoHelper920RU5.FormatSQLTime(pattern.Item.EndTime));

                        submitter.AddItem("Occurences", pattern.Item.Occurrences);
                        submitter.AddItem("Duration", pattern.Item.Duration);
                        submitter.AddItem("NoEndDate", (pattern.Item.NoEndDate) ? 1 : 0);
                        submitter.AddItem("Interval", pattern.Item.Interval);
                        submitter.AddItem("DayOfWeekMask", (int?)pattern.Item.DayOfWeekMask);
                        submitter.AddItem("DayOfMonth", pattern.Item.DayOfMonth);
                        submitter.AddItem("Instance", pattern.Item.Instance);
                        submitter.AddItem("MonthOfYear", pattern.Item.MonthOfYear);
                        submitter.AddItem("RecurrenceState", (int?)Item.RecurrenceState);

                        // Start of this item, passed to the exceptions wrapper as its reference
                        // date; for an occurrence it may be replaced below.
                        DateTime parentStart = Item.Start;

                        // HACK: This happens when the calendar item is a meeting created by someone else at 12:00 AM, in a different time zone
                        // see http://msdn.microsoft.com/en-us/library/cc842013.aspx : IncomingStartWhole
                        if (Item.RecurrenceState == Outlook.OlRecurrenceState.olApptOccurrence)
                        {
                            // If the property is missing, getByDASL yields DateTime.MinValue, and
                            // the item's own start is kept.
                            DateTime incomingStartWhole = getByDASL<DateTime>("http://schemas.microsoft.com/mapi/proptag/0x00600040");

                            if (incomingStartWhole != DateTime.MinValue)
                            {
                                // The stored value is treated as UTC, converted into the item's
                                // start time zone, and cut to its date, which drops the time of
                                // day.
                                parentStart = TimeZoneInfo.ConvertTime(incomingStartWhole, TimeZoneInfo.FindSystemTimeZoneById("UTC"), TimeZoneInfo.FindSystemTimeZoneById(Item.StartTimeZone.ID)).Date;
                            }
                        }


                        // The exceptions wrapper adds its own fields and returns a submitter,
                        // which is reassigned here so its result carries on through the chain.
                        using (ExceptionsWrapper920 excepts = new ExceptionsWrapper920(pattern.Item.Exceptions))
                        {
                            log.InfoFormat("FillRecurQuery(pattern)\t\tExceptionCount = {0}", excepts.Count);
                            submitter.AddItem("ExceptionCount", excepts.Count);
                            submitter = excepts.GetQuery(submitter, Item.RecurrenceState, parentStart);
                        }
                    }
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }
            else
            {
                // Single items send their start as OriginalDate; GetStamp removes it again.
                submitter.AddItem("OriginalDate", TalviVoHelper920RU5.FormatSQLDateTime(Item.Start));
            }
            // Added after both branches, so every query carries AllDay.
            submitter.AddItem("AllDay", (allDay) ? 1 : 0);

            log.Info("GetRecurQuery() exit");

            return submitter;
        }
        #endregion
        #endregion
    }
}
