/*
 * Sends Outlook appointment saves, notifications and deletions to a web server's pages and applies
 * the server's reply back onto the appointment. On an edit, ProcessRSEdit posts only when the
 * item's stamp differs from the one kept in a static list or email flags are pending.
 * HandleResponse then cuts an XML block out of the raw reply, and ParseOutput applies the plain
 * key=value lines to the schedule id, location and recipients. The response code's bits become one
 * combined message box, and a notify post follows unless the reply says a notification was already
 * sent. Deletions are only queued in a static dictionary shared with a background thread started
 * by the static constructor, which posts each entry once it is older than a fixed delay; saving an
 * item flagged IsLiveMeeting can cancel a queued delete, and ProcessAllPendingDeletes stops the
 * thread and posts everything left. Base URL, attendee name and timeouts are read from the
 * registry once, when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

using System.Xml;
using System.IO;
using log4net;
using System.Windows.Forms;
using TalviVo.Resources;

namespace TalviVo
{
    partial class TalviVoHelper920RU5 : IDisposable
    {
        #region constants
        /// <summary>
        /// Default terminator for GetValue: each plain key=value pair in a server reply ends at a
        /// CRLF, so a value with no CRLF after it is not found at all.
        /// </summary>
        internal const string vbCrLf = "\r\n";
        internal const string PAGE_SUFFIX = ".asp";

        /// <summary>
        /// Keys looked up as key= in the raw reply text by GetValue; OL_Skip must be exactly 1 to
        /// stop ParseOutput from changing the appointment, and any other value or a missing key
        /// lets the changes through.
        /// </summary>
        internal const string OL_KEY_SKIP = "OL_Skip";
        internal const string OL_KEY_SCHEDID = "OL_SchedID";
        internal const string OL_KEY_LOCATION = "OL_Location";
        /// <summary>
        /// Terminator used instead of CRLF for the location and text-delimiter values, so those two
        /// values can span line breaks and end only at this two-character marker.
        /// </summary>
        internal const string OL_KEY_DELIM = "`~";

        /// <summary>
        /// ParseOutput compares these by exact text: location writing needs the literal True and
        /// merging needs 1, so any other value, including a missing key, counts as off.
        /// </summary>
        internal const string OL_KEY_LOCWRITE = "OL_LocWrite";
        internal const string OL_KEY_ALLOW_MERGE_LOCATION = "OL_AllowMergeLocation";
        internal const string OL_KEY_TEXT_DELIMITER = "OL_TextDelimiter";

        /// <summary>
        /// The child schedule id is read only when a schedule id was parsed and the stamp differs
        /// from the stored one; MaxRecurDate is an attribute name on the reply's Message/Param
        /// element, not a key=value key.
        /// </summary>
        internal const string OL_KEY_CHILD_SCHED_ID = "OL_Child_SchedID";
        internal const string OL_KEY_MAX_RECUR_DATE = "MaxRecurDate"; 
        
        internal const string OL_KEY_WARNING_MESSAGE = "WarningMessage";
        /// <summary>
        /// Recipient lists in the reply are single strings split on this semicolon; removals are
        /// applied before additions.
        /// </summary>
        internal const string OL_KEY_SMART_ATTENDEE_ADD = "OL_SmartAttendeeAdd";
        internal const string OL_KEY_SMART_ATTENDEE_REMOVE = "OL_SmartAttendeeRemove";
        internal const char OL_KEY_SMART_ATTENDEE_DELIMITER = ';';
        internal const string OL_SERVICE_TAB = "OL_ServiceTab";        
        internal const string OL_EMAIL_FLAGS = "OL_EmailFlags";

        /// <summary>
        /// Tag that encloses the XML part of a reply; the whole tagged block, both tags included,
        /// is cut out and loaded as an XmlDocument.
        /// </summary>
        internal const string DATA_TAG = "rsdata";

        // X-Pages
        internal const string OL_DISPLAY = "OutlookDisplay";
        internal const string OL_SAVE = "OutlookSave";
        internal const string OL_ATTENDEE = "OutlookAttendee";
        internal const string OL_NOTIFY = "OutlookNotify";
        internal const string OL_DELETE = "OutlookDelete";
        internal const string OL_LOGIN = "Login";
        /// <summary>
        /// Compared with the page name attribute of a reply; the duplicate error suppression in
        /// HandleResponse applies only to this page.
        /// </summary>
        internal const string OL_TABS = "OutlookTabs";

        /// <summary>
        /// Page files posted to by the methods below, each combined with RsBaseURL by
        /// WebSubmitter920RU5.
        /// </summary>
        internal const string OL_ATTENDEE_PAGE = "OutlookAttendee.asp";
        internal const string OL_DISPLAY_PAGE = "OutlookDisplay.asp";
        internal const string OL_SAVE_PAGE = "OutlookSave.asp";
        internal const string OL_NOTIFY_PAGE = "OutlookNotify.asp";
        internal const string OL_DELETE_PAGE = "OutlookDelete.asp";
        internal const string OL_LOGIN_PAGE = "Login.asp";

        #endregion



        #region fields


        // BRIRAVEX Registry Keys
        private const string TALVIVO_REGISTRY_KEY = @"SOFTWARE\AlvaVex\BRIRAVEX";
        /// <summary>
        /// Tried under the local-machine hive when the main key cannot be opened from the given
        /// root.
        /// </summary>
        private const string TALVIVO_6432_REGISTRY_KEY = @"SOFTWARE\Wow6432Node\AlvaVex\BRIRAVEX";
        private const string TALVIVO_URL_SUBKEY = "RsBaseURL";
        private const string TALVIVO_RSATTENDEE_SUBKEY = "RsAttendeeName";
        /// <summary>
        /// Both timeouts are in milliseconds; a missing or non-numeric registry value falls back to
        /// DEFAULT_REQUEST_TIMEOUT, 60000 ms.
        /// </summary>
        private const string TALVIVO_REQUEST_TIMEOUT_SUBKEY = "RequestTimeout";
        private const string TALVIVO_REAUTH_TIMEOUT_SUBKEY = "ReAuthTimeout";
        private const int DEFAULT_REQUEST_TIMEOUT = 60000;



        /// <summary>
        /// Read once from the registry when the type is first used; null when the key or value is
        /// absent, which makes RsBaseURLValid false.
        /// </summary>
        private static readonly string m_RsAttendeeName = null;
        private static readonly string m_RsBaseURL = null;
        private static Nullable<int> m_RequestTimeout = null;
        private static Nullable<int> m_ReAuthTimeout = null;
        /// <summary>
        /// Set only by the HandleResponse overload that takes a previous response code and a
        /// javascript flag, and read by the duplicate error check; the overload used by
        /// ProcessRSEdit leaves them as they were.
        /// </summary>
        private static Nullable<int> m_PreviousResponse = null;
        private static bool m_JavaScriptFiredEvent = false;

        // This is necessary here because a javascript event may attempt to resend to ASP, causing popups for the
        // same exception twice.
        private static string m_PreviousProcessedPage = string.Empty;

        // Deleting is a special case because we cannot retrieve the RSOEID 
        // from a deleted outlook item and we must wait until the record count is < 1
        // to delete from ASP
        private static int m_DeleteTimeout = 10000;
        /// <summary>
        /// Set by ProcessAllPendingDeletes; the worker checks it only at the top of each pass, so a
        /// pass already running finishes first.
        /// </summary>
        private static bool m_StopDeleteThread = false;
        private static Thread m_DeleteWorker = null;
        /// <summary>
        /// Pending deletions keyed by BriravexId, each stamped with the time it was added; the
        /// worker, CancelLMDelete, ProcessRSDelete and the drain all touch it under a lock on this
        /// dictionary.
        /// </summary>
        private static Dictionary<string, RsDeletedItem> _deletedQ = new Dictionary<string, RsDeletedItem>();

        // static collection containing the most recent known serializations of the appointment, which contains
        // a GUID generated the last time the appointment was saved to ASP.NET.
        private static Dictionary<string, string> m_StampsList = new Dictionary<string, string>();

        /// <summary>
        /// Runs once per process: loads URL, attendee name and both timeouts from the registry,
        /// then starts the delete worker. Because both nullable timeouts are assigned here,
        /// RequestTimeout and ReAuthTimeout can read .Value without a null check. Example: a
        /// RequestTimeout value of 30000 gives 30000, while an absent value or abc gives 60000.
        /// </summary>
        static TalviVoHelper920RU5()
        {
            m_RsAttendeeName = GetBRIRAVEXRegistryKeyValue(TALVIVO_RSATTENDEE_SUBKEY);
            m_RsBaseURL = GetBRIRAVEXRegistryKeyValue(TALVIVO_URL_SUBKEY);
            if (m_RequestTimeout == null)
            {
                string timeout = GetBRIRAVEXRegistryKeyValue(TALVIVO_REQUEST_TIMEOUT_SUBKEY);
                int timeoutOut;
                m_RequestTimeout = int.TryParse(timeout, out timeoutOut) ? timeoutOut : DEFAULT_REQUEST_TIMEOUT;
                // The sign-in window's timeout is read the same way.
                timeout = GetBRIRAVEXRegistryKeyValue(TALVIVO_REAUTH_TIMEOUT_SUBKEY);
                m_ReAuthTimeout = int.TryParse(timeout, out timeoutOut) ? timeoutOut : DEFAULT_REQUEST_TIMEOUT;
            }

            // The worker keeps one helper instance for its whole life and makes a pass every
            // m_DeleteTimeout milliseconds. An entry is posted only once it is older than that
            // delay, so with 10000 ms an item queued just after a pass is skipped by the next pass
            // and goes out on the one after, roughly 10 to 20 seconds after it was queued.
            m_DeleteWorker = new Thread(() =>
                {
                    using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
                        while (!m_StopDeleteThread)
                        {
                            // It iterates a copy of the keys so entries can be removed inside the
                            // loop. The queue is shared with the UI thread, so each entry is read
                            // and taken off under its lock, and posted after that.
                            List<string> itemIds;
                            lock (_deletedQ) itemIds = new List<string>(_deletedQ.Keys);
                            RsDeletedItem item;
                            foreach (string key in itemIds)
                            {
                                lock (_deletedQ)
                                {
                                    // Skips a key removed meanwhile by CancelLMDelete or the
                                    // drain, and any entry not yet older than the delay; the entry
                                    // is removed before posting so it is posted once.
                                    if (!_deletedQ.TryGetValue(key, out item)
                                        || (DateTime.Now - item.Added).TotalMilliseconds <= m_DeleteTimeout)
                                    {
                                        continue;
                                    }
                                    _deletedQ.Remove(key);
                                }
                                // The post runs outside the lock, so other threads can queue or
                                // cancel deletes while a request is in flight.
                                helper.ProcessRSDeleteInternal(item.Item);
                            }
                            Thread.Sleep(m_DeleteTimeout);
                        }
                });
            // A background thread does not keep the process running at exit, so entries still
            // queued then are posted only if ProcessAllPendingDeletes was called.
            m_DeleteWorker.IsBackground = true;
            m_DeleteWorker.Start();
        }

        #endregion

        #region properties

        internal static string RsAttendeeName { get { return m_RsAttendeeName; } }
        internal static string RsBaseURL { get { return m_RsBaseURL; } }
        internal static int RequestTimeout { get { return m_RequestTimeout.Value; } }
        internal static int ReAuthTimeout { get { return m_ReAuthTimeout.Value; } }
        /// <summary>
        /// True only when the registry held a non-empty base URL.
        /// </summary>
        internal static bool RsBaseURLValid { get { return !string.IsNullOrEmpty(RsBaseURL); } }

        #endregion

        #region methods

        /// <summary>
        /// Format SQL Date for use as a querystring parameter
        /// </summary>
        /// <param name="dateTime">Date/Time to format</param>
        /// <returns>SQL Date string in the format of yyyy-MM-dd</returns>
        internal static string FormatSQLDate(DateTime dateTime)
        {
            // Builds year-month-day with month and day zero-padded to two digits and the year
            // appended as a plain number. Example: month 3 and day 7 end in -03-07.
            StringBuilder sb = new StringBuilder();
            sb.Append(dateTime.Year)
                    .Append("-").Append(dateTime.Month.ToString("00"))
                    .Append("-").Append(dateTime.Day.ToString("00"));

            return sb.ToString();
        }

        /// <summary>
        /// Format SQL Time for use as a querystring parameter
        /// </summary>
        /// <param name="dateTime">Date/Time to format</param>
        /// <returns>SQL Time string in the format of hh:mm</returns>
        internal static string FormatSQLTime(DateTime dateTime)
        {
            // Hour runs from 0 to 23, so this is a 24-hour clock; seconds and fractions are
            // dropped. Example: 9:05 PM gives 21:05.
            StringBuilder sb = new StringBuilder();
            sb.Append(dateTime.Hour.ToString("00")).Append(":").Append(dateTime.Minute.ToString("00"));

            return sb.ToString();
        }

        /// <summary>
        /// Format SQL Date/Time for use as a querystring parameter
        /// </summary>
        /// <param name="dateTime">Date/Time to format</param>
        /// <returns>SQL Date/Time string in the format of yyyy-MM-dd hh:mm</returns>
        internal static string FormatSQLDateTime(DateTime dateTime)
        {
            // Joins the two with one space, giving yyyy-MM-dd HH:mm; this is the form sent as
            // Start and End by the delete and notify posts.
            return FormatSQLDate(dateTime) + " " + FormatSQLTime(dateTime);
        }


        #region helper methods

        /// <summary>
        /// Wraps the appointment in a SelectedItem920RU5 so appointments and selected items go
        /// through the same check.
        /// </summary>
        private static bool canProceedRSRequest(AppointmentItemWrapper920RU5 i)
        {
            return canProceedRSRequest(new SelectedItem920RU5(i));
        }

        /// <summary>
        /// Requests go out only for items that were not opened by a guest, that have an BriravexId, and
        /// that were either saved before or already hold a schedule id.
        /// </summary>
        private static bool canProceedRSRequest(SelectedItem920RU5 i)
        {
            bool result = !i.OpenedByGuest && !string.IsNullOrEmpty(i.BriravexId) && (i.SavedBefore || i.RsSchedId != 0);
            log.InfoFormat("canProceedRSRequest:: olid = {0}, RsSchedId = {1}, OpenedByGuest = {2} will proceed ? {3}",
                i.BriravexId, i.RsSchedId, i.OpenedByGuest, result);
            return result;
        }

        internal static RegistryKey GetBRIRAVEXRegistryKey(RegistryKey root)
        {
            return GetBRIRAVEXRegistryKey(root, false);
        }

        /// <summary>
        /// Opens the main key under root and, if that fails, the Wow6432Node path under the
        /// local-machine hive; returns null when neither exists. The caller owns the returned key
        /// and must close it.
        /// </summary>
        internal static RegistryKey GetBRIRAVEXRegistryKey(RegistryKey root, bool writable)
        {
            var regKey = root.OpenSubKey(TALVIVO_REGISTRY_KEY, writable);
            if (regKey == null)
            {
                log.Info("Unable to get Alvavex Node, trying Wow6432Node");
                regKey = Registry.LocalMachine.OpenSubKey(TALVIVO_6432_REGISTRY_KEY, writable);
            }
            return regKey;
        }

        internal static string GetBRIRAVEXRegistryKeyValue(string key)
        {
            string res = null;
            // Each call opens and closes the key on its own, so the static constructor's four
            // reads make four separate opens.
            RegistryKey regKey = GetBRIRAVEXRegistryKey(Registry.LocalMachine);
            if (regKey != null)
            {
                log.Info("Alvavex Node found.");
                try
                {
                    if (regKey != null)
                    {
                        // A value stored as a non-string registry type makes this cast throw; the
                        // catch shows and logs the error, and the method returns null.
                        res = (string)regKey.GetValue(key);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Reading registry: " + ex.Message);
                    log.Error("Reading registry: ", ex);
                }
                finally
                {
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                }
            }
            else
            {
                log.Error("AlvaVex Node was not found in the registry");
            }
            return res;
        }

        #endregion

        #region Enterprise Plus Methods

        #region LIVE MEETING DELETE CANCEL
        /// <summary>
        /// Returns true and drops the queued delete when the saved item is flagged IsLiveMeeting
        /// and a pending delete found under its BriravexEntryID was queued from an item not so
        /// flagged. Only non-recurring items and recurrence masters are checked, so an occurrence
        /// or exception returns false. The queued entry is only removed, never posted, so that
        /// delete never reaches the server.
        /// </summary>
        private bool CancelLMDelete(AppointmentItemWrapper920RU5 i)
        {
            bool result = false;

            string itemId = i.BriravexEntryID;

            if (i.Item.RecurrenceState == Outlook.OlRecurrenceState.olApptNotRecurring //non-Recurring item
                || i.Item.RecurrenceState == Outlook.OlRecurrenceState.olApptMaster) //First Occurrence
            {
                lock (_deletedQ)
                if (i.IsLiveMeeting && _deletedQ.ContainsKey(itemId) && !_deletedQ[itemId].Item.IsLiveMeeting) 
                {
                    log.InfoFormat("CancelLMDelete:: delete request with key [{0}] was canceled",
                           i.BriravexEntryID
                       );
                    result = true;
                    _deletedQ.Remove(itemId); // enough to just remove from the Q
                }
            }
            return result;
        }

        #endregion

        internal bool ProcessRSEdit(AppointmentItemWrapper920RU5 i, bool shouldSave, bool inplaceEdit)
        {
            log.Info("ProcessRSEdit() enter");
            bool success = false;
            bool notificationSent = false; 
            if (i.IsValid)
            {
                // CancelLMDelete runs first and short-circuits: when it cancels a delete,
                // canProceedRSRequest is not evaluated and the edit goes on to the stamp check
                // even if that request check would fail.
                if (CancelLMDelete(i)
                 || canProceedRSRequest(i))
                {
                    // TriggerStampChanged is evaluated first and stores the new stamp as a side
                    // effect, so a second call with no change in between returns false; pending
                    // email flags still force a post.
                    if (TriggerStampChanged(i) || m_EmailFlags.Count > 0)
                    {
                        log.Info("ProcessRSEdit:: something changed, going to update");

                        IEWorker920RU5 worker = new IEWorker920RU5();
                        string page;
                        int schedId;
                        WebSubmitter920RU5 sub = i.GetQuery(new WebSubmitter920RU5(TalviVoHelper920RU5.RsBaseURL, OL_SAVE_PAGE));
                        sub.AddItem("DisplayAllErrors", true);
                        // The save reply goes straight to HandleResponse, which may change and
                        // save the item and reports through notificationSent whether the server
                        // already sent a notification.
                        HandleResponse(out page, out schedId, i, worker.Post(sub), shouldSave, ref notificationSent);

                        // OPT-16661 => only if no notification was sent, then we should notify anyway
                        // if a notification was sent previously, the stamps list wil trigger no further notification
                        // was initially introduced to solve the invited as a recurring item problem
                        if (!notificationSent)
                        {
                            // Runs only when the save reply did not report a notification, so one
                            // edit produces at most one notify post from this method.
                            ProcessRSNotify(i, inplaceEdit);
                        }
                        // The flags gathered from this reply are cleared whether or not a notify
                        // post carried them, so they cannot force the next edit to post.
                        m_EmailFlags.Clear();
                    }
                    else
                    {
                        log.Info("ProcessRSEdit:: nothing changed.");
                    }
                }
            }
            log.Info("ProcessRSEdit() exit");
            return success;
        }

        /// <summary>
        /// Only queues the deletion; the post happens later in the worker or in
        /// ProcessAllPendingDeletes. A second delete for a BriravexId already queued is ignored, so
        /// the first queue time stays.
        /// </summary>
        internal bool ProcessRSDelete(SelectedItem920RU5 si)
        {
            lock (_deletedQ)
            if (!_deletedQ.ContainsKey(si.BriravexId))
            {
                log.InfoFormat("ProcessRSDelete::() adding item to delete Q: {0}",
                   si
               );
                _deletedQ.Add(si.BriravexId, new RsDeletedItem(si));
            }
            return false;
        }

        /// <summary>
        /// Posts the delete page with the item's BriravexId and start time in yyyy-MM-dd HH:mm form
        /// without parsing the reply; nothing is sent when canProceedRSRequest rejects the item.
        /// </summary>
        private bool ProcessRSDeleteInternal(SelectedItem920RU5 si)
        {
            log.Info("ProcessRSDeleteInternal() enter");
            bool success = false;
            if (canProceedRSRequest(si))
            {
                IEWorker920RU5 worker = new IEWorker920RU5();
                WebSubmitter920RU5 sub = new WebSubmitter920RU5(TalviVoHelper920RU5.RsBaseURL, OL_DELETE_PAGE);
                sub.AddItem("OlID", si.BriravexId);
                sub.AddItem("Start", FormatSQLDateTime(si.Start));
                log.InfoFormat("ProcessRSDeleteInternal(): {0}",   
                    si
                );
                worker.Post(sub);
            }
            log.Info("ProcessRSDeleteInternal() exit");
            return success;
        }

        /// <summary>
        /// Stops the worker and posts every queued delete at once, on the calling thread. The lock
        /// is held across all the posts, so a concurrent ProcessRSDelete or CancelLMDelete waits
        /// until the queue is empty. Once the worker sees the stop flag it ends, and deletes queued
        /// after that are left unposted.
        /// </summary>
        internal static void ProcessAllPendingDeletes()
        {
            log.Info("ProcessAllPendingDeletes() enter; going to delete all pending items");
            m_StopDeleteThread = true;
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            lock (_deletedQ)
            {
                var itemIds = new List<string>(_deletedQ.Keys);
                RsDeletedItem item;
                foreach (string key in itemIds)
                {
                    item = _deletedQ[key];
                    helper.ProcessRSDeleteInternal(item.Item);
                    _deletedQ.Remove(key);
                }
            }
            log.Info("ProcessAllPendingDeletes() exit");
        }

        /// <summary>
        /// Sends the appointment's ids, recurrence state as its integer value, New or Upd, start,
        /// end and the collected email flags; InplaceEdit is added only for in-place edits, and the
        /// reply is ignored.
        /// </summary>
        private bool ProcessRSNotify(AppointmentItemWrapper920RU5 i, bool inplaceEdit)
        {
            log.Info("ProcessRSNotify() enter");
            bool success = false;
            if (i.IsValid && canProceedRSRequest(i))
            {
                IEWorker920RU5 worker = new IEWorker920RU5();
                WebSubmitter920RU5 sub = new WebSubmitter920RU5(TalviVoHelper920RU5.RsBaseURL, OL_NOTIFY_PAGE);
                sub.AddItem("OlID", i.BriravexEntryID);
                sub.AddItem("SchedID", i.RsSchedId);
                sub.AddItem("RecurrenceState", (int)i.Item.RecurrenceState);
                sub.AddItem("State", i.IsNew ? "New" : "Upd");
                sub.AddItem("Start", TalviVoHelper920RU5.FormatSQLDateTime(i.Item.Start));
                sub.AddItem("End", TalviVoHelper920RU5.FormatSQLDateTime(i.Item.End));
                sub.AddItem("EmailFlags", EmailFlags);
                if (inplaceEdit)
                {
                    sub.AddItem("InplaceEdit", "1");
                }
                worker.Post(sub);
            }
            log.Info("ProcessRSNotify() exit");
            return success;
        }

        #region Outlook Stamp Methods

        /// <summary>
        /// Records the first stamp seen for an entry id and returns true; once a stamp is stored it
        /// returns false and leaves the list alone.
        /// </summary>
        internal static bool InitItemStamp(AppointmentItemWrapper920RU5 i)
        {
            if (!m_StampsList.ContainsKey(i.BriravexEntryID))
            {
                m_StampsList.Add(i.BriravexEntryID, i.GetStamp());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true the first time an entry id is seen and whenever the current stamp differs
        /// from the stored one, which it then replaces; two calls in a row with no change between
        /// give true, then false, for a new item.
        /// </summary>
        internal static bool TriggerStampChanged(AppointmentItemWrapper920RU5 i)
        {
            if (InitItemStamp(i))
            {
                return true;
            }

            string stamp = i.GetStamp();
            if (stamp != m_StampsList[i.BriravexEntryID])
            {
                m_StampsList[i.BriravexEntryID] = stamp;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as TriggerStampChanged but read-only: an unknown entry id counts as
        /// changed, and the stored stamp is left as it is.
        /// </summary>
        internal static bool isStampChanged(AppointmentItemWrapper920RU5 i)
        {
            if (!m_StampsList.ContainsKey(i.BriravexEntryID))
            {
                return true;
            }

            if (i.GetStamp() != m_StampsList[i.BriravexEntryID])
            {
                return true;
            }

            return false;
        }

        #endregion Outlook Stamp Methods

        /// <summary>
        /// Entry point for callers that track the previous response code and whether javascript
        /// fired the event; it stores both in static fields for the duplicate check and discards
        /// the notificationSent result.
        /// </summary>
        internal int HandleResponse(out string page, out int schedId, AppointmentItemWrapper920RU5 item, string buf, bool shouldSave, int prevResponse, bool eventFiredByJavascript)
        {
            bool notificationSent = false;

            // Store flags to determine if we should avoid sending two identical requests
            m_PreviousResponse = prevResponse;
            m_JavaScriptFiredEvent = eventFiredByJavascript;

            return HandleResponse(out page, out schedId, item, buf, shouldSave, ref notificationSent);
        }

        /// <summary>
        /// Cuts the tagged XML block out of the raw reply and loads it, leaving the document empty
        /// when the tag is missing; ParseOutput then applies the key=value part, and the response
        /// code's bits become one combined message box. An empty document gives response 0, page
        /// empty and notificationSent false, so nothing is shown, though the item is still saved
        /// when shouldSave is set.
        /// </summary>
        internal int HandleResponse(out string page, out int schedId, AppointmentItemWrapper920RU5 item, string buf, bool shouldSave, ref bool notificationSent)
        {
            log.Info("HandleResponse: enter");

            XmlDocument doc = new XmlDocument();
            // With no resolver the parser does not fetch external resources named in the reply.
            doc.XmlResolver = null;

            string temp = GetTagValue(DATA_TAG, buf);

            if (!string.IsNullOrEmpty(temp))
            {
                doc.Load(new StringReader(temp));
            }

            int state = ParseOutput(out schedId, item, buf, doc, shouldSave);

            // Read from the name attribute of /RSData/Page; XPath matches element names by exact
            // case, unlike the case-insensitive tag search, and a missing element gives an empty
            // page.
            page = GetAttrValue(doc, "/RSData/Page", "name");

            // form validation occurs during two distinct events:
            // a. an appointment item's "send" event, which triggers validation before allowing the data to be exported
            // b. a javascript-triggered event, which uses the same underlying functionality
            // For reasons above, some notices are only sent out when not resulting from a javascript-triggered event, 
            // yet a notice is sent out on "Send" event which is invisible to the 
            // user. In this case, exact same errors are sent out twice from ASP
            // resulting in duplicate alert popups (since ASP & javascript both send the response to client side Outlook)

            // Note that this is not a problem for errors on pages other than the first page; only the first page
            // will return a double error, and only if the warning was not already queued to be sent to outlook (from
            // the javascript-triggered event)

            bool suppressMessage = false;

            // All five conditions must hold to suppress: the same page as the previous reply, a
            // javascript-fired event, the tabs page, response code ERROR, and the same code as the
            // previous response. Only ERROR and WARNING text is suppressed; the other flags still
            // add their messages.
            if (page == m_PreviousProcessedPage &&
                m_JavaScriptFiredEvent &&
                page == OL_TABS &&
                state == (int)eOLDataState920RU5.ERROR &&
                state == m_PreviousResponse)
            {
                suppressMessage = true;
            }

            // Updated on every reply, so the check above only ever compares with the reply just
            // before this one.
            m_PreviousProcessedPage = page;

            int allMessages = 0;
            MessageBoxIcon icon = MessageBoxIcon.Information;
            StringBuilder msg = new StringBuilder();
            string newline = string.Empty;
            string node = GetNodeValue(doc, "/RSData/Message/Body");
            bool customMessageShown = false;

            // Only the value true, in any letter case, counts; a missing element gives an empty
            // string and so false.
            notificationSent = GetAttrValue(doc, "/RSData/NotificationSent", "value").Equals("true", StringComparison.OrdinalIgnoreCase);

            if (state != 0)
            {
                // The response code is a bit set: each enum value whose bits are in state adds its
                // message once, in the order the enum defines them. Example: a state holding the
                // bits of CATERING_CHANGE and RECUR_CONFLICT shows both texts in one box,
                // separated by a blank line, with the Warning icon.
                foreach (eOLDataState920RU5 st in Enum.GetValues(typeof(eOLDataState920RU5)))
                {
                    int current = (int)st;
                    // allMessages stops an enum value that shares bits with one already handled
                    // from adding a second message; a zero-valued member never matches.
                    if ((allMessages & current) == 0 && (state & current) != 0)
                    {
                        allMessages |= current;
                        switch (st)
                        {
                            case eOLDataState920RU5.PATTERN_CHANGE:
                                icon = GetIcon(icon, MessageBoxIcon.Warning);
                                log.Info("PATTERN_CHANGE state found");
                                msg.Append(newline).Append(Strings.PatternReset);
                                break;
                            case eOLDataState920RU5.NOT_ALL_AVAIL:
                                icon = GetIcon(icon, MessageBoxIcon.Warning);
                                log.Info("NOT_ALL_AVAIL state found");

                                string maxRecurDate = GetAttrValue(doc, "/RSData/Message/Param", OL_KEY_MAX_RECUR_DATE);
                                if (!customMessageShown)
                                {
                                    // The server's Body text is used at most once per reply,
                                    // shared with the ERROR and WARNING case; without a Body the
                                    // standard not-all-available text is added, and a later ERROR
                                    // or WARNING can still add its own text.
                                    if (!string.IsNullOrEmpty(node))
                                    {
                                        string msgToWrite = node;
                                        string formatStr = "{0}";

                                        // With a MaxRecurDate the body becomes the argument of a
                                        // template built from the recurrence warning and the
                                        // end-date warning; bodies 19 and 20 are swapped for the
                                        // matching resource texts, and any other body is passed on
                                        // unchanged.
                                        if (!string.IsNullOrEmpty(maxRecurDate))
                                        {
                                            formatStr = Strings.RecurWarning + TalviVoHelper920RU5.vbCrLf + TalviVoHelper920RU5.vbCrLf + string.Format(Strings.RecurEndDateWarning, maxRecurDate);
                                            switch (node)
                                            {
                                                case "19":
                                                    msgToWrite = Strings.RecurInvalidOption;
                                                    break;
                                                case "20":
                                                    msgToWrite = Strings.RecurInvalidEndDate;
                                                    break;
                                            }
                                        }
                                        customMessageShown = true;

                                        msg.Append(newline).AppendFormat(formatStr, msgToWrite);
                                    }
                                    else
                                    {
                                        msg.Append(newline).Append(Strings.ResourcesNotAllAvailable);
                                    }
                                }
                                break;
                            case eOLDataState920RU5.CATERING_CHANGE:
                                icon = GetIcon(icon, MessageBoxIcon.Warning);
                                log.Info("CATERING_CHANGE state found");
                                msg.Append(newline).Append(Strings.CateringChange);
                                break;
                            case eOLDataState920RU5.CATERING_CHANGE_RECUR:
                                icon = GetIcon(icon, MessageBoxIcon.Warning);
                                log.Info("CATERING_CHANGE_RECUR state found");
                                msg.Append(newline).Append(Strings.CateringChangeRecur);
                                break;
                            case eOLDataState920RU5.ERROR:
                            case eOLDataState920RU5.WARNING:
                                // ERROR sets the Error icon and WARNING at least Warning. If no
                                // earlier case used the Body it is added now; with no Body the
                                // manual-verification text is added instead, and if the Body was
                                // already used nothing more is added.
                                if (!suppressMessage)
                                {
                                    log.InfoFormat("{2} state found with{0} custom message{1}",
                                        string.IsNullOrEmpty(node) ? "out" : string.Empty,
                                        string.IsNullOrEmpty(node) ? string.Empty : ": " + node,
                                        st == eOLDataState920RU5.ERROR ? "ERROR" : "WARNING");

                                    icon = GetIcon(icon, st == eOLDataState920RU5.ERROR ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
                                    if (!customMessageShown)
                                    {
                                        if (!string.IsNullOrEmpty(node))
                                        {
                                            customMessageShown = true;
                                            msg.Append(newline).Append(node);
                                        }
                                        else
                                        {
                                            msg.Append(newline).Append(Strings.ManualVerification);
                                        }
                                    }
                                }
                                break;
                            case eOLDataState920RU5.RECUR_CONFLICT:
                                icon = GetIcon(icon, MessageBoxIcon.Warning);
                                log.Info("RECUR_CONFLICT state found");
                                msg.Append(newline).Append(Strings.RecurConflict);
                                break;

                            // Shown at once in its own Information box, before the combined
                            // message, and it does not change the combined icon.
                            case eOLDataState920RU5.UDF_POPUP:
                                log.Info("UDF_POPUP state found");
                                ShowMessage(GetNodeValue(doc, "/RSData/PopupMessage"), item, MessageBoxIcon.Information);
                                break;
                        }
                        // Set after every matched bit, even when that case added no text, so each
                        // later message starts after a blank line.
                        newline = "\r\n\r\n";
                    }
                }
            }
            // ShowMessage shows nothing when no text was gathered, so a reply with only UDF_POPUP
            // or a suppressed error produces no second box.
            ShowMessage(msg.ToString(), item, icon);

            // Saving happens after the combined message box is closed, because MessageBox.Show
            // blocks until the user answers.
            if (shouldSave)
            {
                item.Save();
            }

            log.InfoFormat("HandleResponse: exit; page was '{0}'", page);
            return state;
        }

        /// <summary>
        /// Each literal backslash followed by n in the server text becomes a real line break, so
        /// text sent with that sequence between two lines shows on two lines.
        /// </summary>
        private void ShowMessage(string msg, AppointmentItemWrapper920RU5 item, MessageBoxIcon icon)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                log.Info("will show alert to user");
                MessageBox.Show(msg.ToString().Replace("\\n", "\n"), Strings.AppTitle, MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// MessageBoxIcon values are Error 16, Warning 48 and Information 64, so keeping the
        /// smaller value keeps the more severe icon. Example: Information then Warning gives
        /// Warning, and a Warning after Error stays Error.
        /// </summary>
        private MessageBoxIcon GetIcon(MessageBoxIcon current, MessageBoxIcon requested)
        {
            return current <= requested ? current : requested;
        }

        #region parsing methods

        /// <summary>
        /// parses the Cache.asp output, determining if the user needs to be alerted and setting items 
        /// in the form to what ASP / Cache.asp tells us they should be.
        /// </summary>
        /// <param name="buf">the output of BRIRAVEX Cache.asp</param>
        private int ParseOutput(out int schedId, AppointmentItemWrapper920RU5 i, string buf, XmlDocument xdoc, bool shouldSave)
        {
            log.Info("ParseOutput() enter");

            // Reads the response code and email flags from the XML part, then every other setting
            // from the key=value part of the same raw buffer.
            int response = GetResponse(xdoc);
            HandleEmailFlags(xdoc);
            bool skip = GetValue(TalviVoHelper920RU5.OL_KEY_SKIP, buf) == "1";

            // SchedID needed for location tracking
            if (int.TryParse(GetValue(TalviVoHelper920RU5.OL_KEY_SCHEDID, buf), out schedId))
            {
                i.RsSchedId = schedId;
            }

            //Attendee management
            string generatedLocation = GetValue(TalviVoHelper920RU5.OL_KEY_LOCATION, TalviVoHelper920RU5.OL_KEY_DELIM, buf);

            // These two options are not available on all customer dbs, so we use a string comparison since
            // there is no other way to detect if these keys are actually set to acceptable values.
            bool overwriteLocation = GetValue(TalviVoHelper920RU5.OL_KEY_LOCWRITE, buf) == "True";
            bool allowMergeLocation = GetValue(TalviVoHelper920RU5.OL_KEY_ALLOW_MERGE_LOCATION, buf) == "1";
            string textDelimiter = GetValue(TalviVoHelper920RU5.OL_KEY_TEXT_DELIMITER, TalviVoHelper920RU5.OL_KEY_DELIM, buf); //trimmed with OL_KEY_DELIM

            string attendeeList = GetValue(TalviVoHelper920RU5.OL_KEY_SMART_ATTENDEE_ADD, buf);
            string removeAttendeeList = GetValue(TalviVoHelper920RU5.OL_KEY_SMART_ATTENDEE_REMOVE, buf);

            // Only alter the item if instructed to do so by ASP
            if (!skip)
            {
                // The location is touched only when writing is on; with merging on, the generated
                // text is placed between the user's delimiters instead of replacing the whole
                // location.
                if (overwriteLocation)
                {
                    if (allowMergeLocation)
                    {
                        log.InfoFormat("ParseOutput() {0} = {1}", TalviVoHelper920RU5.OL_KEY_ALLOW_MERGE_LOCATION, allowMergeLocation);
                        log.InfoFormat("ParseOutput() {0} = {1}", TalviVoHelper920RU5.OL_KEY_TEXT_DELIMITER, textDelimiter);
                        generatedLocation = ParseLocation(i.Item.Location, generatedLocation, textDelimiter);
                    }

                    // Skipped when the value already matches, so an unchanged location is not
                    // written back.
                    if (i.Location != generatedLocation)
                    {
                        // OPT-18985: Random unknown causes of location generating delimiters that never get added/removed (infinite delim growth)
                        // this handles that
                        if (string.IsNullOrEmpty(generatedLocation) && !string.IsNullOrEmpty(i.Location) && !string.IsNullOrEmpty(textDelimiter))
                        {
                            // When nothing was generated but the current location has text and a
                            // delimiter is known, only the generated section and its delimiters
                            // are cut out instead of clearing the location. Example: with
                            // delimiter |, Lobby |Room 5| x becomes Lobby  x.
                            generatedLocation = RemoveGeneratedLocationText(i.Location, textDelimiter);
                        }
                        log.InfoFormat("ParseOutput() setting Appointment.Location to {0}", generatedLocation);
                        i.Location = generatedLocation;
                    }
                }

                // Must come before Manual Add & Auto Add in case of a conflict (can't remove someone after you add them back!)
                if (!string.IsNullOrEmpty(removeAttendeeList))
                {
                    // semicolon delimited list of email addresses to remove
                    List<string> removeAttendees = removeAttendeeList.Split(TalviVoHelper920RU5.OL_KEY_SMART_ATTENDEE_DELIMITER).ToList<string>();
                    // Each address is looked up by name in Recipients and removed by its index;
                    // addresses not on the item are skipped.
                    int removeIndex = -1;
                    foreach (string email in removeAttendees)
                    {
                        if (i.Item.Recipients[email] != null)
                        {
                            removeIndex = i.Item.Recipients[email].Index;
                            if (removeIndex >= 0)
                                i.Item.Recipients.Remove(removeIndex);
                        }
                    }
                }

                // Check if we have a new list of attendees from BRIRAVEX in Cache.asp
                // attendeeList will be null if the user unchecked the box, so we don't need
                // actually attendeeList == false check
                if (!string.IsNullOrEmpty(attendeeList))
                {
                    // semicolon delimited list of email addresses to add
                    List<string> attendees = attendeeList.Split(TalviVoHelper920RU5.OL_KEY_SMART_ATTENDEE_DELIMITER).ToList<string>();
                    if (attendees.Count > 0)
                    {
                        // Add any new items from BRIRAVEX that the Outlook user doesn't have in their list
                        foreach (string email in attendees)
                        {
                            // Only addresses not already on the item are added, so a repeated list
                            // does not duplicate recipients, and adding any one turns the
                            // appointment into a meeting.
                            if (i.Item.Recipients[email] == null)
                            {
                                i.Item.Recipients.Add(email);

                                // Auto-set the user's Outlook item to meeting status when any attendees added
                                if (i.Item.MeetingStatus != Outlook.OlMeetingStatus.olMeeting)
                                {
                                    i.Item.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                                }
                            }
                        }
                    }
                }

                int childSchedId;
                // On the ProcessRSEdit path the stamp was stored just before posting, so the child
                // id is taken there only when the stamp has changed since then.
                if (schedId != 0 && isStampChanged(i))
                {
                    if (int.TryParse(GetValue(TalviVoHelper920RU5.OL_KEY_CHILD_SCHED_ID, buf), out childSchedId))
                    {
                        i.RsChildSchedId = childSchedId;
                        log.InfoFormat("ParseOutput: ChildSchedId = {0}", childSchedId);
                    }
                }
            }
            log.InfoFormat("ParseOutput: schedId = {0}", schedId);
            log.InfoFormat("ParseOutput: response = {0}", response);
            log.InfoFormat("ParseOutput: overwriteLocation = {0}", overwriteLocation);
            log.InfoFormat("ParseOutput: location = {0}", generatedLocation);
            log.Info("ParseOutput() exit");
            return response;
        }

        /// <summary>
        /// True when both the opening and the closing tag appear, matched without regard to letter
        /// case.
        /// </summary>
        internal static bool HasTag(string tagName, string buf)
        {
            int pos1, pos2;
            return TalviVoHelper920RU5.GetTagPositions(tagName, buf, out pos1, out pos2);
        }

        /// <summary>
        /// Returns the start of the opening tag and a length reaching to the end of the closing
        /// tag, so a cut includes both tags; the closing tag is searched from the buffer's start.
        /// Example: for tag rsdata in ab&lt;rsdata&gt;x&lt;/rsdata&gt;, start is 2 and length is
        /// 18. Both stay -1 when the buffer is empty or the opening tag is missing.
        /// </summary>
        private static bool GetTagPositions(string tagName, string buf, out int start, out int length)
        {
            bool hasTag = false;
            start = -1;
            length = -1;

            if (!string.IsNullOrEmpty(buf))
            {
                string openTag = "<" + tagName + ">";
                string closeTag = "</" + tagName + ">";

                start = buf.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);

                if (start != -1)
                {
                    int end = buf.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase);
                    hasTag = end != -1;
                    length = end + closeTag.Length - start;
                }
            }

            return hasTag;
        }

        /// <summary>
        /// Returns null when either tag is missing, which leaves HandleResponse with an empty
        /// document.
        /// </summary>
        private string GetTagValue(string tagName, string buf)
        {
            string res = null;
            int pos1, pos2;
            if (TalviVoHelper920RU5.GetTagPositions(tagName, buf, out pos1, out pos2))
            {
                res = buf.Substring(pos1, pos2);
            }
            return res;
        }

        /// <summary>
        /// Keeps the user's text outside the delimiters and puts the generated text between them,
        /// trimmed so the result stays within 255 characters. Example with delimiter | and
        /// generated Room 5: Lobby |Old| x becomes Lobby |Room 5| x, and Lobby becomes Lobby|Room
        /// 5|. An empty generated value leaves || which is removed, giving Lobby  x, and an empty
        /// result is returned as null.
        /// </summary>
        private string ParseLocation(string location, string generatedLocation, string delim)
        {
            log.InfoFormat("ParseLocation() enter; params: itemLocation = '{0}', generatedLocation = '{1}', delim = '{2}'",
                location, generatedLocation, delim);

            string output = RemoveGeneratedLocationText(location, delim, false);

            string loc = generatedLocation;
            // output still holds the three-character "{0}", so the trimmed result is at most 252
            // characters. A 200-character template leaves 55 characters for the generated text; a
            // template of 255 or more keeps none. The user's text may hold braces, so the
            // placeholder is replaced rather than formatted.
            if (output.Length + loc.Length > 255)
            {
                loc = loc.Substring(0, Math.Max(0, 255 - output.Length));
            }
            output = output.Replace("{0}", loc).Replace(delim + delim, string.Empty);

            log.InfoFormat("ParseLocation() exit - result = '{0}'", output);
            return string.IsNullOrEmpty(output) ? null : output;
        }

        private string RemoveGeneratedLocationText(string location, string delim)
        {
            return RemoveGeneratedLocationText(location, delim, true);
        }

        /// <summary>
        /// Replaces the first two delimiters and the text between them with either nothing or the
        /// template delimiter, {0}, delimiter; with one delimiter everything from it on is
        /// replaced, with none the template is appended, and an empty location becomes just the
        /// template. Example: Lobby |Old| x with delimiter | and the template gives Lobby |{0}| x.
        /// </summary>
        private string RemoveGeneratedLocationText(string location, string delim, bool stripDelim)
        {
            string formatStr = stripDelim ? string.Empty : delim + "{0}" + delim;

            string res = location;

            log.InfoFormat("RemoveGeneratedLocationText() enter; params: itemLocation = '{0}', delim = '{1}', strip = {2}", location, delim, stripDelim);
            if (!string.IsNullOrEmpty(location))
            {
                int pos1 = location.IndexOf(delim);
                int pos2 = location.IndexOf(delim, pos1 + delim.Length);

                if (pos1 > -1)
                {
                    res = location.Substring(0, pos1) + formatStr;
                    if (pos2 > -1)
                    {
                        res += location.Substring(pos2 + delim.Length);
                    }
                }
                else
                {
                    res += formatStr;
                }
            }
            else
            {
                res = formatStr;
            }

            log.InfoFormat("RemoveGeneratedLocationText() exit - result = '{0}'", res);
            return res;
        }

        /// <summary>
        /// A missing Response element or non-numeric code gives 0, which HandleResponse treats as
        /// nothing to report.
        /// </summary>
        private int GetResponse(XmlDocument doc)
        {
            int res = 0;
            int.TryParse(GetAttrValue(doc, "/RSData/Response", "code"), out res);
            return res;
        }

        private string GetValue(string key, string buf)
        {
            return GetValue(key, TalviVoHelper920RU5.vbCrLf, buf);
        }

        /// <summary>
        /// Finds the first key= anywhere in the buffer and returns the text up to the next
        /// delimiter after it. Example: for OL_SchedID in a buffer holding OL_SchedID=42 and then
        /// CRLF, the result is 42. Returns null when the buffer is empty, the key is absent or no
        /// delimiter follows.
        /// </summary>
        private string GetValue(string key, string delim, string buf)
        {
            log.InfoFormat("GetValue() enter: key = {0}; string.IsNullOrEmpty(buf) ? {1}; (delim == vbCrLf) ? {2}",
                key, string.IsNullOrEmpty(buf), delim == vbCrLf);

            string res = null;
            if (!string.IsNullOrEmpty(buf))
            {
                int pos1 = buf.IndexOf(key + "=");
                log.InfoFormat("pos1 = {0}", pos1);

                if (pos1 >= 0)
                {
                    pos1 += key.Length + "=".Length;
                    int pos2 = buf.IndexOf(delim, pos1);

                    log.InfoFormat("pos1 = {0}; pos2 = {1}", pos1, pos2);
                    if (pos2 > 0)
                    {
                        res = buf.Substring(pos1, pos2 - pos1);
                    }
                }
            }

            log.InfoFormat("GetValue() exit - result = '{0}'", res);
            return res;
        }

        #endregion

        /// <summary>
        /// Per-instance flags from the latest replies; ProcessRSEdit clears them after each post,
        /// and a non-empty set forces the next edit to post even with an unchanged stamp.
        /// </summary>
        private Dictionary<string, string> m_EmailFlags = new Dictionary<string, string>();
        internal Dictionary<string, string> EmailFlags { get { return m_EmailFlags; } }

        /// <summary>
        /// Copies every EmailFlag element that has both a key and a value; a later flag with the
        /// same key overwrites an earlier one, and flags from earlier replies stay until cleared.
        /// </summary>
        private void HandleEmailFlags(XmlDocument doc)
        {
            foreach (XmlNode emailFlag in doc.SelectNodes("/RSData/EmailFlags/EmailFlag"))
            {
                string key = GetAttrValue(emailFlag, "key");
                string value = GetAttrValue(emailFlag, "value");
                if (key != null && value != null)
                {
                    if (m_EmailFlags.ContainsKey(key))
                    {
                        m_EmailFlags[key] = value;
                    }
                    else
                    {
                        m_EmailFlags.Add(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Gives an empty string when the element is missing but null when it exists without the
        /// attribute.
        /// </summary>
        private string GetAttrValue(XmlDocument doc, string xpath, string attrName)
        {
            string result = string.Empty;
            XmlNode node = doc.SelectSingleNode(xpath);
            if (node != null)
            {
                result = GetAttrValue(node, attrName);
            }
            return result;
        }

        /// <summary>
        /// When the element's first child is a CDATA section its raw text is returned, otherwise
        /// the combined text of all descendants; an element with no children gives its Value, which
        /// is null for elements.
        /// </summary>
        private string GetNodeValue(XmlDocument doc, string xpath)
        {
            string result = string.Empty;
            XmlNode node = doc.SelectSingleNode(xpath);
            if (node != null)
            {
                if (node.ChildNodes.Count > 0)
                {
                    XmlNode child = node.ChildNodes[0];

                    result = child is XmlCDataSection ? child.Value : node.InnerText;
                }
                else
                {
                    result = node.Value;
                }
            }
            return result;
        }

        private string GetAttrValue(XmlNode node, string attrName)
        {
            string res = null;
            XmlAttribute attr = node.Attributes[attrName];
            if (attr != null)
            {
                res = attr.Value;
            }
            return res;
        }

        #region Debug Methods
        /// <summary>
        /// Logs, for diagnosis, the meeting-type named property read through PropertyAccessor, the
        /// meeting status with the derived guest flag, and every item property.
        /// </summary>
        internal static void DumpItemProperties(AppointmentItemWrapper920RU5 i)
        {
            // THIS IS WHAT NORMALLY IDENTIFIES As A LIVE MEETING, but isn't always correct for guests.
            using (ComWrapper920RU5<Outlook.ItemProperties> myProps = new ComWrapper920RU5<Outlook.ItemProperties>(i.Item.ItemProperties))
            {
                Outlook.PropertyAccessor accessor = i.Item.PropertyAccessor;
                log.InfoFormat("PidLidMeetingType, dispidMeetingType = {0}", 
                    accessor.GetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00260003"));

                // The item is logged as a guest when MeetingStatus is above olMeeting, that is, a
                // received or canceled state.
                log.InfoFormat("MeetingStatus = {0} => IsGuest ? {1}", 
                    i.Item.MeetingStatus, 
                    i.Item.MeetingStatus > Outlook.OlMeetingStatus.olMeeting);
                
                log.Info(DumpItemProperties(myProps));
            }
        }

        /// <summary>
        /// Walks indexes 0 to Count-1 and releases each property through its wrapper; a name or
        /// value that cannot be read keeps the text [Unknown], so one failing property does not
        /// stop the dump.
        /// </summary>
        internal static string DumpItemProperties(ComWrapper920RU5<Outlook.ItemProperties> props)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < props.Item.Count; i++)
            {
                using (ComWrapper920RU5<Outlook.ItemProperty> val = new ComWrapper920RU5<Outlook.ItemProperty>(props.Item[i]))
                {
                    string name = "[Unknown]";
                    object value = name;
                    try
                    {
                        name = val.Item.Name;
                    }
                    catch (Exception ex)
                    {} // intentionally empty, we want to remain silent

                    try
                    {
                        value = val.Item.Value;
                    }
                    catch (Exception ex)
                    { } // intentionally empty, we want to remain silent
                    
                    sb.Append(TalviVoHelper920RU5.DumpNameValuePair(name, value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same dump as for item properties, but walks indexes 1 to Count.
        /// </summary>
        internal static string DumpUserProperties(ComWrapper920RU5<Outlook.UserProperties> props)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= props.Item.Count; i++)
            {
                using (ComWrapper920RU5<Outlook.UserProperty> val = new ComWrapper920RU5<Outlook.UserProperty>(props.Item[i]))
                {
                    string name = "[Unknown]";
                    object value = name;
                    try
                    {
                        name = val.Item.Name;
                    }
                    catch (Exception ex) { } // intentionally empty, we want to remain silent

                    try
                    {
                        value = val.Item.Value;
                    }
                    catch (Exception ex) { } // intentionally empty, we want to remain silent
                    
                    sb.Append(TalviVoHelper920RU5.DumpNameValuePair(name,value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each pair becomes name = 'value'; followed by CRLF, so the dump reads one property per
        /// line.
        /// </summary>
        private static string DumpNameValuePair(string name, object value)
        {
            return string.Format("{0} = '{1}';{2}", name, value, TalviVoHelper920RU5.vbCrLf);
        }
        #endregion
        #endregion
        #endregion
        #region Dispose
        /// <summary>
        /// Releases nothing; it only suppresses finalization, so the using blocks in the worker and
        /// in ProcessAllPendingDeletes just end here.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
        ~TalviVoHelper920RU5()
        {
        }
        #endregion
    }
}
