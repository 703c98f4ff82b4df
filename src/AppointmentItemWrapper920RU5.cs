/*
 * Wraps an Outlook appointment and keeps the add-in's booking data on it as named string
 * properties, redirecting most reads and writes from an occurrence or exception to its series
 * master. GetParent returns a temporary wrapper for the master, or the wrapper itself for
 * non-recurring items and masters, and each caller hands it back to DisposeParentItem in a finally
 * block. SetProperty marks m_PropertiesChanged only when a stored value really changes, and writes
 * made through the master feed m_ParentPropertiesChanged. Save later persists whichever items
 * those flags mark, while SavedBefore saves the master at once. GetQuery, GetStamp and
 * GetDateStamp fill a WebSubmitter920RU5 with recurrence and display fields and return it or its
 * parameter data.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using log4net;
using System.Web;
namespace TalviVo
{
    // COMWrapper around an AppointmentItem
    class AppointmentItemWrapper920RU5 : ComWrapper920RU5<AppointmentItem>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AppointmentItemWrapper920RU5));
        /// <summary>
        /// Sent as the FormVersion field by GetDisplayQuery.
        /// </summary>
        private const string m_FormVersionRsCompat = "9.0";

        #region Prop Schemas
        /// <summary>
        /// Joined to each key by GetString and SetProperty to form the DASL name of a named
        /// property, so RsSchedID is read at this prefix followed by RsSchedID.
        /// </summary>
        private const string USER_PROPERTY_SCHEMA = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
        /// <summary>
        /// All keys are stored as strings. RsSchedID, RSOCEntryID, RsLastSavedDateInfo,
        /// RsDisplayedAlerts and RsSavedBefore live on the series master, RsBuf lives on the item
        /// itself, and LMOLAddinSchema is only tested for presence on the item itself.
        /// </summary>
        const string BRIRAVEX_ENTRY_ID = "RSOCEntryID";
        const string RS_SCHED_ID = "RsSchedID";
        const string RS_CHILD_SCHED_ID = "RsBuf";
        const string LAST_SAVED_DATE_STAMP = "RsLastSavedDateInfo";
        const string DISPLAYED_ALERTS = "RsDisplayedAlerts";
        const string RS_SAVED_BEFORE = "RsSavedBefore";
        const string LM_PROPERTY = "LMOLAddinSchema";
        #endregion

        #region Private Member Vars
        bool m_IsNew = false;
        /// <summary>
        /// True only on wrappers that GetParent creates for a series master; DisposeParentItem uses
        /// it to tell a temporary parent from the wrapper the caller owns.
        /// </summary>
        bool m_ShouldBeDisposed = false;
        /// <summary>
        /// Caches the ID once BriravexEntryID has read or generated it; SetBriravexID writes only
        /// this cached value.
        /// </summary>
        private string m_OlId = null;
        /// <summary>
        /// Set when a value on this item changes; Save then calls Item.Save.
        /// </summary>
        bool m_PropertiesChanged;
        /// <summary>
        /// Set when a write to the series master changed a value; Save then saves the master.
        /// </summary>
        bool m_ParentPropertiesChanged;
        #endregion

        internal AppointmentItemWrapper920RU5(object item)
            : base(item)
        {
        }

        private bool ShouldBeDisposed
        {
            get { return m_ShouldBeDisposed; }
        }
        // Creates an instance of the AppointmentItem's parent AppointmentItem
        private AppointmentItemWrapper920RU5 GetParent()
        {
            log.Info("GetParent() enter");

            AppointmentItemWrapper920RU5 ret = null;
            // Occurrences and exceptions reach the series master through Item.Parent;
            // non-recurring items and masters are their own parent, so the wrapper itself is
            // returned.
            bool recurring = Item.IsRecurring;

            if (recurring && Item.RecurrenceState != OlRecurrenceState.olApptMaster)
            {
                log.InfoFormat("!Parent is ready to be created: Item.RecurrenceState = {0}", Item.RecurrenceState);
                try
                {
                    // The flag lets DisposeParentItem release this temporary wrapper. If creation
                    // throws, the error is shown and logged, and the method falls back to
                    // returning this.
                    ret = new AppointmentItemWrapper920RU5(Item.Parent as AppointmentItem);
                    ret.m_ShouldBeDisposed = true;
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Error instantiating parent: " + ex.Message);
                    log.Error("Parent Error instantiating parent", ex);
                }
            }
            log.Info("GetParent() exit");
            return (ret == null) ? this : ret;
        }

        /// <summary>
        /// Releases p only when p was made by GetParent and this wrapper is not itself such a
        /// temporary parent. When GetParent returned this, p.ShouldBeDisposed is false, so the
        /// caller's own wrapper stays alive; p is cleared in every case.
        /// </summary>
        private void DisposeParentItem(ref AppointmentItemWrapper920RU5 p)
        {
            log.InfoFormat("DisposeParentItem()");
            // Only dispose if p is a child instance
            if (p != null && !ShouldBeDisposed && p.ShouldBeDisposed)
            {
                log.InfoFormat("!Parent is ready to be disposed.");
                p.Dispose();
            }
            p = null;
        }

        internal bool IsValid
        {
            get
            {
                bool ret = Item != null;
                if (ret)
                {
                    try
                    {
                        // Reading MessageClass forces a call into the COM item. Any exception
                        // there, or a null Item, makes the item count as invalid.
                        string tstMessageClass = Item.MessageClass;
                    }
                    catch (System.Exception)
                    {
                        ret = false;
                    }
                }
                return ret;
            }
        }

        internal bool IsNew
        {
            get { return m_IsNew; }
            set { m_IsNew = value; }
        }

        internal bool OpenedByGuest
        {
            get
            {
                bool ret = IsValid;

                if (ret)
                {
                    // Only the two received statuses count; any other meeting status, or an
                    // invalid item, yields false.
                    ret &= Item.MeetingStatus == OlMeetingStatus.olMeetingReceived
                        || Item.MeetingStatus == OlMeetingStatus.olMeetingReceivedAndCanceled;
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
        /// (RsSavedBefore) Whether this invitation was saved before
        /// </summary>
        internal bool SavedBefore
        {
            // Reads the master's value; a missing or unparsable value reads as false.
            get { return GetParentBool(RS_SAVED_BEFORE); }
            set
            {
                AppointmentItemWrapper920RU5 parent = GetParent();
                try
                {
                    try
                    {
                        // Stored as the text of bool.ToString, which GetParentBool parses back.
                        // The master is saved here at once, but only when the text changed, and
                        // any failure is logged and swallowed.
                        bool changed = parent.SetProperty(RS_SAVED_BEFORE, value);
                        if (changed)
                        {
                            parent.Item.Save();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        log.Error("SavedBefore could not be stored", ex);
                    }
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }
        }

        internal bool IsCancelled
        {
            get
            {
                bool ret = false;
                AppointmentItemWrapper920RU5 parent = GetParent();
                try
                {
                    // A non-recurring item uses its own status. Any recurring item, occurrence or
                    // master, uses the status of the master that GetParent returned.
                    ret = (!Item.IsRecurring && Item.MeetingStatus == OlMeetingStatus.olMeetingCanceled)
                                || (Item.IsRecurring && parent.Item.MeetingStatus == OlMeetingStatus.olMeetingCanceled);
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
                return ret;
            }
        }

        internal string Location
        {
            get { return Item.Location; }
            set
            {
                // Skipping an equal value keeps m_PropertiesChanged false, so Save does not
                // rewrite an unchanged item.
                if (Location != value)
                {
                    Item.Location = value;
                    m_PropertiesChanged = true;
                }
            }
        }

        /// <summary>
        /// Get a string property from the parent AppointmentItem
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetParentString(string key)
        {
            string ret = null;
            AppointmentItemWrapper920RU5 parent = GetParent();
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
        /// Set a string property on the parent AppointmentItem
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private string SetParentProperty(string key, object value)
        {
            string ret = null;
            AppointmentItemWrapper920RU5 parent = GetParent();
            try
            {
                parent.SetProperty(key, value);
                // For an occurrence the parent wrapper is new on each call, so its flag reflects
                // just this write. Copying it lets a later Save persist the master; for a
                // non-recurring item parent is this, so both flags are set.
                this.m_ParentPropertiesChanged |= parent.m_PropertiesChanged;
            }
            finally
            {
                DisposeParentItem(ref parent);
            }
            return ret;
        }

        /// <summary>
        /// Get an int property from the parent AppointmentItem
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private int GetParentInt(string key)
        {
            // Missing or non-numeric text gives 0.
            return GetIntByVal(GetParentString(key));
        }

        /// <summary>
        /// Get a property from the item based on the specified DASL URI
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dasl"></param>
        /// <returns></returns>
        private T getByDASL<T>(string dasl)
        {
            // The accessor wrapper is disposed as soon as the single read completes.
            using (ComWrapper920RU5<PropertyAccessor> pa = new ComWrapper920RU5<PropertyAccessor>(Item.PropertyAccessor))
            {
                return getByDASL<T>(dasl, pa);
            }
        }

        private T getByDASL<T>(string dasl, ComWrapper920RU5<PropertyAccessor> pa)
        {
            T ret = default(T);

            try
            {
                // Any failure, such as an absent property or a value that does not cast to T, is
                // swallowed and default(T) returned: null for strings, DateTime.MinValue for
                // DateTime, 0 for numbers.
                ret = (T)pa.Item.GetProperty(dasl);
            }
            catch { }
            return ret;
        }

        private bool setByDASL<T>(string dasl, T value)
        {
            bool ret = false;

            try
            {
                using (ComWrapper920RU5<PropertyAccessor> pa = new ComWrapper920RU5<PropertyAccessor>(Item.PropertyAccessor))
                {
                    // Values are compared and stored as text. For example, int 42 is written as
                    // "42"; if "42" is already stored, nothing is written and false is returned.
                    string prevVal = getByDASL<string>(dasl, pa);
                    string sValue = value == null ? null : value.ToString();
                    if (prevVal != sValue)
                    {
                        pa.Item.SetProperty(dasl, sValue);
                        ret = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On failure false is returned, so callers leave their change flags untouched.
                log.Error("Unexpected error while setting user property by DASL", ex);
            }

            return ret;
        }

        private string GetString(string key)
        {
            return getByDASL<string>(USER_PROPERTY_SCHEMA + key);
        }
        private int GetInt(string key)
        {
            int ret = 0;
            // TryParse leaves 0 on failure, so an absent property reads as 0.
            int.TryParse(GetString(key), out ret);
            return ret;
        }
        private int GetIntByVal(string value)
        {
            int ret = 0;
            int.TryParse(value, out ret);
            return ret;
        }
        private bool GetBool(string key)
        {
            bool ret = false;
            // Only text that bool.TryParse accepts, such as True or False, reads as true or false;
            // anything else gives false.
            bool.TryParse(GetString(key), out ret);
            return ret;
        }

        private bool GetParentBool(string key)
        {
            bool ret = false;
            bool.TryParse(GetParentString(key), out ret);
            return ret;
        }
        private bool SetProperty(string key, object value)
        {
            bool ret = setByDASL(USER_PROPERTY_SCHEMA + key, value);
            // The OR keeps the flag true once any write has changed a value.
            m_PropertiesChanged |= ret;
            return ret;
        }
        /// <summary>
        /// GETTER: If the BRIRAVEX ID is not known, get it from the parent (or generate it and set it there)
        /// </summary>
        internal string BriravexEntryID
        {
            get
            {
                log.Info("BriravexEntryID get enter");
                // After the first call the cached value is returned without touching the master
                // again.
                if (m_OlId == null)
                {
                    log.Info("BriravexEntryID get - m_OlId was null, looking at parent...");
                    AppointmentItemWrapper920RU5 parent = GetParent();
                    try
                    {
                        // The ID is read from the series master so that every occurrence shares
                        // one ID; if none is stored yet, a new one is generated here but only
                        // persisted by SetBriravexID.
                        if (String.IsNullOrEmpty(m_OlId = parent.GetString(BRIRAVEX_ENTRY_ID)))
                        {
                            log.Info("BriravexEntryID get - m_OlId was null, generating new id...");
                            DateTime dtNow = DateTime.Now;
                            // Format is BRIRAVEX_ plus yyyyMMddHHmmss local time plus three random
                            // digits 001 to 998, for example BRIRAVEX_20240105093007042.
                            m_OlId = new StringBuilder("BRIRAVEX_")
                            .Append(dtNow.Year)
                            .Append(dtNow.Month.ToString("00"))
                            .Append(dtNow.Day.ToString("00"))
                            .Append(dtNow.Hour.ToString("00"))
                            .Append(dtNow.Minute.ToString("00"))
                            .Append(dtNow.Second.ToString("00"))
                            .Append((new Random().Next(998) + 1).ToString("000")).ToString();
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
        /// SETTER: For all new items, set the property on the AppointmentItem when a save is issued from the iframe
        /// </summary>
        internal void SetBriravexID()
        {
            log.Info("SetBriravexID enter");
            // Does nothing unless the BriravexEntryID getter ran first, since only that getter
            // fills m_OlId. An ID already on the master is left as it is, and the new value
            // reaches storage only on a later Save.
            if (m_OlId != null)
            {
                log.Info("SetBriravexID - m_OlId not null, getting parent item...");
                AppointmentItemWrapper920RU5 parent = GetParent();
                try
                {
                    if (String.IsNullOrEmpty(parent.GetString(BRIRAVEX_ENTRY_ID)))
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
        /// (RsSchedID) GETTER/SETTER
        /// </summary>
        internal int RsSchedId
        {
            // Stored on the series master, so every occurrence reads the same value; writes are
            // persisted by Save.
            get { return GetParentInt(RS_SCHED_ID); }
            set { SetParentProperty(RS_SCHED_ID, value); }
        }

        /// <summary>
        /// (RsBuf) GETTER/SETTER
        /// </summary>
        internal int RsChildSchedId
        {
            // Stored on this item rather than the master, so each occurrence or exception keeps
            // its own value; reads as 0 when absent.
            get { return GetInt(RS_CHILD_SCHED_ID); }
            set { SetProperty(RS_CHILD_SCHED_ID, value); }
        }

        /// <summary>
        /// Generates a stamp to be set when the AppointmentItem is sent, for comparisons when the end user attempts to send an update.
        /// This method focuses on the UDF data displayed on the iframe.
        /// </summary>
        /// <returns></returns>
        internal string GetStamp()
        {
            // Recurrence fields come from this item. OriginalDate is dropped because GetRecurQuery
            // adds it from this item's start, and only for non-recurring items.
            WebSubmitter920RU5 submitter = GetRecurQuery(new WebSubmitter920RU5()); 
            submitter.RemoveItem("OriginalDate");
            log.Info("Stamp: enter");

            // Build this stamp against the parent item since UNIDs must be applied identically to both the parent and the child schedule, and
            // the UDFs will be displayed identically across all of them.
            AppointmentItemWrapper920RU5 parent = GetParent();
            try
            {

                // Display fields are taken from the master wrapper, so Desc, Start, End and
                // Location describe the series rather than this occurrence.
                submitter = parent.GetDisplayQuery(submitter);

                // Remove known changeable fields from the stamp
                if (RsSchedId == 0)
                {
                    // Send a new tag along
                    submitter.AddItem("New", true);
                }
                // New is added before these removals and is not removed, so a stamp taken while
                // RsSchedId is 0 differs from one taken later. A difference only in the removed
                // fields never makes two stamps differ.
                submitter.RemoveItem(RS_SCHED_ID);
                submitter.RemoveItem("OrigSched");
                submitter.RemoveItem("RecurState");
                submitter.RemoveItem("RecurrenceState");
            }
            finally 
            {
                DisposeParentItem(ref parent);
            }
            log.Info("Stamp: exit");
            return submitter.GetParamData(); 
        }

        /// <summary>
        /// Gets/Sets the date stamp when needed.
        /// </summary>
        internal string DateStamp
        {
            // Read from and written to the master; writes are persisted only by Save.
            get { return GetParentString(LAST_SAVED_DATE_STAMP); }
            set { SetParentProperty(LAST_SAVED_DATE_STAMP, value); }
        }

        /// <summary>
        /// (LastSavedUDF) Get stamp for storing the last-saved value for the subject or adjusted dates, will prevent multiple alerts
        /// </summary>
        internal string GetDateStamp()
        {
            WebSubmitter920RU5 submitter = new WebSubmitter920RU5();

            submitter = GetRecurQuery(submitter);

            // RecurrenceState is excluded, and Recur, Start, End and AllDay are taken from the
            // master, which for a non-recurring item is the item itself.
            submitter.RemoveItem("RecurrenceState");
            AppointmentItemWrapper920RU5 parent = GetParent();
            try
            {
                submitter.AddItem("Recur", parent.Item.IsRecurring ? 1 : 0);
                submitter.AddItem("Start", TalviVoHelper920RU5.FormatSQLDateTime(parent.Item.Start));
                submitter.AddItem("End", TalviVoHelper920RU5.FormatSQLDateTime(parent.Item.End));
                submitter.AddItem("AllDay", parent.Item.AllDayEvent ? 1 : 0);
            }
            finally 
            {
                DisposeParentItem(ref parent);
            }
            return submitter.GetParamData();
        }

        /// <summary>
        /// Integer value representing how many alerts have been displayed (so that duplicate alerts do not occur)
        /// </summary>
        internal int DisplayedAlerts
        {
            // Kept on the master so every occurrence shares one count; missing text reads as 0.
            get { return GetParentInt(DISPLAYED_ALERTS); }
            set { SetParentProperty(DISPLAYED_ALERTS, value); }
        }

        /// <summary>
        /// Used in LiveMeeting integration
        /// </summary>
        internal bool IsLiveMeeting
        {
            // Any stored string, even an empty one, counts. An absent property or a non-string
            // value reads as null and gives false.
            get { return GetString(LM_PROPERTY) != null; }
        }

        /// <summary>
        /// Return the number of pattern exceptions on the calendar item
        /// </summary>
        internal int ExceptionCount
        {
            get
            {
                int ret = 0;
                // Non-recurring items report 0 without opening a pattern. Recurring ones count
                // exceptions on the master's pattern, and the exceptions and pattern wrappers are
                // released in reverse order.
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper920RU5 parent = GetParent();
                    try
                    {
                        using (ComWrapper920RU5<RecurrencePattern> pattern = new ComWrapper920RU5<RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                        {
                            using (ExceptionsWrapper915SP1 lstExceptions = new ExceptionsWrapper915SP1(pattern.Item.Exceptions))
                            {
                                ret = lstExceptions.Count;
                            }
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref parent);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Return the number of pattern exceptions that are deleted on the calendar item
        /// </summary>
        internal int DeletedExcCount
        {
            get
            {
                int ret = 0;
                // Follows the same path as ExceptionCount but takes DeletedCount from the
                // exceptions wrapper.
                if (Item.IsRecurring)
                {
                    AppointmentItemWrapper920RU5 parent = GetParent();
                    try
                    {
                        using (ComWrapper920RU5<RecurrencePattern> pattern = new ComWrapper920RU5<RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                        {
                            using (ExceptionsWrapper915SP1 lstExceptions = new ExceptionsWrapper915SP1(pattern.Item.Exceptions))
                            {
                                ret = lstExceptions.DeletedCount;
                            }
                        }
                    }
                    finally
                    {
                        DisposeParentItem(ref parent);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the list of AttendeesEmail Addresses.  Note that this INCLUDES ALL ATTENDEES, including the organizer.
        /// </summary>
        internal string AttendeeList
        {
            get
            {
                string strEmails = string.Empty;
                // The recipients wrapper is disposed once the list string is taken;
                // RecipientsWrapper920 builds the list itself.
                using (RecipientsWrapper920 rc = new RecipientsWrapper920(Item.Recipients))
                {
                    strEmails = rc.AttendeeList;
                }
                return strEmails;
            }
        }

        internal bool Saved
        {
            // Either this item or its series master being unsaved leaves the booking unsaved.
            get
            {
                AppointmentItemWrapper920RU5 parent = GetParent();
                try
                {
                    // For a non-recurring item parent is this, so Item.Saved alone decides.
                    return Item.Saved && parent.Item.Saved;
                }
                finally
                {
                    DisposeParentItem(ref parent);
                }
            }
        }

        internal void Save()
        {
            log.Info("Save() enter");
            // The master is saved first if a write through it changed a value, then this item if
            // its own values changed. With neither flag set nothing is written, and neither flag
            // is cleared here.
            if (m_ParentPropertiesChanged)
            {
                log.Info("m_ParentPropertiesChanged");
                AppointmentItemWrapper920RU5 parent = GetParent();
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
        /// Construct a webSubmitter for me
        /// </summary>
        /// <param name="submitter"></param>
        /// <returns></returns>
        internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetQuery() enter");
            // A null submitter is replaced, so callers may pass null. Recurrence fields are added
            // before display fields on the same submitter.
            if (submitter == null) submitter = new WebSubmitter920RU5();

            submitter = GetDisplayQuery(GetRecurQuery(submitter)); 

            log.Info("GetQuery() exit");
            return submitter;
        }

        /// <summary>
        /// Fill in all properties on the WebSubmitter that need to be displayed
        /// </summary>
        /// <param name="submitter"></param>
        /// <returns></returns>
        private WebSubmitter920RU5 GetDisplayQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetDisplayQuery() enter");

            // Reading BriravexEntryID caches an ID in m_OlId, generating one if the master has
            // none. That cached ID is what later allows SetBriravexID to store it.
            submitter.AddItem("OlID", BriravexEntryID);
            submitter.AddItem(RS_SCHED_ID, RsSchedId);
            submitter.AddItem("RecurState", (int)Item.RecurrenceState);
            submitter.AddItem("Recur", Item.IsRecurring ? 1 : 0);
            submitter.AddItem("Desc", Item.Subject);
            submitter.AddItem("Start", TalviVoHelper920RU5.FormatSQLDateTime(Item.Start));
            submitter.AddItem("End", TalviVoHelper920RU5.FormatSQLDateTime(Item.End));
            submitter.AddItem("Sensitivity", (int)Item.Sensitivity);
            submitter.AddItem("FormVersion", m_FormVersionRsCompat);
            submitter.AddItem("Location", Item.Location);

            if (RsChildSchedId != 0)
            {
                // This point determines the start date in the TalviVo call for VerifyChanges - if this child does not 
                // have a superscheduleId affiliated with it, Exchange must desktop-edit it, and we don't know the parent
                // superschedule id yet, and will never know.  In this case, we tell TalviVo to ignore the superschedule
                // as part of the VerifyChanges call, and instead determine a start date based on the information in RsBuf.
                submitter.AddItem("OrigSched", RsChildSchedId);
            }
            else if (Item.IsRecurring && Item.RecurrenceState != OlRecurrenceState.olApptMaster)
            {
                // An occurrence or exception without its own RsBuf value falls back to the series
                // RsSchedID. Masters and non-recurring items without RsBuf send no OrigSched.
                submitter.AddItem("OrigSched", RsSchedId);
            }

            string sAttendees = AttendeeList;
            // An empty list is sent as ~, so the field always carries a value.
            submitter.AddItem("AttendeeList", sAttendees.Length == 0 ? "~" : sAttendees);
            log.InfoFormat("GetDisplayQuery() exit - return value = {0}", submitter.GetParamData());
            return submitter;
        }

        /// <summary>
        /// Fill in all properties on the WebSubmitter that affect recurrence properties when edited
        /// </summary>
        /// <param name="submitter"></param>
        /// <returns></returns>
        private WebSubmitter920RU5 GetRecurQuery(WebSubmitter920RU5 submitter)
        {
            log.Info("GetRecurQuery() enter");

            submitter.AddItem("IsRecurring", Item.IsRecurring ? 1 : 0);
            // For a non-recurring item, AllDay comes straight from AllDayEvent and the item start
            // is sent as OriginalDate. The pattern fields are added only for recurring items.
            bool allDayEvent = Item.AllDayEvent;
            if (Item.IsRecurring)
            {
                AppointmentItemWrapper920RU5 parent = GetParent();
                try
                {
                    // The pattern is read from the series master and released when this block
                    // ends. A pattern counts as all-day when it lasts 1440 minutes, the
                    // TotalMinutes of one day, and starts exactly at midnight. For example,
                    // 00:00:00 with 1440 gives AllDay 1, and 09:00 with 1440 gives 0.
                    using (ComWrapper920RU5<RecurrencePattern> pattern = new ComWrapper920RU5<RecurrencePattern>(parent.Item.GetRecurrencePattern()))
                        {
                            // Set this property, because the standard AllDayEvent property will not always show the correct "All Day Event" status
                            allDayEvent = pattern.Item.Duration == new TimeSpan(1, 0, 0, 0).TotalMinutes
                                && pattern.Item.StartTime.Hour == 0 && pattern.Item.StartTime.Minute == 0 && 0 == pattern.Item.StartTime.Second;
                            submitter.AddItem("RecurrenceType", (int)pattern.Item.RecurrenceType);
                            submitter.AddItem("StartDate", TalviVoHelper920RU5.FormatSQLDate(pattern.Item.PatternStartDate));
                            submitter.AddItem("StartTime", TalviVoHelper920RU5.FormatSQLTime(pattern.Item.StartTime));
                            submitter.AddItem("EndDate", TalviVoHelper920RU5.FormatSQLDate(pattern.Item.PatternEndDate));
                            submitter.AddItem("EndTime", TalviVoHelper920RU5.FormatSQLTime(pattern.Item.EndTime));
                            submitter.AddItem("Occurences", pattern.Item.Occurrences);
                            submitter.AddItem("Duration", pattern.Item.Duration);
                            submitter.AddItem("NoEndDate", pattern.Item.NoEndDate ? 1 : 0);
                            submitter.AddItem("Interval", pattern.Item.Interval);
                            submitter.AddItem("DayOfWeekMask", (int)pattern.Item.DayOfWeekMask);
                            submitter.AddItem("DayOfMonth", pattern.Item.DayOfMonth);
                            submitter.AddItem("Instance", pattern.Item.Instance);
                            submitter.AddItem("MonthOfYear", pattern.Item.MonthOfYear);
                            submitter.AddItem("RecurrenceState", (int)Item.RecurrenceState);

                            // dtStart stays at the occurrence's current start unless a stored
                            // original date is found below.
                            DateTime dtStart = Item.Start;

                            if (Item.RecurrenceState == OlRecurrenceState.olApptOccurrence)
                            {
                                // The value at this proptag is treated as UTC. getByDASL returns
                                // DateTime.MinValue when it is absent or not a DateTime, and in
                                // that case the current start is kept.
                                DateTime dtOriginalDateLocal = getByDASL<System.DateTime>("http://schemas.microsoft.com/mapi/proptag/0x00600040");
                               
                                if (dtOriginalDateLocal != DateTime.MinValue)
                                {
                                    // Converted from UTC into the item's start time zone and cut
                                    // to the date, so for such occurrences dtStart carries no time
                                    // of day.
                                    dtStart = TimeZoneInfo.ConvertTime(dtOriginalDateLocal, TimeZoneInfo.FindSystemTimeZoneById("UTC"),
                                    TimeZoneInfo.FindSystemTimeZoneById(Item.StartTimeZone.ID)).Date;
                                }
                            }
               
                            using (ExceptionsWrapper915SP1 lstExceptions = new ExceptionsWrapper915SP1(pattern.Item.Exceptions))
                            {
  
                                log.InfoFormat("FillRecurQuery(pattern)\t\tExceptionCount = {0}", lstExceptions.Count);
                                // The exception count is added first. The exceptions wrapper then
                                // appends its own fields, using the recurrence state and dtStart,
                                // and returns the submitter to continue with.
                                submitter.AddItem("ExceptionCount", lstExceptions.Count);
                                submitter = lstExceptions.GetQuery(submitter, Item.RecurrenceState, dtStart);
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
                submitter.AddItem("OriginalDate", TalviVoHelper920RU5.FormatSQLDateTime(Item.Start));
            }
            // AllDay is added last, from either AllDayEvent or the pattern check above.
            submitter.AddItem("AllDay", allDayEvent ? 1 : 0);

            log.Info("GetRecurQuery() exit");
            return submitter;
        }
    }
}
