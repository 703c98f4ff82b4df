/*
 * Wraps an Outlook appointment, reads and writes its custom string properties, and builds the
 * parameter sets posted to a scheduling server. Most shared values (entry id, stamps, alert flags,
 * deleted-exception count) live on the recurring series' master item, which is reached through
 * GetParent. Each such access pairs GetParent with DisposeParentItem in a finally block, so a
 * master wrapped only for the call is released. Reads try UserProperties first and fall back to
 * the named-property accessor; writes go only through UserProperties and raise a change flag. Save
 * persists the master when parent properties changed and this item when its own did, so every
 * write must happen before Save.
 */
using System;
using System.Linq;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TalviVo {
    internal class AppointmentItemWrapper910SP2 : ComWrapper910SP2 < Outlook.AppointmentItem > {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger( typeof ( AppointmentItemWrapper910SP2 ) );

        /// <summary>
        /// Fixed value sent as FormVersion in every display query.
        /// </summary>
        private const string m_FormVersionRsCompat = "9.0";

        /// <summary>
        /// Names of the custom properties kept on the appointment. The entry id, stamps, alerts and
        /// deleted count are read and written on the master. RsSchedID and RsBuf are read on
        /// whichever wrapper asks for them.
        /// </summary>
        private const string BRIRAVEX_ENTRY_ID = "RSOCEntryID";
        private const string RS_SCHED_ID = "RsSchedID";
        private const string RS_CHILD_SCHED_ID = "RsBuf";
        private const string LAST_SAVED_DATE_STAMP = "RsLastSavedDateInfo";
        private const string LAST_SAVED_STAMP = "RsLastSavedStamp";

        /// <summary>
        /// Alert flags are stored as the text of a bool ("True"/"False") and read back with
        /// bool.TryParse; TriggerAlert clears them.
        /// </summary>
        private const string ALERT_RES_NOT_ALL_AVAIL = "RsAlertResourcesNotAllAvailable";
        private const string ALERT_PATTERN_RESET = "RsAlertPatternReset";
        private const string ALERT_CATERING_CHANGE = "RsAlertCateringChange";
        private const string ALERT_RECUR_CONFLICT = "RsAlertRecurConflict";
        private const string ALERT_MANUAL_VERIFICATION = "RsAlertManualVerification";

        /// <summary>
        /// Deleted-exception count stored on the master through SavedDeletedExcCount.
        /// </summary>
        private const string DELETED_EXC_COUNT = "RsDeletedExcCount";

        /// <summary>
        /// Held for callers through IsNew; no logic in this class reads it.
        /// </summary>
        private bool m_IsNew;
        /// <summary>
        /// Set only on wrappers that GetParent creates around a master. DisposeParentItem disposes
        /// a parent only when this flag is true on the parent and false on the caller.
        /// </summary>
        private bool m_ShouldBeDisposed;
        /// <summary>
        /// Cached entry id; once non-null, BriravexEntryID returns it without touching the item
        /// again.
        /// </summary>
        private string m_OlId;

        /// <summary>
        /// Set when SetProperty actually changed a user property on this item, and tells Save to
        /// save this item. Save does not reset it.
        /// </summary>
        private bool m_PropertiesChanged;
        /// <summary>
        /// Collects the master wrapper's change flag after each parent write. It is needed because
        /// the temporary parent wrapper is disposed long before Save runs.
        /// </summary>
        private bool m_ParentPropertiesChanged;

        internal AppointmentItemWrapper910SP2( object item ) : base( item ) { }

        // Used to determine if the AppointmentItemWrapper that created parent
        // should clean up the parent object when destroyed
        private bool ShouldBeDisposed { get { return m_ShouldBeDisposed; } }

        // Used when getting a parent to manage its release.  If the parent does not exist yet, it is created
        // and the created item is marked as 'Should Be Disposed.'  This is so when the created parent object
        // loses reference it will be disposed, leaving the original intact.  If this.ShouldBeDisposed = false
        // then the original is already a parent and we do not want to dispose of it.
        private AppointmentItemWrapper910SP2 GetParent() {
            log.Info( "GetParent() enter" );
            AppointmentItemWrapper910SP2 p = null;
            // Only an occurrence or exception of a recurring series has a separate master. For a
            // single appointment or for the master itself, this wrapper is returned.
            if ( Item.IsRecurring && Item.RecurrenceState != Outlook.OlRecurrenceState.olApptMaster ) {
                log.InfoFormat(
                    "!Parent is ready to be created: Item.RecurrenceState = {0}", Item.RecurrenceState );
                try {
                    p = new AppointmentItemWrapper910SP2( Item.Parent as Outlook.AppointmentItem );
                    p.m_ShouldBeDisposed = true;
                } catch ( Exception e ) {
                    // On failure the error is shown to the user and logged, and the method falls
                    // back to returning this wrapper.
                    System.Windows.Forms.MessageBox.Show( "Error instantiating parent: " + e.Message );
                    log.Error(
                        "Parent Error instantiating parent", e );
                }
            }
            log.Info( "GetParent() exit" );
            return p ?? this;
        }

        private void DisposeParentItem( ref AppointmentItemWrapper910SP2 p ) {
            log.InfoFormat( "DisposeParentItem()" );
            // Disposes only a wrapper that GetParent created, and only when the caller is not
            // itself such a wrapper. When GetParent returned this, p.ShouldBeDisposed is false and
            // nothing is released.
            if ( p != null && !ShouldBeDisposed && p.ShouldBeDisposed ) {
                log.InfoFormat( "!Parent is ready to be disposed." );
                p.Dispose();
            }

            // Clearing the caller's reference keeps a disposed parent from being used again.
            p = null;
        }

        internal bool IsValid {
            get {
                // A null item is invalid; otherwise a cheap property read probes whether the COM
                // object is still usable.
                bool isValid = ( Item != null );
                if ( isValid ) {
                    try {
                        // Attempts to access this property (or really any property)
                        // will throw a 'COM Exception' if the item has been deleted.
                        var msgClass = Item.MessageClass;
                    } catch ( Exception ) {
                        // If this is thrown item is invalid. 
                        isValid = false;
                    }
                }
                return isValid;
            }
        }

        internal bool IsNew { get { return m_IsNew; } set { m_IsNew = value; } }

        internal bool OpenedByGuest {
            get {
                // Only a received meeting counts as a guest's; the organizer's own meeting does not.
                bool isGuest = IsValid;
                if ( isGuest ) {
                    // Reached only when IsValid, so MeetingStatus is read on a live item.
                    isGuest &= Item.MeetingStatus == Outlook.OlMeetingStatus.olMeetingReceived;
                    log.InfoFormat( "OpenedByGuest: result: {0}, meetingStatus: {1}", isGuest, Item.MeetingStatus );
                } else {
                    log.Info( "OpenedByGuest: Item is Invalid" );
                }

                return isGuest;
            }
        }


        internal bool SavedBefore {
            get {
                bool result = false;
                AppointmentItemWrapper910SP2 p = GetParent();
                try {
                    // A nonzero schedule id on the master means the series was saved before; a
                    // missing or non-numeric value reads as 0.
                    result = ( p.RsSchedId != 0 );
                } finally {
                    DisposeParentItem( ref p );
                }
                return result;
            }
        }


        internal bool IsCancelled {
            get {
                bool result = false;
                AppointmentItemWrapper910SP2 p = GetParent();
                try {
                    // A single appointment uses its own status. For a recurring item the master's
                    // status decides, so a cancelled series makes any of its occurrences report
                    // cancelled.
                    result = ( !Item.IsRecurring && Item.MeetingStatus == Outlook.OlMeetingStatus.olMeetingCanceled ) ||
                             ( Item.IsRecurring && p.Item.MeetingStatus == Outlook.OlMeetingStatus.olMeetingCanceled );
                } finally {
                    DisposeParentItem( ref p );
                }
                return result;
            }
        }

        private string GetParentString( string key ) {
            string result = null;
            AppointmentItemWrapper910SP2 p = GetParent();
            try {
                result = p.GetString( key );
            } finally {
                DisposeParentItem( ref p );
            }

            return result;
        }

        private string SetParentProperty( string key, object value ) {
            string result = null;
            AppointmentItemWrapper910SP2 p = GetParent();
            try {
                // Writes on the master, then copies its change flag so that Save also saves the
                // master.
                p.SetProperty( key, value );
                m_ParentPropertiesChanged |= p.m_PropertiesChanged;
            } finally {
                DisposeParentItem( ref p );
            }

            return result;
        }

        private int GetParentInt( string key ) {
            // Missing or non-numeric text gives 0.
            return GetIntByVal( GetParentString( key ) );
        }


        /// <summary>
        /// Reads a value as text, first as a custom user property. If that yields null, it reads
        /// the named string property of the same name under the fixed namespace through the
        /// PropertyAccessor.
        /// </summary>
        private string GetString( string key ) {
            string result = null;
            using ( PropertiesWrapper910SP3 p = new PropertiesWrapper910SP3( Item.UserProperties ) ) {
                result = p.GetString( key );
            }
            // If cutom user properties fail, attempt to retrieve using property accessors.
            if ( result == null ) {
                try {
                    using ( ComWrapper910SP2 < Outlook.PropertyAccessor > pa =
                        new ComWrapper910SP2 < Outlook.PropertyAccessor >( Item.PropertyAccessor ) ) {
                        // The cast expects a string; any failure, including a non-string value, is
                        // swallowed and leaves result null.
                        result =
                            (string)
                                pa.Item.GetProperty(
                                    "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/" +
                                    key );
                    }

                } catch { } // An exception is expected if the data doesn't exist.
            }
            return result;
        }

        private int GetInt( string key ) {
            int value = 0;
            var result = GetString( key );

            // TryParse leaves 0 on null or non-numeric text; for example "12a" gives 0.
            int.TryParse( result, out value );

            return value;
        }

        private int GetIntByVal( string value ) {
            int result = 0;
            int.TryParse( value, out result );

            return result;
        }

        private bool GetBool( string key ) {
            bool result = false;
            // Only text that parses as a boolean, such as "True" or "false", counts; null or
            // anything else gives false.
            bool.TryParse( GetString( key ), out result );

            return result;
        }

        private void SetProperty( string key, object value ) {
            using ( PropertiesWrapper910SP3 p = new PropertiesWrapper910SP3( Item.UserProperties ) ) {
                // Combined with |= so that a later unchanged write does not clear an earlier
                // change.
                m_PropertiesChanged |= p.SetProperty( key, value );
            }
        }

        internal string BriravexEntryID {
            get {
                log.Info( "BriravexEntryID enter" );
                // The id lives on the master, so every occurrence of a series shares it. It is
                // generated once, when the master has none.
                if ( m_OlId == null ) {
                    AppointmentItemWrapper910SP2 p = GetParent();

                    try {
                        // An empty stored value counts as missing and is replaced.
                        if ( string.IsNullOrEmpty( m_OlId = p.GetString( BRIRAVEX_ENTRY_ID ) ) ) {
                            DateTime now = DateTime.Now;
                            // Example: on 5 Mar 2024 at 09:07:02 with random part 41 the id is
                            // BRIRAVEX_20240305090702041; the random part ranges from 001 to 998.
                            m_OlId =
                                new StringBuilder( "BRIRAVEX_" ).Append( now.Year ).Append( now.Month.ToString( "00" ) )
                                    .Append( now.Day.ToString( "00" ) ).Append( now.Hour.ToString( "00" ) ).Append(
                                        now.Minute.ToString( "00" ) ).Append( now.Second.ToString( "00" ) ).Append(
                                            ( new Random().Next( 998 ) + 1 ).ToString( "000" ) ).ToString();

                            // Written on the parent; its change flag is carried over so that this
                            // wrapper's Save() also saves the parent.
                            p.SetProperty( BRIRAVEX_ENTRY_ID, m_OlId );
                            m_ParentPropertiesChanged |= p.m_PropertiesChanged;
                        }
                    } finally {
                        DisposeParentItem( ref p );
                    }
                }

                log.InfoFormat( "BriravexEntryID exit - sOlID = {0}", m_OlId );
                return m_OlId;
            }
        }

        /// <summary>
        /// Stored as text. Reading a missing or non-numeric value gives 0, and the setter writes
        /// value.ToString().
        /// </summary>
        internal int RsSchedId { get { return GetInt( RS_SCHED_ID ); } set { SetProperty( RS_SCHED_ID, value ); } }

        /// <summary>
        /// When nonzero, GetDisplayQuery sends this value as OrigSched instead of RsSchedId.
        /// </summary>
        internal int RsChildSchedId {
            get { return GetInt( RS_CHILD_SCHED_ID ); }
            set { SetProperty( RS_CHILD_SCHED_ID, value ); }
        }

        /// <summary>
        /// Last saved fingerprint, kept on the master; TriggerStampChanged compares it with
        /// GetStamp.
        /// </summary>
        internal string Stamp { get { return GetParentString( LAST_SAVED_STAMP ); } set { SetParentProperty( LAST_SAVED_STAMP, value ); } }

        /// <summary>
        /// Builds the current fingerprint of the recurrence and display fields; OrigSched,
        /// RecurState and RecurrenceState are removed so the value is the same no matter which
        /// occurrence computes it.
        /// </summary>
        private string GetStamp() {
            // Recurrence fields come from this wrapper, which reads the pattern from the master;
            // display fields come from the master.
            WebSubmitter910SP2 submitter = GetRecurQuery( new WebSubmitter910SP2() );

            log.Info( "Stamp: enter" );
            AppointmentItemWrapper910SP2 p = GetParent();
            try {
                submitter = p.GetDisplayQuery( submitter );
                submitter.RemoveItem( "OrigSched" );
                submitter.RemoveItem( "RecurState" );
                submitter.RemoveItem( "RecurrenceState" );
            } finally {
                DisposeParentItem( ref p );
            }
            log.Info( "Stamp: exit" );
            return submitter.GetParamData();
        }

        internal bool TriggerStampChanged() {
            // Compared case-insensitively. A missing stored stamp (null) always counts as a
            // change, because Equals(null) is false. The new stamp marks the master as changed
            // only when the text differs, so Save must follow for it to persist.
            string lastStamp = Stamp;
            string currentStamp = GetStamp();
            bool hasBeenModified = !( currentStamp.Equals( lastStamp, StringComparison.OrdinalIgnoreCase ) );

            // Resets Stamp
            Stamp = currentStamp;
            return hasBeenModified;
        }

        /// <summary>
        /// Timing fingerprint kept on the master and compared by ResetAlerts.
        /// </summary>
        internal string DateStamp { get { return GetParentString( LAST_SAVED_DATE_STAMP ); } set { SetParentProperty( LAST_SAVED_DATE_STAMP, value ); } }

        internal string GetDateStamp() {
            WebSubmitter910SP2 submitter = new WebSubmitter910SP2();

            // Built from the recurrence query without RecurrenceState, plus the master's
            // recurrence flag, start, end and all-day flag. A change to the pattern or to the
            // master's timing therefore changes it.
            submitter = GetRecurQuery( submitter );
            submitter.RemoveItem( "RecurrenceState" );

            AppointmentItemWrapper910SP2 p = GetParent();
            try {
                submitter.AddItem( "Recur", ( p.Item.IsRecurring ? 1 : 0 ) );
                submitter.AddItem( "Start", TalviVoHelper910SP3.FormatSQLDateTime( p.Item.Start ) );
                submitter.AddItem( "End", TalviVoHelper910SP3.FormatSQLDateTime( p.Item.End ) );
                submitter.AddItem( "AllDay", ( p.Item.AllDayEvent ? 1 : 0 ) );
            } finally {
                DisposeParentItem( ref p );
            }

            return submitter.GetParamData();
        }

        /// <summary>
        /// Reads one alert and clears it, returning whether it was set.
        /// </summary>
        internal bool TriggerAlert( string key ) { return true == TriggerAlert( false, key ); }
        /// <summary>
        /// For each key, ORs the stored flag into the result and then writes value. With false this
        /// is a read-and-clear, and the result tells whether any listed alert was raised.
        /// </summary>
        internal bool TriggerAlert( bool value, params string[] keys ) {
            bool result = false;
            AppointmentItemWrapper910SP2 p = GetParent();
            try {
                try {
                    foreach ( string key in keys ) {
                        log.InfoFormat( "Triggering Alert: {0}, value: {1}", key, value );
                        // GetBool runs before SetProperty, so the old value is the one reported.
                        result |= p.GetBool( key );
                        p.SetProperty( key, value );
                        m_ParentPropertiesChanged |= p.m_PropertiesChanged;
                    }
                } catch ( Exception e ) {
                    log.Error( "Error while triggering alert.", e );
                }
            } finally {
                DisposeParentItem( ref p );
            }
            log.InfoFormat( "Triggering Alert: exit; value: {0}", result );
            return result;
        }

        /// <summary>
        /// Each getter has a side effect: it clears its flag, so a second read returns false unless
        /// something sets it again.
        /// </summary>
        internal bool AlertResourcesNotAllAvailable { get { return TriggerAlert( ALERT_RES_NOT_ALL_AVAIL ); } }
        internal bool AlertPatternReset { get { return TriggerAlert( ALERT_PATTERN_RESET ); } }
        internal bool AlertCateringChange { get { return TriggerAlert( ALERT_CATERING_CHANGE ); } }
        internal bool AlertRecurConflict { get { return TriggerAlert( ALERT_RECUR_CONFLICT ); } }
        internal bool AlertManualVerification { get { return TriggerAlert( ALERT_MANUAL_VERIFICATION ); } }

        internal void ResetAlerts() {
            log.Info( "ResetAlerts: enter." );
            // Clears all five alerts only when the timing fingerprint differs from the saved one.
            // For example, moving the master's start changes the Start entry and resets them; for
            // a single appointment, editing the subject does not.
            string dateStamp = GetDateStamp();
            if ( DateStamp != dateStamp ) {
                log.Info( "ResetAlerts: resetting alerts..." );
                // The new fingerprint is stored before the alerts are cleared; both writes mark
                // the master for saving.
                DateStamp = dateStamp;

                TriggerAlert( false, ALERT_RES_NOT_ALL_AVAIL, ALERT_PATTERN_RESET, ALERT_CATERING_CHANGE,
                    ALERT_RECUR_CONFLICT, ALERT_MANUAL_VERIFICATION );
            }
            log.Info( "ResetAlerts: exit." );
        }

        internal int ExceptionCount {
            get {
                int result = 0;
                // A non-recurring item reports 0; for a recurring one, the exceptions of the
                // master's pattern are counted.
                if ( Item.IsRecurring ) {
                    AppointmentItemWrapper910SP2 p = GetParent();
                    try {
                        using ( ComWrapper910SP2 < Outlook.RecurrencePattern > rp =
                            new ComWrapper910SP2 < Outlook.RecurrencePattern >( p.Item.GetRecurrencePattern() ) ) {
                            using ( ExceptionsWrapper910SP2 exc = new ExceptionsWrapper910SP2( rp.Item.Exceptions ) ) {
                                result = exc.Count;
                            }
                        }
                    } finally {
                        DisposeParentItem( ref p );
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Count last stored on the master; 0 when missing or non-numeric.
        /// </summary>
        internal int SavedDeletedExcCount { get { return GetParentInt( DELETED_EXC_COUNT ); } set { SetParentProperty( DELETED_EXC_COUNT, value ); } }

        internal int DeletedExcCount {
            get {
                int result = 0;
                // Like ExceptionCount, but counts only the exceptions the exceptions wrapper
                // reports as deleted.
                if ( Item.IsRecurring ) {
                    AppointmentItemWrapper910SP2 p = GetParent();
                    try {
                        using ( ComWrapper910SP2 < Outlook.RecurrencePattern > rp =
                            new ComWrapper910SP2 < Outlook.RecurrencePattern >( p.Item.GetRecurrencePattern() ) ) {
                            using ( ExceptionsWrapper910SP2 exc = new ExceptionsWrapper910SP2( rp.Item.Exceptions ) ) {
                                result = exc.DeletedCount;
                            }
                        }
                    } finally {
                        DisposeParentItem( ref p );
                    }
                }
                return result;
            }
        }

        internal string AttendeeList {
            get {
                string result = string.Empty;
                // Read from this item's own recipients, not the master's.
                using ( RecipientsWrapper910SP2 recipients = new RecipientsWrapper910SP2( Item.Recipients ) ) {
                    result = recipients.AttendeeList;
                }

                return result;
            }
        }

        internal void Save() {
            log.Info( "Save() enter" );
            // The master is saved before this item. For a single appointment or a master,
            // GetParent returns this wrapper, so this branch saves the item itself.
            if ( m_ParentPropertiesChanged ) {
                log.Info( "m_ParentPropertiesChanged" );

                AppointmentItemWrapper910SP2 p = GetParent();
                try {
                    p.Item.Save();
                } finally {
                    DisposeParentItem( ref p );
                }
            }
            if ( m_PropertiesChanged ) {
                log.Info( "m_PropertiesChanged" );
                Item.Save();
            }
            log.Info( "Save() exit" );
        }

        internal WebSubmitter910SP2 GetQuery( WebSubmitter910SP2 submitter ) {
            log.Info( "GetQuery() enter" );
            // A null submitter is replaced. Recurrence fields are added first, then display
            // fields, into the same submitter.
            if ( submitter == null ) {
                submitter = new WebSubmitter910SP2();
            }

            submitter = GetDisplayQuery( GetRecurQuery( submitter ) );
            log.Info( "GetQuery() exit" );
            return submitter;
        }

        private WebSubmitter910SP2 GetDisplayQuery( WebSubmitter910SP2 submitter ) {
            log.Info( "GetDisplayQuery() enter" );
            // BriravexEntryID may generate and store a new id on first use.
            submitter.AddItem( "OlID", BriravexEntryID );
            submitter.AddItem( RS_SCHED_ID, RsSchedId );
            submitter.AddItem( "RecurState", (int)Item.RecurrenceState );
            submitter.AddItem( "Recur", ( Item.IsRecurring ? 1 : 0 ) );
            submitter.AddItem( "Desc", Item.Subject );
            submitter.AddItem(
                "Start", TalviVoHelper910SP3.FormatSQLDateTime( Item.Start ) );
            submitter.AddItem( "End", TalviVoHelper910SP3.FormatSQLDateTime( Item.End ) );
            submitter.AddItem( "Sensitivity", (int)Item.Sensitivity );
            submitter.AddItem( "FormVersion", m_FormVersionRsCompat );
            // For OrigSched a stored child id wins; otherwise an occurrence or exception of a
            // series sends its own RsSchedId. A master or single appointment without a child id
            // sends none.
            if ( 0 != RsChildSchedId ) {
                submitter.AddItem( "OrigSched", RsChildSchedId );
            } else if ( Item.IsRecurring && Item.RecurrenceState != Outlook.OlRecurrenceState.olApptMaster ) {
                submitter.AddItem( "OrigSched", RsSchedId );
            }

            string attendeeList = AttendeeList;
            // An empty attendee list is sent as "~", so the parameter always carries a value.
            submitter.AddItem( "AttendeeList", attendeeList.Length == 0 ? "~" : attendeeList );

            log.InfoFormat( "GetDisplayQuery() exit - return value = {0}", submitter.GetParamData() );
            return submitter;
        }

        private WebSubmitter910SP2 GetRecurQuery( WebSubmitter910SP2 submitter ) {
            log.Info( "GetRecurQuery() enter" );

            submitter.AddItem( "BRIRAVEX", BriravexEntryID );
            submitter.AddItem( "IsRecurring", ( Item.IsRecurring ? 1 : 0 ) );

            // For a single appointment the item's own AllDayEvent decides; for a series it is
            // recomputed from the master's pattern.
            bool isAllDayEvent = Item.AllDayEvent;
            if ( Item.IsRecurring ) {
                AppointmentItemWrapper910SP2 p = GetParent();
                try {
                    using ( ComWrapper910SP2 < Outlook.RecurrencePattern > rp =
                        new ComWrapper910SP2 < Outlook.RecurrencePattern >( p.Item.GetRecurrencePattern() ) ) {
                        // A series counts as all-day when each occurrence lasts 1440 minutes and
                        // starts at 00:00:00. For example, a 1440-minute pattern starting at 00:00
                        // gives AllDay 1, and one starting at 08:00 gives 0.
                        isAllDayEvent = ( rp.Item.Duration == new TimeSpan( 1, 0, 0, 0 ).TotalMinutes &&
                                          rp.Item.StartTime.Hour == 0 && rp.Item.StartTime.Minute == 0 &&
                                          0 == rp.Item.StartTime.Second );

                        submitter.AddItem( "RecurrenceType", (int)rp.Item.RecurrenceType );
                        submitter.AddItem(
                            "StartDate", TalviVoHelper910SP3.FormatSQLDate( rp.Item.PatternStartDate ) );
                        submitter.AddItem( "StartTime", TalviVoHelper910SP3.FormatSQLTime( rp.Item.StartTime ) );
                        submitter.AddItem(
                            "EndDate", TalviVoHelper910SP3.FormatSQLDate( rp.Item.PatternEndDate ) );
                        submitter.AddItem( "EndTime", TalviVoHelper910SP3.FormatSQLTime( rp.Item.EndTime ) );
                        submitter.AddItem( "Occurences", rp.Item.Occurrences );
                        submitter.AddItem( "Duration", rp.Item.Duration );
                        submitter.AddItem( "NoEndDate", ( rp.Item.NoEndDate ? 1 : 0 ) );
                        submitter.AddItem( "Interval", rp.Item.Interval );
                        submitter.AddItem( "DayOfWeekMask", (int)rp.Item.DayOfWeekMask );
                        submitter.AddItem( "DayOfMonth", rp.Item.DayOfMonth );
                        submitter.AddItem( "Instance", rp.Item.Instance );
                        submitter.AddItem( "MonthOfYear", rp.Item.MonthOfYear );
                        // Taken from the wrapped item, not the master, so it differs between
                        // master, occurrence and exception; the stamps remove it.
                        submitter.AddItem( "RecurrenceState", (int)Item.RecurrenceState );

                        using ( ExceptionsWrapper910SP2 exc = new ExceptionsWrapper910SP2( rp.Item.Exceptions ) ) {
                            log.InfoFormat( "FillRecurQuery(pattern)\t\tExceptionCount = {0}", exc.Count );
                            submitter.AddItem( "ExceptionCount", exc.Count );
                            // The exceptions wrapper appends its own entries for each exception.
                            submitter = exc.GetQuery( submitter );
                        }
                    }
                } finally {
                    DisposeParentItem( ref p );
                }
            }
            // Added last, whether or not the item recurs.
            submitter.AddItem( "AllDay", ( isAllDayEvent ? 1 : 0 ) );

            log.Info( "GetRecurQuery() exit" );
            return submitter;
        }
    }
}
