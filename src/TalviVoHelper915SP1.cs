namespace TalviVo
{
  #region Namespaces

  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Text;
  using System.Windows.Forms;
  using System.Xml;
  using System.IO;
  using log4net;
  using Microsoft.Win32;
  using Outlook = Microsoft.Office.Interop.Outlook;

  #endregion

  /// <summary>
  ///   This class provide Outlook and RS Online Editor synchronization
  ///   0.1 out of the box event-based approach
  ///   0.2 stampton based approach
  /// </summary>
  internal class TalviVoHelper915SP1 : IDisposable
  {
    #region Constants

    #region Local vs Hosted Outlook Editor
    internal const string vbCrLf = "\r\n";

    internal const string PAGE_SUFFIX = ".asp";
    internal const string OL_KEY_SKIP = "OL_Skip";
    internal const string OL_KEY_SCHEDID = "OL_SchedID";
    internal const string OL_KEY_LOCATION = "OL_Location";
    internal const string OL_KEY_DELIM = "`~";
    internal const string OL_KEY_LOCWRITE = "OL_LocWrite";
    internal const string OL_KEY_ALLOW_MERGE_LOCATION = "OL_AllowMergeLocation";
    internal const string OL_KEY_TEXT_DELIMITER = "OL_TextDelimiter";
    internal const string OL_KEY_CHILD_SCHED_ID = "OL_Child_SchedID";
    internal const string OL_KEY_MAX_RECUR_DATE = "MaxRecurDate";
    internal const string OL_KEY_WARNING_MESSAGE = "WarningMessage";
    internal const string OL_SERVICE_TAB = "OL_ServiceTab";
    internal const string OL_EMAIL_FLAGS = "OL_EmailFlags";
    internal const string DATA_TAG = "rsdata";

    internal const string OL_DISPLAY = "OutlookDisplay";
    internal const string OL_UPDATE = "OutlookUpdate";
    internal const string OL_ATTENDEE = "OutlookAttendee";
    internal const string OL_SAVE_RECUR = "OutlookSaveRecur";
    internal const string OL_NOTIFY = "OutlookNotify";
    internal const string OL_DELETE = "OutlookDelete";
    internal const string OL_LOGIN = "Login";
    internal const string OL_CHECK_RECUR_CONFLICTS = "OutlookCheckRecurConflicts";

    internal const string OL_ATTENDEE_PAGE = OL_ATTENDEE + PAGE_SUFFIX;
    internal const string OL_DISPLAY_PAGE = OL_DISPLAY + PAGE_SUFFIX;
    internal const string OL_UPDATE_PAGE = OL_UPDATE + PAGE_SUFFIX;
    internal const string OL_SAVE_RECUR_PAGE = OL_SAVE_RECUR + PAGE_SUFFIX;
    internal const string OL_NOTIFY_PAGE = OL_NOTIFY + PAGE_SUFFIX;
    internal const string OL_DELETE_PAGE = OL_DELETE + PAGE_SUFFIX;
    internal const string OL_LOGIN_PAGE = OL_LOGIN + PAGE_SUFFIX;
    internal const string OL_CHECK_RECUR_CONFLICTS_PAGE = OL_CHECK_RECUR_CONFLICTS + PAGE_SUFFIX;

    #endregion


    private const string TALVIVO_REGISTRY_KEY = @"SOFTWARE\AlvaVex\BRIRAVEX";
    private const string TALVIVO_6432_REGISTRY_KEY = @"SOFTWARE\Wow6432Node\AlvaVex\BRIRAVEX";
    private const string TALVIVO_URL_SUBKEY = @"RsBaseURL";
    private const string TALVIVO_RSATTENDEE_SUBKEY = @"RsAttendeeName";
    private const string TALVIVO_REQUEST_TIMEOUT_SUBKEY = @"RequestTimeout";
    private const int DEFAULT_REQUEST_TIMEOUT = 60000;
    #endregion

    #region Members

    private readonly Dictionary<string, string> m_EmailFlags = new Dictionary<string, string>();
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger (typeof (TalviVoHelper915SP1));

    private static readonly string m_RsAttendeeName	;
    private static readonly string m_RsBaseURL;
    private static int? m_RequestTimeout;

    private static Dictionary<string, string> m_StampsList;

    #endregion

    #region Constructors

    /// <summary>
    ///   Initializes static members of the <see cref = "TalviVoHelper915SP1" /> class.
    /// </summary>
    static TalviVoHelper915SP1 ()
    {
      m_RsAttendeeName = null;
      m_RsBaseURL = null;
      m_StampsList = new Dictionary<string, string> ();

      // Registry values are read once per process, so changes need a restart. A missing key leaves
      // these null, and RsBaseURLValid then returns false.
      m_RsAttendeeName = GetBRIRAVEXRegistryKeyValue (TALVIVO_RSATTENDEE_SUBKEY);
      m_RsBaseURL = GetBRIRAVEXRegistryKeyValue (TALVIVO_URL_SUBKEY);

      if (!m_RequestTimeout.HasValue)
      {
        string strTimeout = GetBRIRAVEXRegistryKeyValue (TALVIVO_REQUEST_TIMEOUT_SUBKEY);
        int t;
        // A missing or non-numeric timeout falls back to 60000.
        m_RequestTimeout = int.TryParse (strTimeout, out t) ? t : DEFAULT_REQUEST_TIMEOUT;
      }
    }

    /// <summary>
    ///   Initializes a new instance of the <see cref = "TalviVoHelper915SP1" /> class.
    /// </summary>
    public TalviVoHelper915SP1 ()
    {
    }

    /// <summary>
    ///   Finalizes an instance of the <see cref = "TalviVoHelper915SP1" /> class.
    /// </summary>
    ~TalviVoHelper915SP1 ()
    {
    }

    #endregion

    #region Common Methods

    #region Misc Helpers

    /// <summary>
    ///   Disposes this instance.
    /// </summary>
    public void Dispose()
    {
      // There is nothing to release, so this only stops the empty finalizer from running.
      System.GC.SuppressFinalize (this);
    }

    #endregion

    #endregion

    #region Public Properties

    #region BRIRAVEX Registry Members

    /// <summary>
    ///   Gets the rs attendee name.
    /// </summary>
    /// <value>The rs attendee name.</value>
    internal static string RsAttendeeName
    {
      get { return m_RsAttendeeName; }
    }

    /// <summary>
    ///   Gets the RS base URL.
    /// </summary>
    /// <value>The rs base URL.</value>
    internal static string RsBaseURL
    {
      get { return m_RsBaseURL; }
    }

    internal static int RequestTimeout
    {
      get { return m_RequestTimeout.Value; }
    }

    #endregion

    /// <summary>
    /// Gets a value indicating whether [rs base URL valid].
    /// </summary>
    /// <value><c>true</c> if [rs base URL valid]; otherwise, <c>false</c>.</value>
    internal static bool RsBaseURLValid
    {
      get { return !string.IsNullOrEmpty (RsBaseURL); }
    }

    #region Date/Time Helper methods

    /// <summary>
    ///   Formats the SQL date.
    /// </summary>
    /// <param name = "dateTime">The date time.</param>
    /// <returns></returns>
    internal static string FormatSQLDate (DateTime dateTime)
    {
      // Month, day, hour and minute are zero-padded, and the year is not. Seconds are dropped and
      // no time zone conversion is made. For example, 9:07 becomes "09:07".
      return new StringBuilder("")
        .Append (dateTime.Year)
        .Append ("-")
        .Append (dateTime.Month.ToString ("00"))
        .Append ("-")
        .Append (dateTime.Day.ToString ("00"))
        .ToString ();
    }

    /// <summary>
    ///   Formats the SQL time.
    /// </summary>
    /// <param name = "dateTime">The date time.</param>
    /// <returns></returns>
    internal static string FormatSQLTime (DateTime dateTime)
    {
      return new StringBuilder("")
        .Append (dateTime.Hour.ToString ("00"))
        .Append (":")
        .Append (dateTime.Minute.ToString ("00"))
        .ToString ();
    }

    /// <summary>
    ///   Formats the SQL date time.
    /// </summary>
    /// <param name = "dateTime">The date time.</param>
    /// <returns></returns>
    internal static string FormatSQLDateTime (DateTime dateTime)
    {
      return new StringBuilder("")
        .Append (FormatSQLDate (dateTime))
        .Append (" ")
        .Append (FormatSQLTime (dateTime))
        .ToString ();
    }
    #endregion

    #endregion

    #region Public Properties

    internal Dictionary<string, string> EmailFlags
    {
      get { return m_EmailFlags; }
    }
    #endregion

    #region UDF Change Helper Methods
    /// <summary>
    /// Internal static method to determine if a RootStock Appointment needs to be generated or updated
    /// </summary>
    /// <param name="i">The AppointmentItemWrapper920RU5</param>
    /// <returns>True if Appointment needs to be generated or updated else False</returns>
    internal static bool canProceedRSRequest (AppointmentItemWrapper920RU5 i)
    {
      return canProceedRSRequest (new SelectedItem920RU5 (i));
    }

    /// <summary>
    /// Internal static method to determine if a RootStock Appointment needs to be generated or updated
    /// </summary>
    /// <param name="i">The SelectedItem</param>
    /// <returns>True if Appointment needs to be generated or updated else False</returns>
    internal static bool canProceedRSRequest (SelectedItem920RU5 i)
    {
      // An item qualifies only when it was not opened by a guest, has an BriravexId, and has been
      // saved before.
      bool retVal = !i.OpenedByGuest && !string.IsNullOrEmpty (i.BriravexId) && i.SavedBefore;

      log.InfoFormat ("canProceedRSRequest:: olid = {0}, RsSchedId = {1}, OpenedByGuest = {2} will proceed ? {3}"
        , i.BriravexId, i.RsSchedId, i.OpenedByGuest, retVal);

      return retVal;
    }
    #endregion

    #region Helper Methods

    #region BRIRAVEX Registry Helpers
    /// <summary>
    ///   Gets the briravex registry key.
    /// </summary>
    /// <param name = "root">The root.</param>
    /// <returns></returns>
    internal static RegistryKey GetBRIRAVEXRegistryKey (RegistryKey root)
    {
      return GetBRIRAVEXRegistryKey (root, false);
    }

    /// <summary>
    ///   Gets the briravex registry key.
    /// </summary>
    /// <param name = "root">The root registry key.</param>
    /// <param name = "writable">if set to <c>true</c> [writable].</param>
    /// <returns>Registry sub key for root.</returns>
    internal static RegistryKey GetBRIRAVEXRegistryKey (RegistryKey root, bool writable)
    {
      RegistryKey key = root.OpenSubKey (TALVIVO_REGISTRY_KEY, writable);

      if (key == null)
      {
        // Problem, could be on 64 bit with process still building in x86           
        log.Info ("Unable to get Alvavex Node, trying Wow6432Node");
        // The fallback always looks under HKEY_LOCAL_MACHINE, whatever root was passed in.
        key = Registry.LocalMachine.OpenSubKey (TALVIVO_6432_REGISTRY_KEY, writable);
      }

      return key;
    }

    /// <summary>
    ///   Gets the specified key from the TALVIVO registry key parent on the local_machine root.
    /// </summary>
    /// <param name = "key">The key.</param>
    /// <returns>Value of specified key; null if not found.</returns>
    internal static string GetBRIRAVEXRegistryKeyValue (string key)
    {
      string retVal = null;
      RegistryKey rkey = GetBRIRAVEXRegistryKey (Registry.LocalMachine);

      if (rkey != null)
      {
        log.Info ("Alvavex Node found.");

        try
        {
          // A value stored as a non-string type fails this cast, shows a message box, and yields
          // null.
          retVal = (string)rkey.GetValue (key);
        }
        catch (Exception e)
        {
          MessageBox.Show ("Reading registry: " + e.Message);
          log.Error ("Reading registry: ", e);
        }
        finally
        {
          rkey.Close ();
        }
      }
      else
      {
        log.Error ("AlvaVex Node was not found in the registry");
      }

      return retVal;
    }
    #endregion

    #region BRIRAVEX URL Handshake/Parse Helpers
    /// <summary>
    ///   Process BRIRAVEX edit/update request
    /// </summary>
    /// <param name = "i">an instance of <see cref = "AppointmentItemWrapper920RU5" />.</param>
    /// <param name = "shouldSave"><c>true</c> if should save; otherwise, <c>false</c>.</param>
    ///   <param name = "inplaceEdit"><c>true</c> if inplace editing; otherwise, <c>false</c>.</param>
    internal bool ProcessRSEdit (AppointmentItemWrapper920RU5 i, bool shouldSave, bool inplaceEdit)
    {
      log.Info ("ProcessRSEdit() enter");
      bool retVal = false;
      bool recurResponse = false;

      // Scheduling is requested if all the following conditions are true
      // an OL appointment
      // created in Item's screen, NOT as some other RS object's child object

      if (i.IsValid)
      {
        if (canProceedRSRequest (i))
        {
          // TriggerStampChanged runs first and records the new stamp before anything is posted. A
          // later call with the same stamp therefore counts as unchanged. Pending email flags from
          // an earlier reply force a round trip even when the stamp is unchanged.
          if (TriggerStampChanged (i) || m_EmailFlags.Count > 0)
          {
            log.Info ("ProcessRSEdit:: something changed, going to update");

            IEWorker920RU5 w = new IEWorker920RU5 ();
            string page;
            int schedId;
            WebSubmitter920RU5 q = null;
            // For a recurring item, the recurrence page is posted before the update page. Its
            // reply supplies the schedule ID, and it reports whether the server already sent the
            // notification.
            if (i.Item.IsRecurring)
            {
              q = i.GetQuery (new WebSubmitter920RU5 (RsBaseURL, OL_SAVE_RECUR_PAGE));
              q.AddItem ("DisplayAllErrors", true);
              // This reply is never saved here. Saving, when requested, happens after the update
              // reply.
              HandleResponse (out page, out schedId, i, w.Post (q), false, ref recurResponse);
            }
            q = i.GetQuery (new WebSubmitter920RU5 (RsBaseURL, OL_UPDATE_PAGE));
            q.AddItem ("DisplayAllErrors", true);
            HandleResponse (out page, out schedId, i, w.Post (q), shouldSave);

            // The notify page is posted only when the recurrence reply did not report a
            // notification as sent. For a non-recurring item it is always posted.
            if (!recurResponse)
            {
              ProcessRSNotify (i, inplaceEdit);
            }

            // Flags are cleared only after the notify post, because that post carries them.
            m_EmailFlags.Clear ();
          }
          else
          {
            log.Info ("ProcessRSEdit:: nothing changed.");
          }
        }
      }

      log.Info ("ProcessRSEdit() exit");
      return retVal;
    }

    /// <summary>
    ///   Process BRIRAVEX delete request
    /// </summary>
    /// <param name = "si">an instance of <see cref = "SelectedItem920RU5" />.</param>
    internal bool ProcessRSDelete (SelectedItem920RU5 si)
    {
      log.Info ("ProcessRSDelete() enter");
      bool retVal = false;

      // Don't proceed if schedid = 0 or state has CollectionFromAttendeeSite
      if (canProceedRSRequest (si))
      {
        IEWorker920RU5 o = new IEWorker920RU5 ();
        WebSubmitter920RU5 q = new WebSubmitter920RU5 (RsBaseURL, OL_DELETE_PAGE);
        q.AddItem ("OlID", si.BriravexId);
        // The occurrence is identified by its start, so deleting a single instance of a series
        // sends that instance's start. The reply is not examined.
        q.AddItem ("Start", FormatSQLDateTime (si.Start));

        log.InfoFormat ("ProcessRSDelete(): {0}", si);
        o.Post (q);
      }

      log.Info ("ProcessRSDelete() exit");
      return retVal;
    }

    /// <summary>
    /// Process notification request to BRIRAVEX
    /// </summary>
    /// <param name="i">an instance of <see cref="AppointmentItemWrapper920RU5" /> wrapper.</param>
    ///   <param name="inplaceEdit"><c>true</c> if inplace editing; otherwise, <c>false</c>.</param>
    /// <returns>false</returns>
    private bool ProcessRSNotify(AppointmentItemWrapper920RU5 i, bool inplaceEdit)
    {
      log.Info("ProcessRSNotify() enter");
      bool retVal = false;

      if (i.IsValid && canProceedRSRequest(i))
      {
        WebSubmitter920RU5 q = new WebSubmitter920RU5(RsBaseURL, OL_NOTIFY_PAGE);

        q.AddItem("OlID", i.BriravexEntryID);
        q.AddItem("SchedID", i.RsSchedId);
        q.AddItem("RecurrenceState", (int)i.Item.RecurrenceState);
        q.AddItem("State", i.IsNew ? "New" : "Upd");
        q.AddItem("Start", FormatSQLDateTime(i.Item.Start));
        q.AddItem("End", FormatSQLDateTime(i.Item.End));
        q.AddItem("EmailFlags", EmailFlags);

        if (inplaceEdit)
        {
          q.AddItem("InplaceEdit", "1");
        }

        new IEWorker920RU5 ().Post (q);
      }

      log.Info("ProcessRSNotify() exit");
      return retVal;
    }

    /// <summary>
    /// Initializes the item's properties and store the stamp
    /// </summary>
    /// <param name="i">instance of AppointmentItemWrapper920RU5.</param>
    /// <returns>true if stamp doesn't already exist in the stamps dictionary; false otherwise</returns>
    internal static bool InitItemStamp (AppointmentItemWrapper920RU5 i)
    {
      // The stamp cache is static and keyed by BriravexEntryID. It is shared by all instances for the
      // life of the process, and entries are never removed. An item seen for the first time counts
      // as changed.
      if (!m_StampsList.ContainsKey (i.BriravexEntryID))
      {
        // If the stamp dictionary doesn't have the entry, get the item's parameterized stamp and store it in the dictionary
        m_StampsList.Add (i.BriravexEntryID, i.GetStamp ());

        // Don't worry about whether the item was new or not here.  If we need to trigger the rs webserver,
        // it will be handled in triggerStampChanged

        return true;
      }
      return false;
    }

    /// <summary>
    /// Triggers the instance's properties if stamp doesn't exist or have changed
    /// </summary>
    /// <param name="i">instance of AppointmentItemWrapper920RU5.</param>
    /// <returns>true if stamp doesn't already exist in the stamps dictionary or the stamp in the dictionary is 
    /// different from the parameterized stamp generated from the instance; false otherwise</returns>
    internal static bool TriggerStampChanged (AppointmentItemWrapper920RU5 i)
    {
      // Initialize the stamp and trigger rs webserver if stamp doesn't exist in the dictionary
      if (InitItemStamp (i))
      {
        return true;
      }

      string stamp = i.GetStamp ();
      // The cached stamp is replaced as soon as a difference is found, so each change is reported
      // once.
      if (stamp != m_StampsList[i.BriravexEntryID])
      {
        m_StampsList[i.BriravexEntryID] = stamp;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Determines if stamps list or the stamp in the dictionary is different from the stamp in the AppointmentItemWrapper920RU5's parameterized stamp
    /// </summary>
    /// <param name="item">instance of AppointmentItemWrapper920RU5</param>
    /// <returns>true if stamps list doesn't have AppointmentItemWrapper920RU5's entry or the stamp in the dictionary is 
    /// different from the parameterized stamp generated from  AppointmentItemWrapper920RU5 instance; false otherwise</returns>
    internal static bool isStampChanged (AppointmentItemWrapper920RU5 item)
    {
      // This has the same test as TriggerStampChanged but leaves the cache as it is.
      if (!m_StampsList.ContainsKey(item.BriravexEntryID))
      {
        return true;
      }

      if (item.GetStamp () != m_StampsList[item.BriravexEntryID])
      {
        return true;
      }
      return false;
    }
 
    /// <summary>
    ///   Parses the response.
    /// </summary>
    /// <param name = "page">The response page.</param>
    /// <param name = "schedId">The schedule id.</param>
    /// <param name = "item">The item wrapper.</param>
    /// <param name = "buf">The buffer.</param>
    /// <returns>The response state.</returns>
    internal int HandleResponse(out string page, out int schedId, AppointmentItemWrapper920RU5 item, string buf,
      bool shouldSave)
    {
      bool notificationSent = false;

      return HandleResponse(out page, out schedId, item, buf,
        shouldSave,
        ref notificationSent);
    }

    /// <summary>
    ///   Parses the response.
    /// </summary>
    /// <param name = "page">The response page.</param>
    /// <param name = "schedId">The schedule id.</param>
    /// <param name = "item">The item wrapper.</param>
    /// <param name = "buf">The buffer.</param>
    /// <returns>The response state.</returns>
    internal int HandleResponse(out string page, out int schedId, AppointmentItemWrapper920RU5 item, string buf,
      bool shouldSave, ref bool notificationSent)
    {
      log.Info ("HandleResponse: enter");

      XmlDocument doc = new XmlDocument ();
      // Without a resolver, external DTDs or entities referenced by the reply are not fetched
      // while loading.
      doc.XmlResolver = null;

      // The tag is found case-insensitively, and the substring includes the begin and end tags
      // themselves. That outer element becomes the document root. The XPaths below are
      // case-sensitive, so the reply must spell it "RSData", and the begin tag must have no
      // attributes. With no tag, the document stays empty, and every lookup gives an empty string
      // or a zero response.
      string rsData = GetTagValue (DATA_TAG, buf);
      if (!string.IsNullOrEmpty (rsData))
      {
        doc.Load (new StringReader (rsData));
      }

      int state = ParseOutput (out schedId, item, buf, doc, shouldSave);
      page = GetAttrValue (doc, "/RSData/Page", "name");

      int dispState = 0;
      MessageBoxIcon finalIcon = MessageBoxIcon.Asterisk;
      StringBuilder message = new StringBuilder ();
      string delimiter = string.Empty;
      string customMessage = GetNodeValue (doc, "/RSData/Message/Body");
      // When the node is missing, GetAttrValue returns an empty string, which reads as false here.
      notificationSent =
        GetAttrValue (doc, "/RSData/NotificationSent", "value").Equals("true", StringComparison.OrdinalIgnoreCase);
      
      if (state != 0)
      {
        int i;

        #region First pass to filter already evaluated states

        // Flags are handled in the enum's declaration order, which fixes the order of the combined
        // message. dispState makes sure each bit is handled once, even if several enum members
        // share it.
        foreach (eOLDataState915SP1 enumerator in Enum.GetValues (typeof (eOLDataState915SP1)))
        {
          i = (int)enumerator;
          if ((dispState & i) == 0 && (state & i) != 0)
          {
            dispState |= i;

            switch (enumerator)
            {
              case eOLDataState915SP1.PATTERN_CHANGE:
                finalIcon = GetIcon (finalIcon, MessageBoxIcon.Exclamation);
                log.Info ("PATTERN_CHANGE state found");
                message.Append (delimiter).Append (Resources.Strings.PatternReset);
                break;
              case eOLDataState915SP1.NOT_ALL_AVAIL:
                finalIcon = GetIcon (finalIcon, MessageBoxIcon.Exclamation);
                log.Info ("NOT_ALL_AVAIL state found");

                string maxRecurDate = GetAttrValue (doc, "/RSData/Message/Param", OL_KEY_MAX_RECUR_DATE);

                if (!string.IsNullOrEmpty(customMessage))
                {
                  string customMessageToUser = customMessage;
                  string messageFormat = "{0}";
                  if (!string.IsNullOrEmpty(maxRecurDate))
                  {
                    // The joined text is used again as a format with the custom text as its
                    // argument. Only a "{0}" in these resource strings receives that text. Codes
                    // "19" and "20" are swapped for localized text, and any other code is shown as
                    // sent.
                    messageFormat = Resources.Strings.RecurWarning + "\r\n\r\n" +
                                    string.Format(Resources.Strings.RecurEndDateWarning, maxRecurDate);
                    switch (customMessage)
                    {
                      case "19":
                          customMessageToUser = Resources.Strings.RecurInvalidOption;
                          break;
                      case "20":
                          customMessageToUser = Resources.Strings.RecurInvalidEndDate;
                          break;
                    }
                  }
                  message.Append(delimiter).AppendFormat(messageFormat, customMessageToUser);
                }
                else
                {
                  message.Append (delimiter).Append (Resources.Strings.ResourcesNotAllAvailable);
                }
                break;
              case eOLDataState915SP1.CATERING_CHANGE:
                finalIcon = GetIcon (finalIcon, MessageBoxIcon.Exclamation);
                log.Info("CATERING_CHANGE state found");

                message.Append(delimiter).Append(Resources.Strings.CateringChange);
                break;

              case eOLDataState915SP1.ERROR:
                finalIcon = GetIcon (finalIcon, MessageBoxIcon.Hand);
                log.InfoFormat ("ERROR state found with{0} custom message{1}", string.IsNullOrEmpty(customMessage) ? "out" : string.Empty,
                    !string.IsNullOrEmpty(customMessage) ? ": " + customMessage : string.Empty);

                if (!string.IsNullOrEmpty(customMessage))
                {
                  message.Append(delimiter).Append(customMessage);
                }
                else
                {
                  message.Append (delimiter).Append (Resources.Strings.ManualVerification);
                }
                break;
              case eOLDataState915SP1.RECUR_CONFLICT:
                finalIcon = GetIcon (finalIcon, MessageBoxIcon.Exclamation);
                log.Info ("RECUR_CONFLICT state found");
                message.Append (delimiter).Append (Resources.Strings.RecurConflict);
                break;

              case eOLDataState915SP1.UDF_POPUP:
                log.Info ("UDF_POPUP state found");

                ShowMessage (GetNodeValue(doc, "/RSData/PopupMessage"), item, MessageBoxIcon.Asterisk);
                break;
            }

            // The separator is set only after the first handled flag, so the first message has no
            // leading blank lines.
            delimiter = "\r\n\r\n";
          }
        }

        #endregion
      }

      // All collected texts appear in one box with the most severe icon. A UDF popup has already
      // been shown on its own, and an empty message shows nothing.
      ShowMessage(message.ToString(), item, finalIcon);

      if (shouldSave)
      {
        // Saving comes after the user has dismissed the messages.
        item.Save();
      }

      log.InfoFormat("HandleResponse: exit; page was '{0}'", page);

      return state;
    }

    /// <summary>
    /// Shows the pop-up message with the inputs provided
    /// </summary>
    /// <param name="msg">The message</param>
    /// <param name="item">The item wrapper</param>
    /// <param name="icon">The message box icon</param>
    private void ShowMessage(string msg, AppointmentItemWrapper920RU5 item, MessageBoxIcon icon)
    {
      if (!string.IsNullOrEmpty (msg))
      {
        log.Info ("will show alert to user");
        // A literal backslash followed by "n" in server text becomes a real line break.
        MessageBox.Show(msg.ToString().Replace("\\n", "\n"), Resources.Strings.AppTitle, MessageBoxButtons.OK, icon);
      }
    }

    /// <summary>
    /// Gets the message box icon
    /// </summary>
    /// <param name="current">current icon</param>
    /// <param name="requested">requested icon</param>
    /// <returns>the message box icon</returns>
    private MessageBoxIcon GetIcon (MessageBoxIcon current, MessageBoxIcon requested)
    {
      // This keeps the icon with the lower numeric value: Hand (0x10), then Exclamation (0x30),
      // then Asterisk (0x40). An error therefore outranks a warning, which outranks information.
      // For example, Exclamation followed by ERROR ends as Hand.
      return current <= requested ? current : requested;
    }

    /// <summary>
    ///   Parses the output.
    /// </summary>
    /// <param name = "schedId">The schedule id.</param>
    /// <param name = "i">The item wrapper.</param>
    /// <param name = "buf">The buffer.</param>
    /// <returns>the response code</returns>
    private int ParseOutput (out int schedId, AppointmentItemWrapper920RU5 i, string buf, XmlDocument xdoc, bool shouldSave)
    {
      log.Info ("ParseOutput() enter");

      int response = GetResponse (xdoc);
      HandleEmailFlags (xdoc);

      // When the skip flag is "1", the location and the child schedule ID are left untouched, but
      // the schedule ID above has already been stored.
      bool skip = GetValue (OL_KEY_SKIP, buf) == "1";

      // If the value is missing or not numeric, schedId is 0 and the item's RsSchedId keeps its
      // previous value.
      if (int.TryParse (GetValue (OL_KEY_SCHEDID, buf), out schedId))
      {
        i.RsSchedId = schedId;
      }

      // The location and the text delimiter end at "`~" rather than at a line break, so these
      // values may themselves contain line breaks.
      string location = GetValue (OL_KEY_LOCATION, OL_KEY_DELIM, buf);
      // This is an exact, case-sensitive match against "True". "true" or "1" does not enable
      // overwriting.
      bool overwriteLocation = GetValue (OL_KEY_LOCWRITE, buf) == bool.TrueString;
      bool allowLocMerge = GetValue (OL_KEY_ALLOW_MERGE_LOCATION, buf) == "1";
      string delim = GetValue (OL_KEY_TEXT_DELIMITER, OL_KEY_DELIM, buf);

      if (!skip)
      {
        if (overwriteLocation)
        {
          if (allowLocMerge)
          {
            log.InfoFormat("ParseOutput() OL_AllowMergeLocation = {0}", allowLocMerge);
            log.InfoFormat("ParseOutput() OL_TextDelimiter = {0}", delim);
            // preserve user entered text in location w/generated location text
            location = ParseLocation(i.Item.Location, location, delim);
          }

          if (i.Location != location)
          {
            // With no generated location from the server and a known delimiter, only the generated
            // segment is removed. The user's own location text stays.
            if (string.IsNullOrEmpty (location) && !string.IsNullOrEmpty (i.Location) &&
                !string.IsNullOrEmpty (delim))
            {
              location = RemoveGeneratedLocationText (i.Location, delim);
            }

            log.InfoFormat ("ParseOutput() setting Appointment.Location to {0}", location);

            i.Location = location;
          }
        }

        // RS asks stamping data from outlook if it's recurring; 
        // hence schedid gets populated in OutlookSaveRecur page;
        // here we just update it to item wrapper level
        int childSchedId;
        // The child ID is taken only when a schedule ID was returned and the item's current stamp
        // differs from the cached one. isStampChanged does not update the cache.
        if (schedId != 0 && isStampChanged(i) && int.TryParse(GetValue(OL_KEY_CHILD_SCHED_ID, buf), out childSchedId))
        {
          i.RsChildSchedId = childSchedId;
          log.InfoFormat("ParseOutput: ChildSchedId = {0}", childSchedId);
        }

      }

      log.InfoFormat ("ParseOutput: schedId = {0}", schedId);
      log.InfoFormat ("ParseOutput: response = {0}", response);
      log.InfoFormat ("ParseOutput: overwriteLocation = {0}", overwriteLocation);
      log.InfoFormat ("ParseOutput: location = {0}", location);
      log.Info ("ParseOutput() exit");

      return response;
    }


    internal static bool HasTag(string tagName, string buf)
    {
      int pos;
      int length;

      return GetTagPositions(tagName, buf, out pos, out length);

    }

    private static bool GetTagPositions(string tagName, string buf, out int start, out int length)
    {
      bool exists = false;
      start = length = -1;

      if (!string.IsNullOrEmpty(buf))
      {
        string beginTag = "<" + tagName + ">";
        string endTag = "</" + tagName + ">";

        start = buf.IndexOf(beginTag, System.StringComparison.OrdinalIgnoreCase);
        if (start != -1)
        {
          int end = buf.IndexOf(endTag, System.StringComparison.OrdinalIgnoreCase);
          exists = end != -1;
          length = (end + endTag.Length) - start;
        }
      }

      return exists;
    }

    private string GetTagValue(string tagName, string buf)
    {
      string retVal = null;
      int pos, length;

      if (GetTagPositions(tagName, buf, out pos, out length))
      {
        retVal = buf.Substring(pos, length);
      }

      return retVal;
    }

    /// <summary>
    /// Worked example with delim "|": an item location "Room A |Old| notes" becomes the template
    /// "Room A |{0}| notes", and generated text "New" gives "Room A |New| notes". A location with
    /// no delimiter, such as "Room A", becomes "Room A|New|", and an empty location gives "|New|".
    /// The user's text outside the delimiters is kept.
    /// </summary>
    private string ParseLocation (string location, string generatedLocation, string delim)
    {
      string existingLocation;
      string loc;

      log.InfoFormat ("ParseLocation() enter; params: itemLocation = '{0}', generatedLocation = '{1}', delim = '{2}'",
                       location, generatedLocation, delim);

      // strip RS location from current item location:
      // case 1: item location = RS location
      // case 2: item location != RS location
      existingLocation = RemoveGeneratedLocationText (location, delim, false);

      // RS truncates after 255 characters as well but do it first to stay 
      // consistent with RS; no one should be supplying location >= 255+(textdelimiter)
      loc = generatedLocation;
      // The length check counts the whole template, including the delimiters and the "{0}"
      // placeholder. Only the generated text is shortened, so the user's part is never cut. For
      // example, a 200-character template with 80 generated characters keeps the first 55
      // generated characters, and a template of 255 or more keeps none.
      if ((existingLocation.Length + loc.Length) > 255)
      {
        loc = loc.Substring (0, Math.Max (0, 255 - existingLocation.Length));
      }

      // The generated text replaces the "{0}" left between the delimiters; the template is not
      // used as a format string, since the user's text may hold braces.
      existingLocation = existingLocation.Replace ("{0}", loc);
      // When the generated text is empty, the empty pair of delimiters is removed, so "Room A||"
      // becomes "Room A". An empty result is returned as null.
      existingLocation = existingLocation.Replace (delim + delim, string.Empty);

      log.InfoFormat ("ParseLocation() exit - result = '{0}'", existingLocation);

      return string.IsNullOrEmpty (existingLocation) ? null : existingLocation;
    }

    private string RemoveGeneratedLocationText (string location, string delim)
    {
      return RemoveGeneratedLocationText (location, delim, true);
    }

    private string RemoveGeneratedLocationText (string location, string delim, bool stripDelim)
    {
      // With stripDelim false, the generated segment is replaced by delim + "{0}" + delim, which
      // ParseLocation fills in. With stripDelim true, it is replaced by nothing. For example,
      // "Room A |Old| notes" becomes "Room A  notes".
      string replacement = (!stripDelim)
                             ? delim + "{0}" + delim
                             : string.Empty;
      string retVal = location;

      log.InfoFormat ("RemoveGeneratedLocationText() enter; params: itemLocation = '{0}', delim = '{1}', strip = {2}",
                       location, delim, stripDelim);

      if (!string.IsNullOrEmpty (location))
      {
        // find first delimiter
        int iFirstDelim = location.IndexOf (delim);
        int iSecondDelim = location.IndexOf (delim, iFirstDelim + delim.Length);

        // Only the text between the first two delimiters is treated as generated. If there is no
        // closing delimiter, everything from the first delimiter onward is dropped, so "Room A
        // |Old" becomes "Room A " (or "Room A |{0}|" when building a template).
        if (iFirstDelim > -1)
        {
          // replace contents of first delimiters w/empty string
          retVal = location.Substring (0, iFirstDelim) + replacement;

          // avoid overflow by using end of second index or length of string
          if (iSecondDelim > -1)
          {
            retVal += location.Substring (iSecondDelim + delim.Length);
          }
        }
        else
        {
          // we haven't been light on RS yet
          retVal += replacement;
        }
      }
      else
      {
        retVal = replacement;
      }

      log.InfoFormat ("RemoveGeneratedLocationText() exit - result = '{0}'", retVal);

      return retVal;
    }

    /// <summary>
    ///   Gets the response.
    /// </summary>
    /// <param name = "doc">The document.</param>
    /// <returns></returns>

    private int GetResponse (XmlDocument doc)
    {
      int retVal = 0;

      // A missing or non-numeric code gives 0, and 0 means no state messages are built.
      int.TryParse (GetAttrValue (doc, "/RSData/Response", "code"), out retVal);

      return retVal;
    }

    /// <summary>
    ///   Gets the value for a specified key.
    /// </summary>
    /// <param name = "key">The key.</param>
    /// <param name = "buf">The buffer.</param>
    /// <returns><code>null</code> if not found; value otherwise</returns>

    private string GetValue (string key, string buf)
    {
      return GetValue (key, vbCrLf, buf);
    }

    private string GetValue (string key, string delim, string buf)
    {
      log.InfoFormat ("GetValue() enter: key = {0}; string.IsNullOrEmpty(buf) ? {1}; (delim == vbCrLf) ? {2}",
                       key, string.IsNullOrEmpty (buf), delim == vbCrLf);

      string retVal = null;

      if (!string.IsNullOrEmpty (buf))
      {
        // Values are read as "key=value" and end at the delimiter. For example,
        // "OL_SchedID=42\r\n" gives "42". The first match wins. The result is null when the key is
        // absent or no delimiter follows it.
        int pos1 = buf.IndexOf (key + "=");
        log.InfoFormat ("pos1 = {0}", pos1);

        if (pos1 >= 0)
        {
          // skip key and equal sign
          pos1 += key.Length + 1;

          int pos2 = buf.IndexOf (delim, pos1);
          log.InfoFormat ("pos1 = {0}; pos2 = {1}", pos1, pos2);

          if (pos2 > 0)
          {
            retVal = buf.Substring (pos1, pos2 - pos1);
          }
        }
      }

      log.InfoFormat ("GetValue() exit - result = '{0}'", retVal);

      return retVal;
    }

    private void HandleEmailFlags (XmlDocument doc)
    {
      // Flags add up across replies until ProcessRSEdit clears them. A later value replaces an
      // earlier one for the same key, and entries missing either attribute are ignored.
      foreach (XmlNode node in doc.SelectNodes ("/RSData/EmailFlags/EmailFlag"))
      {
        string key = GetAttrValue (node, "key");
        string value = GetAttrValue (node, "value");

        if (key != null && value != null)
        {
          if (m_EmailFlags.ContainsKey (key))
          {
            m_EmailFlags[key] = value;
          }
          else
          {
            m_EmailFlags.Add (key, value);
          }
        }
      }
    }

    /// <summary>
    ///   Gets the value of an attribute on node specified by XPATH.
    /// </summary>
    /// <param name = "doc">The response doc.</param>
    /// <param name = "xpath">The XPATH.</param>
    /// <param name = "attrName">The attribute name.</param>
    /// <returns></returns>
    private string GetAttrValue(XmlDocument doc, string xpath, string attrName)
    {
      string retVal = string.Empty;

      XmlNode node = doc.SelectSingleNode(xpath);

      if (node != null)
      {
        retVal = GetAttrValue(node, attrName);
      }

      return retVal;
    }

    /// <summary>
    ///   Gets the value of a node specified by XPATH.
    /// </summary>
    /// <param name = "doc">The response doc.</param>
    /// <param name = "xpath">The XPATH.</param>
    /// <returns>value of XpathNodeText</returns>
    private string GetNodeValue(XmlDocument doc, string xpath)
    {
      string retVal = string.Empty;
      XmlNode node = doc.SelectSingleNode(xpath);

      if (node != null)
      {
        if (node.ChildNodes.Count > 0)
        {
          XmlNode xnode = node.ChildNodes[0];
          // For a CDATA first child, the raw section text is used. Otherwise InnerText joins all
          // text below the node. An element with no children returns its Value, which is null for
          // elements.
          retVal = xnode is XmlCDataSection ? xnode.Value : node.InnerText;
        }
        else
        {
          retVal = node.Value;
        }
      }

      return retVal;
    }

    /// <summary>
    ///   Gets the value of an attribute on node specified by XPATH.
    /// </summary>
    /// <param name = "node">The node.</param>
    /// <param name = "attrName">The attribute name.</param>
    /// <returns></returns>

    private string GetAttrValue (XmlNode node, string attrName)
    {
      string retVal = null;

      XmlAttribute attr = node.Attributes[attrName];
      if (attr != null)
      {
        retVal = attr.Value;
      }

      return retVal;
    }

    #endregion

    #endregion

    #region static log helpers

    /// <summary>
    /// Dumps the item properties.
    /// </summary>
    /// <param name="i">The i.</param>
    internal static void DumpItemProperties (AppointmentItemWrapper920RU5 i)
    {
      using (ComWrapper920RU5<Outlook.ItemProperties> itemProps = new ComWrapper920RU5<Outlook.ItemProperties> (i.Item.ItemProperties))
      {

        Microsoft.Office.Interop.Outlook.PropertyAccessor pa = i.Item.PropertyAccessor;

        log.InfoFormat ("PidLidMeetingType, dispidMeetingType = {0}",
                        pa.GetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00260003"));

        log.InfoFormat ("MeetingStatus = {0} => IsGuest ? {1}", i.Item.MeetingStatus,
          i.Item.MeetingStatus >
          Outlook.OlMeetingStatus.olMeeting);

        log.Info (DumpItemProperties (itemProps));
      }

    }

    /// <summary>
    /// Dumps the item properties.
    /// </summary>
    /// <param name="props">The props.</param>
    /// <returns></returns>
    internal static string DumpItemProperties (ComWrapper920RU5<Outlook.ItemProperties> props)
    {
      StringBuilder sb = new StringBuilder ();

      for (int j = 0; j < props.Item.Count; j++)
      {
        using (ComWrapper920RU5<Outlook.ItemProperty> prop = new ComWrapper920RU5<Outlook.ItemProperty> (props.Item[j]))
        {
          string name = "[Unknown]";
          object value = name;
          // A property that cannot be read is logged as "[Unknown]" instead of stopping the dump.
          try
          {
            name = prop.Item.Name;
          }
          catch (Exception ) {/* ignore it if we cannot access it */}
          try
          {
            value = prop.Item.Value;
          }
          catch (Exception) {/* ignore it if we cannot access it */}

          sb.Append (DumpNameValuePair (name, value));
        }
      }

      return sb.ToString ();
    }

    /// <summary>
    /// Dumps the user properties.
    /// </summary>
    /// <param name="props">The props.</param>
    /// <returns></returns>
    internal static string DumpUserProperties (ComWrapper920RU5<Outlook.UserProperties> props)
    {
      StringBuilder sb = new StringBuilder ();

      // Outlook collections are indexed from 1, so the loop runs from 1 through Count.
      for (int j = 1; j <= props.Item.Count; j++)
      {
        using (ComWrapper920RU5<Outlook.UserProperty> prop = new ComWrapper920RU5<Outlook.UserProperty> (props.Item[j]))
        {
          string name = "[Unknown]";
          object value = name;
          try
          {
            name = prop.Item.Name;
          }
          catch (Exception) {/* ignore it if we cannot access it */}
          try
          {
            value = prop.Item.Value;
          }
          catch (Exception) {/* ignore it if we cannot access it */}

          sb.Append (DumpNameValuePair (name, value));
        }
      }

      return sb.ToString ();
    }

    /// <summary>
    /// Dumps the name value pair.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="value">The value.</param>
    /// <returns></returns>
    private static string DumpNameValuePair (string name, object value)
    {
      return string.Format ("{0} = '{1}';{2}", name, value, vbCrLf);
    }

    #endregion 
  }
}
