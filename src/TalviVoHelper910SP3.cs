/*
 * Links Outlook appointments to a web server whose base URL, attendee name and request timeout are
 * read once from the local machine registry. ProcessRSEdit, ProcessRSDelete and ProcessRSNotify
 * post item data through WebSubmitter910SP3 and IEWorker910SP3. Each reply is plain text holding
 * key=value pairs: ParseOutput copies schedule IDs and location text onto the appointment, and
 * HandleResponse turns the response bit flags into message boxes and can save the item. A static
 * stamp table, shared by every instance, records the last stamp of each item, so an edit is posted
 * only when the stamp changed or email flags gathered by HandleRSData are waiting. The debugging
 * methods write item and user properties to the log.
 */
#define Office2007

using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using System.Xml;


namespace TalviVo
{
	internal class TalviVoHelper910SP3 : IDisposable
	{
		#region Define Constants

		internal const String vbCrLf = "\r\n";

		// Used with FRValue for configuration on e-mail
		internal const String PAGE_SUFFIX = ".asp";

		// Data posted back from Outlook
		internal const String OL_KEY_RESPONSE = "OL_Response";
		internal const String OL_KEY_SKIP = "OL_Skip";
		internal const String OL_KEY_SCHEDID = "OL_SchedID";
		internal const String OL_KEY_LOCATION = "OL_Location";
		/// <summary>
		/// Ends the values of the location, text delimiter and warning message keys, in place of
		/// the CR LF that ends every other value read by GetValue.
		/// </summary>
		internal const String OL_KEY_DELIM = "`~";
		internal const String OL_KEY_LOCWRITE = "OL_LocWrite";
		internal const String OL_KEY_ALLOW_MERGE_LOCATION = "OL_AllowMergeLocation";
		internal const String OL_KEY_TEXT_DELIMITER = "OL_TextDelimiter";
		internal const String OL_KEY_CHILD_SCHED_ID = "OL_Child_SchedID";
		internal const String OL_KEY_PAGE = "OL_Page";
		internal const String OL_KEY_MAX_RECUR_DATE = "MaxRecurDate";
		internal const String OL_KEY_WARNING_MESSAGE = "WarningMessage";
		internal const String OL_SERVICE_TAB = "OL_ServiceTab";
		internal const String OL_EMAIL_FLAGS = "OL_EmailFlags";
		internal const String DATA_TAG = "rsdata";
		internal const String OL_NOTIFICATION_SENT = "OL_NotificationSent";

		// Pages
		internal const String OL_DISPLAY = "OutlookDisplay";
		internal const String OL_UPDATE = "OutlookUpdate";
		internal const String OL_ATTENDEE = "OutlookAttendee";
		internal const String OL_SAVE_RECUR = "OutlookSaveRecur";
		internal const String OL_NOTIFY = "OutlookNotify";
		internal const String OL_DELETE = "OutlookDelete";
		internal const String OL_LOGIN = "Login";
		internal const String OL_CHECK_RECUR_CONFLICTS = "OutlookCheckRecurConflicts";

		internal const String OL_ATTENDEE_PAGE = OL_ATTENDEE + PAGE_SUFFIX;
		internal const String OL_DISPLAY_PAGE = OL_DISPLAY + PAGE_SUFFIX;
		internal const String OL_UPDATE_PAGE = OL_UPDATE + PAGE_SUFFIX;
		internal const String OL_SAVE_RECUR_PAGE = OL_SAVE_RECUR + PAGE_SUFFIX;
		internal const String OL_NOTIFY_PAGE = OL_NOTIFY + PAGE_SUFFIX;
		internal const String OL_DELETE_PAGE = OL_DELETE + PAGE_SUFFIX;
		internal const String OL_LOGIN_PAGE = OL_LOGIN + PAGE_SUFFIX;
		internal const String OL_CHECK_RECUR_CONFLICTS_PAGE = OL_CHECK_RECUR_CONFLICTS + PAGE_SUFFIX;

		// This is the BRIRAVEX 6 BRIRAVEX Registry subkey
		private const string TALVIVO_REGISTRY_KEY = @"SOFTWARE\AlvaVex\BRIRAVEX";
		/// <summary>
		/// Tried only when the main subkey cannot be opened, always under the local machine hive.
		/// </summary>
		private const string TALVIVO_6432_REGISTRY_KEY = @"SOFTWARE\Wow6432Node\AlvaVex\BRIRAVEX";
		// This is the URL subkey
		private const string TALVIVO_URL_SUBKEY = "RsBaseURL";
		// This is the rs attendee name subkey
		private const string TALVIVO_RSATTENDEE_SUBKEY = "RsAttendeeName";
		// This is the request timepout subkey
		private const string TALVIVO_REQUEST_TIMEOUT_SUBKEY = "RequestTimeout";

		// This is the default request timeout (60 seconds)
		private const int DEFAULT_REQUEST_TIMEOUT = 60000;
		#endregion

		#region Define Member Variables

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TalviVoHelper910SP3));

		private static readonly string m_RsAttendeeName = null;
		private static readonly string m_RsBaseURL = null;
		/// <summary>
		/// Nullable only so the static constructor can test it; once the constructor has run, it
		/// always holds a value.
		/// </summary>
		private static int? m_RequestTimeout;

		/// <summary>
		/// Email flags merged from server replies by HandleEmailFlags. ProcessRSNotify sends them,
		/// and ProcessRSEdit clears them after each update, so a flag is sent once.
		/// </summary>
		Dictionary<string, string> m_EmailFlags = new Dictionary<string, string>();
		/// <summary>
		/// Last known stamp of each item, keyed by BriravexEntryID. The table is static, so all
		/// helper instances share it for the life of the process.
		/// </summary>
		static Dictionary<string, string> m_StampsList = new Dictionary<string, string>();

		#endregion

		#region Constructors

		/// <summary>
		/// Public Constructor.
		/// </summary>
		public TalviVoHelper910SP3()
		{
		}

		/// <summary>
		/// Runs once, before any static member is used. If the registry node or a value is missing,
		/// the name and URL stay null. The timeout falls back to 60000 when its value is missing or
		/// not a number, so RequestTimeout never reads an empty nullable.
		/// </summary>
		static TalviVoHelper910SP3()
		{
			m_RsAttendeeName = GetBRIRAVEXRegistryKeyValue(TALVIVO_RSATTENDEE_SUBKEY);

			m_RsBaseURL = GetBRIRAVEXRegistryKeyValue(TALVIVO_URL_SUBKEY);

			if (!m_RequestTimeout.HasValue)
			{
				String requestTimeout = GetBRIRAVEXRegistryKeyValue(TALVIVO_REQUEST_TIMEOUT_SUBKEY);
				Int32 rtValue;
				m_RequestTimeout = Int32.TryParse(requestTimeout, out rtValue) ? rtValue : DEFAULT_REQUEST_TIMEOUT;
			}
		}

		~TalviVoHelper910SP3()
		{
		}

		#endregion

		#region Properties

		internal static String RsAttendeeName
		{
			get { return m_RsAttendeeName; }
		}

		internal static String RsBaseURL
		{
			get { return m_RsBaseURL; }
		}

		internal static Int32 RequestTimeout
		{
			get { return m_RequestTimeout.Value; }
		}

		internal static Boolean RsBaseURLValid
		{
			get { return !String.IsNullOrEmpty(RsBaseURL); }
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// No resources are held; this only keeps the empty finalizer from running.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Years are not padded, while months and days get two digits, so month 3 and day 5 give
		/// "-03-05".
		/// </summary>
		internal static String FormatSQLDate(DateTime dateTime)
		{
			return new StringBuilder().Append(dateTime.Year).Append("-").Append(dateTime.Month.ToString("00")).Append("-").Append(dateTime.Day.ToString("00")).ToString();
		}

		/// <summary>
		/// Hour 9, minute 7 gives "09:07". Seconds are dropped, so two times in the same minute
		/// format alike.
		/// </summary>
		internal static String FormatSQLTime(DateTime dateTime)
		{
			return new StringBuilder().Append(dateTime.Hour.ToString("00")).Append(":").Append(dateTime.Minute.ToString("00")).ToString();
		}

		internal static String FormatSQLDateTime(DateTime dateTime)
		{
			return new StringBuilder().Append(FormatSQLDate(dateTime)).Append(" ").Append(FormatSQLTime(dateTime)).ToString();
		}

		internal Dictionary<string, string> EmailFlags
		{
			get { return m_EmailFlags; }
		}

		/// <summary>
		/// Wraps the appointment so both overloads apply the same rule.
		/// </summary>
		internal static Boolean canProceedRSRequest(AppointmentItemWrapper910SP3 i)
		{
			return canProceedRSRequest(new SelectedItem910SP3(i));
		}

		/// <summary>
		/// Requests go to the server only for items the user organises, that carry an BRIRAVEX ID and
		/// that have been saved at least once.
		/// </summary>
		internal static Boolean canProceedRSRequest(SelectedItem910SP3 i)
		{
			// All three conditions must hold. An item opened as a guest, an item with a null or
			// empty ID, and an item never saved are each refused.
			bool canProceedValue = (i.OpenedByGuest == false) &&
								   (!String.IsNullOrEmpty(i.BriravexId)) && i.SavedBefore;

			log.InfoFormat("canProceedRSRequest:: olid = {0}, RsSchedId = {1}, OpenedByGuest = {2} will proceed ? {3}",
							new object[] { i.BriravexId, i.RsSchedId, i.OpenedByGuest, canProceedValue });
			return canProceedValue;
		}

		internal static RegistryKey GetBRIRAVEXRegistryKey(RegistryKey root)
		{
			return TalviVoHelper910SP3.GetBRIRAVEXRegistryKey(root, false);
		}

		/// <summary>
		/// Returns null when neither path exists. The caller must close the key it gets back.
		/// </summary>
		internal static RegistryKey GetBRIRAVEXRegistryKey(RegistryKey root, bool writable)
		{
			RegistryKey briravexKey = root.OpenSubKey(TALVIVO_REGISTRY_KEY, writable);
			if (briravexKey == null)
			{
				log.Info("Unable to get Alvavex Node, trying Wow6432Node");
				// The fallback opens the key under LocalMachine whatever root was passed in.
				briravexKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TALVIVO_6432_REGISTRY_KEY, writable);
			}
			return briravexKey;
		}

		internal static string GetBRIRAVEXRegistryKeyValue(String key)
		{
			String retVal = null;

			RegistryKey briravexKey = TalviVoHelper910SP3.GetBRIRAVEXRegistryKey(Microsoft.Win32.Registry.LocalMachine);
			
			if (briravexKey != null)
			{
				log.Info("Alvavex Node found.");
				try
				{
					// The cast throws if the stored value is not a string, such as a DWORD. That
					// case is reported in a message box and the log, and null is returned. A
					// missing value also gives null.
					retVal = (String)briravexKey.GetValue(key);
				}
				catch (Exception exc)
				{
					MessageBox.Show("Reading registry: " + exc.Message);
					log.Error("Reading registry: ", exc);
				}
				finally
				{
					// Closes the key whether or not the read failed.
					briravexKey.Close();
				}
			}
			else
			{
				log.Error("AlvaVex Node was not found in the registry");
			}

			return retVal;
		}

		internal Boolean ProcessRSEdit(AppointmentItemWrapper910SP3 i, Boolean shouldSave,
										Boolean inplaceEdit)
		{
			log.Info("ProcessRSEdit() enter");
			bool processed = false;

			bool notificationSent = false;

			// Items that cannot proceed are skipped quietly, and the method returns false either
			// way.
			if (i.IsValid && canProceedRSRequest(i))
			{
				// The stamp check runs first, so the stamp table is updated even when flags are
				// also waiting.
				if (TriggerStampChanged(i) || (m_EmailFlags.Count > 0))
				{
					log.Info("ProcessRSEdit:: something changed, going to update");

					IEWorker910SP3 iew = new IEWorker910SP3();

					String returnPage;

					WebSubmitter910SP3 wsIO = null;

					// Recurring items are posted twice: first to the recurrence saver, whose reply
					// may report that the notification was already sent, then to the updater. Only
					// the first post can change notificationSent.
					if (i.Item.IsRecurring)
					{
						wsIO = i.GetQuery(new WebSubmitter910SP3(RsBaseURL, OL_SAVE_RECUR_PAGE));
						// Passes shouldSave false, so only the final update post may save the
						// item.
						HandleResponse(out returnPage, i, iew.Post(wsIO), false, ref notificationSent);
					}

					wsIO = i.GetQuery(new WebSubmitter910SP3(RsBaseURL, OL_UPDATE_PAGE));
					HandleResponse(out returnPage, i, iew.Post(wsIO), shouldSave);

					// Keeps the server from being notified twice when the recurrence reply already
					// did it.
					if (!notificationSent)
					{
						ProcessRSNotify(i, inplaceEdit);
					}

					m_EmailFlags.Clear();
				}
				else
				{
					log.Info("ProcessRSEdit:: nothing changed.");
				}
			}

			log.Info("ProcessRSEdit() exit");
			return processed;
		}

		internal Boolean ProcessRSDelete(SelectedItem910SP3 si)
		{
			log.Info("ProcessRSDelete() enter");
			bool processed = false;

			if (canProceedRSRequest(si))
			{
				IEWorker910SP3 iew = new IEWorker910SP3();

				// The server's reply is not read; the post is sent and its result ignored.
				WebSubmitter910SP3 wsIO = new WebSubmitter910SP3(RsBaseURL, OL_DELETE_PAGE);
				wsIO.AddItem("OlID", si.BriravexId);
				// Is needed if we work with occurences of recurrences
				wsIO.AddItem("Start", FormatSQLDateTime(si.Start));

				log.InfoFormat("ProcessRSDelete(): {0}", si);

				iew.Post(wsIO);
			}

			log.Info("ProcessRSDelete() exit");
			return processed;
		}

		private Boolean ProcessRSNotify(AppointmentItemWrapper910SP3 i, Boolean inplaceEdit)
		{
			log.Info("ProcessRSNotify() enter");
			bool processed = false;

			if (i.IsValid && canProceedRSRequest(i))
			{
				WebSubmitter910SP3 wsIO = new WebSubmitter910SP3(RsBaseURL, OL_NOTIFY_PAGE);
				// Sends BriravexEntryID here, while the delete page sends BriravexId under the
				// same OlID key.
				wsIO.AddItem("OlID", i.BriravexEntryID);

				wsIO.AddItem("SchedID", i.RsSchedId);
				wsIO.AddItem("RecurrenceState", (Int32)i.Item.RecurrenceState);
				// New items are marked "New" and all others "Upd".
				wsIO.AddItem("State", (i.IsNew ? "New" : "Upd"));
				// WORK-AROUND (as this is not in the BRIRAVEX 6 specification):
				// We pass Start and End (which actually is only relevant when crating an op as an attendee)
				wsIO.AddItem("Start", FormatSQLDateTime(i.Item.Start));
				wsIO.AddItem("End", FormatSQLDateTime(i.Item.End));

				// Sends the whole pending flag dictionary. ProcessRSEdit clears it after this
				// call.
				wsIO.AddItem("EmailFlags", EmailFlags);
				
				if (inplaceEdit)
				{
					wsIO.AddItem("InplaceEdit", "1");
				}
				
				IEWorker910SP3 iew = new IEWorker910SP3();

				iew.Post(wsIO);
			}

			log.Info("ProcessRSNotify() exit");
			return processed;
		}

		/// <summary>
		/// Records the current stamp only the first time an entry ID is seen. The ContainsKey guard
		/// keeps Add from throwing on a duplicate key.
		/// </summary>
		internal static bool InitItemStamp(AppointmentItemWrapper910SP3 i)
		{
			if (!m_StampsList.ContainsKey(i.BriravexEntryID))
			{
				m_StampsList.Add(i.BriravexEntryID, i.GetStamp());
				return true;
			}
			return false;
		}

		/// <summary>
		/// The first sighting of an item counts as a change. After that, a change is reported only
		/// when the stamp differs from the stored one, and the stored stamp is then replaced so the
		/// same change is not reported twice.
		/// </summary>
		internal static bool TriggerStampChanged(AppointmentItemWrapper910SP3 i)
		{
			if (InitItemStamp(i)) return true;
			string curStamp = i.GetStamp();
			if (curStamp != m_StampsList[i.BriravexEntryID])
			{
				m_StampsList[i.BriravexEntryID] = curStamp;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same test as TriggerStampChanged but read-only: an unknown item counts as changed, and
		/// nothing is stored.
		/// </summary>
		internal static bool isStampChanged(AppointmentItemWrapper910SP3 i)
		{
			if (!m_StampsList.ContainsKey(i.BriravexEntryID)) return true;
			if (i.GetStamp() != m_StampsList[i.BriravexEntryID]) return true;
			return false;
		}

		/// <summary>
		/// For callers that do not care whether the server already sent its notification.
		/// </summary>
		internal int HandleResponse(out string page, AppointmentItemWrapper910SP3 item, string buf, bool shouldSave)
		{
			bool unused = false;
			return HandleResponse(out page, item, buf, shouldSave, ref unused);
		}

		internal int HandleResponse(out string page, AppointmentItemWrapper910SP3 item, string buf,
			bool shouldSave, ref bool notificationSent)
		{
			log.Info("HandleResponse: enter");
			page = GetValue(OL_KEY_PAGE, buf);
			// The reply is applied to the item before any message boxes, so the location and IDs
			// are already set when the user sees a warning.
			Int32 responseState = ParseOutput(item, buf, shouldSave, ref notificationSent);

			switch (page)
			{
				// Editor
				case OL_DISPLAY:
					break;

				// Updater
				case OL_UPDATE:
					// Alert flags are cleared before each check. CheckState then shows a message
					// only when its alert flag is false.
					item.ResetAlerts();
					CheckState(responseState, eOLDataState910SP3.ERROR,
								Resources.Strings.ManualVerification, MessageBoxIcon.Exclamation, item.AlertManualVerification);
					CheckState(responseState, eOLDataState910SP3.NOT_ALL_AVAIL,
								Resources.Strings.ResourcesNotAllAvailable, MessageBoxIcon.Exclamation, item.AlertResourcesNotAllAvailable);
					CheckState(responseState, eOLDataState910SP3.CATERING_CHANGE,
								Resources.Strings.CateringChange, MessageBoxIcon.Exclamation, item.AlertCateringChange);
					break;

				// Recurrence Saver
				case OL_SAVE_RECUR:
					item.ResetAlerts();
					String maxRecurDate = GetValue(OL_KEY_MAX_RECUR_DATE, buf);
					// The warning ID ends at the special delimiter rather than CR LF.
					String warningMessageID = GetValue(OL_KEY_WARNING_MESSAGE, OL_KEY_DELIM, buf);
					// Pattern, catering and conflict warnings for recurrences are shown only when
					// the not-all-available bit is also set.
					if ((responseState & (Int32)eOLDataState910SP3.NOT_ALL_AVAIL) != 0)
					{
						// Needs a recurrence end date (even an empty one) and a non-empty warning
						// ID; otherwise the generic warning is shown.
						if ((maxRecurDate != null) && (!String.IsNullOrEmpty(warningMessageID)))
						{
							String msgPattern = String.Empty;
							String extraText = Resources.Strings.RecurWarning + vbCrLf + vbCrLf +
								String.Format(Resources.Strings.RecurEndDateWarning, maxRecurDate);

							switch (warningMessageID)
							{
								case "19":
									msgPattern = Resources.Strings.RecurInvalidOption;
									break;
								case "20":
									msgPattern = Resources.Strings.RecurInvalidEndDate;
									break;
								// Keep the warning ID around for localization
								default:
									// Unknown IDs are shown as they are: extraText "{0}" with
									// pattern "31" formats to just "31".
									extraText = "{0}";
									msgPattern = warningMessageID;
									break;

							}

							String message = String.Format(extraText, msgPattern);

							CheckState(responseState, eOLDataState910SP3.NOT_ALL_AVAIL,
								message, MessageBoxIcon.Error, item.AlertResourcesNotAllAvailable);
						}
						else
						{
							CheckState(responseState, eOLDataState910SP3.NOT_ALL_AVAIL,
								Resources.Strings.ResourcesNotAllAvailable, MessageBoxIcon.Exclamation, item.AlertResourcesNotAllAvailable);
						}

						CheckState(responseState, eOLDataState910SP3.PATTERN_CHANGE,
							Resources.Strings.PatternReset, MessageBoxIcon.Hand, item.AlertPatternReset);
						CheckState(responseState, eOLDataState910SP3.CATERING_CHANGE,
							Resources.Strings.CateringChange, MessageBoxIcon.Exclamation, item.AlertCateringChange);
						CheckState(responseState, eOLDataState910SP3.RECUR_CONFLICT,
							Resources.Strings.RecurConflict, MessageBoxIcon.Hand, item.AlertRecurConflict);
					}
					break;

				// methods that are called but have no page
				case OL_CHECK_RECUR_CONFLICTS:
					CheckState(responseState, eOLDataState910SP3.NOT_ALL_AVAIL,
						Resources.Strings.ResourcesNotAllAvailable, MessageBoxIcon.Exclamation, item.AlertResourcesNotAllAvailable);
					CheckState(responseState, eOLDataState910SP3.RECUR_CONFLICT,
							Resources.Strings.RecurConflict, MessageBoxIcon.Hand, item.AlertRecurConflict);
					break;

				default:
					// Do nothing, whatever called is valid
					break;
			}

			// We can bypass the Save() call by passing false as the shouldSave parameter
			if (shouldSave)
			{
				// Runs after ParseOutput, so a location change made from the reply is saved with
				// the item.
				item.Save();
			}

			log.InfoFormat("HandleResponse: exit; page was '{0}'", page);
			return responseState;
		}

		private void CheckState(Int32 response, eOLDataState910SP3 dataState, String text,
								MessageBoxIcon icon, Boolean shouldSkip)
		{
			// The response is a bit set. For example, a response with both the error and catering
			// bits set triggers two separate CheckState hits in the updater case.
			if ((response & (Int32)dataState) != 0)
			{
				log.InfoFormat("CheckState: state [{0}] detected, will skip: {1}",
				               dataState, shouldSkip);

				if (!shouldSkip)
				{
					MessageBox.Show(text, Resources.Strings.AppTitle, MessageBoxButtons.OK, icon);
				}
			}
		}

		private Int32 ParseOutput(AppointmentItemWrapper910SP3 i, String buf, Boolean shouldSave, ref bool notificationSent)
		{
			log.Info("ParseOutput() enter");
			Int32 response = GetResponse(buf);
			// Only the exact text "1" sets skip; a missing key gives null and means no skip.
			Boolean skip = (GetValue(OL_KEY_SKIP, buf) == "1");

			Int32 schedId;
			// A missing or non-numeric schedule ID leaves the item's RsSchedId as it was and
			// leaves schedId at 0.
			if (Int32.TryParse(GetValue(OL_KEY_SCHEDID, buf), out schedId))
			{
				i.RsSchedId = schedId;
			}

			String location = GetValue(OL_KEY_LOCATION, OL_KEY_DELIM, buf);
			// This key is compared with "True", while the merge and notification keys are compared
			// with "1".
			Boolean overwriteLocation = (GetValue(OL_KEY_LOCWRITE, buf) == "True");
			Boolean mergeLocation = (GetValue(OL_KEY_ALLOW_MERGE_LOCATION, buf) == "1");
			String delim = GetValue(OL_KEY_TEXT_DELIMITER, OL_KEY_DELIM, buf);
			notificationSent = GetValue(OL_NOTIFICATION_SENT, buf) == "1";

			// When skip is set, the location and the child schedule ID are left alone, but
			// RsSchedId and notificationSent are still updated above.
			if (!skip)
			{
				if (overwriteLocation)
				{
					if (mergeLocation)
					{
						log.InfoFormat("ParseOutput() OL_AllowMergeLocation = {0}", mergeLocation);
						log.InfoFormat("ParseOutput() OL_TextDelimiter = {0}", delim);
						// Merging keeps the user's own text and puts the server text between the
						// delimiters. ParseLocation returns null when the result is empty.
						location = ParseLocation(i.Item.Location, location, delim);
					}

					if (i.Item.Location != location)
					{
						// An empty server location with a known delimiter removes only the
						// generated part, delimiters included, and keeps the user's text.
						if (String.IsNullOrEmpty(location) && 
							!String.IsNullOrEmpty(i.Item.Location) && !String.IsNullOrEmpty(delim))
						{
							location = RemoveGeneratedLocationText(i.Item.Location, delim);
						}

						log.InfoFormat("ParseOutput() setting Appointment.Location to {0}", location);
						i.Item.Location = location;
					}
				}

				Int32 childSchedId;
				// A child schedule ID is taken only when a non-zero parent schedule ID was parsed
				// from the same reply.
				if ((schedId != 0) && Int32.TryParse(GetValue(OL_KEY_CHILD_SCHED_ID, buf), out childSchedId))
				{
					i.RsChildSchedId = childSchedId;
					log.InfoFormat("ParseOutput: ChildSchedId = {0}", childSchedId);
				}
			}

			log.InfoFormat("ParseOutput: schedId = {0}", schedId);
			log.InfoFormat("ParseOutput: response = {0}", response);
			log.InfoFormat("ParseOutput: overwriteLocation = {0}", overwriteLocation);
			log.InfoFormat("ParseOutput: location = {0}", location);

			log.Info("ParseOutput() exit");
			return response;
		}

		internal static Boolean HasTag(String tagName, String buf)
		{
			Int32 start;
			Int32 length;

			return GetTagPositions(tagName, buf, out start, out length);
		}

		/// <summary>
		/// Tags are matched ignoring case. The end tag is searched from the start of the buffer,
		/// not from the start tag. Both outputs start at -1, and found is true only when both tags
		/// occur.
		/// </summary>
		private static Boolean GetTagPositions(String tagName, String buf, out Int32 start, out Int32 length)
		{
			Boolean found = false;

			start = length = -1;

			if (!String.IsNullOrEmpty(buf))
			{
				String startTag = "<" + tagName + ">";
				String endTag = "</" + tagName + ">";

				start = buf.IndexOf(startTag, StringComparison.OrdinalIgnoreCase);

				if (start != -1)
				{
					Int32 end = buf.IndexOf(endTag, StringComparison.OrdinalIgnoreCase);

					found = (end != -1);
					length = end + endTag.Length - start;
				}
			}

			return found;
		}

		private String GetTagValue(String tagName, String buf)
		{
			String tagValue = null;

			Int32 start;
			Int32 length;

			if (GetTagPositions(tagName, buf, out start, out length))
			{
				// The substring keeps both tags, so the returned text is one complete element.
				tagValue = buf.Substring(start, length);
			}

			return tagValue;
		}

		// delim surround location variable so should be in form like "**%1**"
		private String ParseLocation(String location, String generatedLocation, String delim)
		{
			log.InfoFormat("ParseLocation() enter; params: itemLocation = '{0}', generatedLocation = '{1}', delim = '{2}'", location, generatedLocation, delim);

			// Strip out stuff in deliminaters
			String renderedLocation = RemoveGeneratedLocationText(location, delim, false);
			String wizLocation = generatedLocation;

			// 255 character limit on Outlook Location
			if (renderedLocation.Length + wizLocation.Length > 255)
			{
				// The length check counts the placeholder and delimiter characters in
				// renderedLocation. Rendered length 250 plus server text of 10 cuts the server
				// text to 5; Math.Max stops a negative length once the user text alone reaches
				// 255.
				wizLocation = wizLocation.Substring(0, Math.Max(0, 255 - renderedLocation.Length));
			}

			// The user's text may hold braces, so the placeholder is replaced rather than formatted.
			renderedLocation = renderedLocation.Replace("{0}", wizLocation);
			// When the server text is empty, the two delimiters end up side by side and are
			// removed: "A **{0}** B" becomes "A **** B", then "A  B".
			renderedLocation = renderedLocation.Replace(delim + delim, String.Empty);

			log.InfoFormat("ParseLocation() exit - result = '{0}'", renderedLocation);
			return String.IsNullOrEmpty(renderedLocation) ? null : renderedLocation;
		}

		private String RemoveGeneratedLocationText(String location, String delim)
		{
			return RemoveGeneratedLocationText(location, delim, true);
		}

		private String RemoveGeneratedLocationText(String location, String delim, Boolean stripDelim)
		{
			// With stripDelim false, the generated part is replaced by the placeholder "**{0}**"
			// (for delim "**"); with true, it is removed along with its delimiters.
			String replaceText = stripDelim ? String.Empty : delim + "{0}" + delim;
			String result = location;

			log.InfoFormat(
				"RemoveGeneratedLocationText() enter; params: itemLocation = '{0}', delim = '{1}', strip = {2}",
				location,
				delim,
				stripDelim);

			if (!String.IsNullOrEmpty(location))
			{
				// With "Room A **Old** extra" and "**", begin is 7 and end is 12, so the result is
				// "Room A " + replaceText + " extra".
				Int32 begin = location.IndexOf(delim);
				Int32 end = location.IndexOf(delim, begin + delim.Length);

				if (begin > -1)
				{
					result = location.Substring(0, begin) + replaceText;

					if (end > -1)
					{
						result += location.Substring(end + delim.Length);
					}
				}
				else
				{
					// With no delimiter in the text, the placeholder is appended: "Room A" becomes
					// "Room A**{0}**".
					result += replaceText;
				}
			}
			else
			{
				// An empty or null location gives just the placeholder, or an empty string when
				// stripping.
				result = replaceText;
			}

			log.InfoFormat("RemoveGeneratedLocationText() exit - result = '{0}'", result);
			return result;
		}

		private Int32 GetResponse(String buf)
		{
			Int32 resp = 0;
			// A missing or non-numeric response leaves resp at 0, so no state bits are set.
			Int32.TryParse(GetValue(OL_KEY_RESPONSE, buf), out resp);
			return resp;
		}

		private String GetValue(String key, String buf)
		{
			return GetValue(key, vbCrLf, buf);
		}

		private String GetValue(String key, String delim, String buf)
		{
			log.InfoFormat("GetValue() enter: key = {0}; string.IsNullOrEmpty(buf) ? {1}; (delim == vbCrLf) ? {2}",
				key, String.IsNullOrEmpty(buf), delim == vbCrLf);

			String value = null;

			if (!String.IsNullOrEmpty(buf))
			{
				// Takes the first match of key followed by "=". For "OL_Skip=1\r\n", the value is
				// "1".
				Int32 p1 = buf.IndexOf(key + "=");
				log.InfoFormat("pos1 = {0}", p1);

				if (p1 >= 0)
				{
					// Account for the "="
					p1 += key.Length + 1;
					Int32 p2 = buf.IndexOf(delim, p1);
					log.InfoFormat("pos1 = {0}; pos2 = {1}", p1, p2);

					// Returns null when the key or its end delimiter is missing, so the last value
					// in the buffer needs a trailing delimiter.
					if (p2 > 0)
					{
						value = buf.Substring(p1, p2 - p1);
					}
				}
			}

			log.InfoFormat("GetValue() exit - result = '{0}'", value);
			return value;
		}

		internal void HandleRSData(string buf)
		{
			string data = GetTagValue(DATA_TAG, buf);
			if (data != null)
			{
				XmlDocument doc = new XmlDocument();
				// With the resolver cleared, external references in the reply are not fetched
				// while loading.
				doc.XmlResolver = null;
				doc.Load(new StringReader(data));

				// The element name is matched as it appears in the reply, so the "/RSData" root in
				// the XPath matches only a tag written with that exact case.
				HandleEmailFlags(doc);
			}
		}

		private void HandleEmailFlags(XmlDocument doc)
		{
			XmlNodeList flags = doc.SelectNodes("/RSData/EmailFlags/EmailFlag");

			foreach (XmlNode flag in flags)
			{
				String key = GetAttrValue(flag, "key");
				String value = GetAttrValue(flag, "value");
				// Flags without both attributes are skipped. A repeated key keeps the last value
				// seen.
				if (key != null && value != null)
				{
					if (m_EmailFlags.ContainsKey(key))
						m_EmailFlags[key] = value;
					else
						m_EmailFlags.Add(key, value);
				}
			}
		}

		private String GetAttrValue(XmlNode node, String attrName)
		{
			string attrVal = null;
			XmlAttribute attr = node.Attributes[attrName];
			if (attr != null)
			{
				attrVal = attr.Value;
			}
			return attrVal;
		}

		#region Debugging methods

		internal static void DumpItemProperties(AppointmentItemWrapper910SP3 i)
		{
			// Wrapped in a using block so the property collection is released when dumping ends.
			using (ComWrapper910SP3<ItemProperties> props = new ComWrapper910SP3<ItemProperties>(i.Item.ItemProperties))
			{
				Microsoft.Office.Interop.Outlook.PropertyAccessor pa = i.Item.PropertyAccessor;
				log.InfoFormat("PidLidMeetingType, dispidMeetingType = {0}", pa.GetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00260003"));
				// Logs whether the meeting status ranks above olMeeting.
				log.InfoFormat("MeetingStatus = {0} => IsGuest ? {1}", i.Item.MeetingStatus, (i.Item.MeetingStatus > OlMeetingStatus.olMeeting));
				log.Info(DumpItemProperties(props));
			}
		}

		internal static String DumpItemProperties(ComWrapper910SP3<ItemProperties> props)
		{
			StringBuilder retVal = new StringBuilder();

			// Outlook collections are 1-based, so the loop runs from 1 up to and including Count.
			for (Int32 index = 1; index <= props.Item.Count; index++)
			{
				using (ComWrapper910SP3<ItemProperty> ip = new ComWrapper910SP3<ItemProperty>(props.Item[index]))
				{
					String itemName = "[Unknown]";
					Object itemValue = itemName;

					// Name and value are read separately, so one failed read still logs the other,
					// with "[Unknown]" in place of the failed one.
					try
					{
						itemName = ip.Item.Name;
					}
					catch (Exception) { }

					try
					{
						itemValue = ip.Item.Value;
					}
					catch (Exception) { }

					retVal.Append(DumpNameValuePair(itemName, itemValue));
				}
			}

			return retVal.ToString();
		}

		internal static String DumpUserProperties(ComWrapper910SP3<UserProperties> props)
		{
			StringBuilder retVal = new StringBuilder();

			// Same pattern as the item property dump, applied to user-defined properties.
			for (Int32 index = 1; index <= props.Item.Count; index++)
			{
				using (ComWrapper910SP3<UserProperty> up = new ComWrapper910SP3<UserProperty>(props.Item[index]))
				{
					String itemName = "[Unknown]";
					Object itemValue = itemName;

					try
					{
						itemName = up.Item.Name;
					}
					catch (Exception) { }

					try
					{
						itemValue = up.Item.Value;
					}
					catch (Exception) { }

					retVal.Append(DumpNameValuePair(itemName, itemValue));
				}
			}

			return retVal.ToString();
		}

		private static String DumpNameValuePair(String name, Object value)
		{
			// Each pair ends with CR LF, so the joined dump logs one property per line.
			return String.Format("{0} = '{1}';{2}", name, value, vbCrLf);
		}

		#endregion
	}
}
