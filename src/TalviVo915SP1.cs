/*
 * Hosts an Outlook appointment form region whose embedded WebBrowser shows pages from a remote
 * scheduling site and posts the appointment's data to it. The nested factory shows the region only
 * when the add-in runs as ver915SP1, the item wrapper is valid and the base URL is valid. When the
 * region is shown, it loads about:blank and then posts to OutlookSaveRecur.asp. After that, each
 * completed page body goes through Helper.HandleResponse, and the result name it returns picks the
 * next post: a conflict check, an update, or a re-initialising OutlookDisplay.asp post. Property
 * changes repost only when the built parameter string differs from the last one sent, and closing
 * the region can send a delete or an edit.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using log4net;

namespace TalviVo
{
    [ToolboxItemAttribute(false)]
    partial class TalviVo915SP1 : FormRegionControl
    {
        // Member variables
        private const string BLANK_PAGE     = "about:blank";

        /// <summary>
        /// Parameter string of the last post made through UpdateRS, shared by every page UpdateRS
        /// posts to; an equal string suppresses the next post.
        /// </summary>
        private string m_LastPostString     = null;
        /// <summary>
        /// Serves the same purpose for UpdateRecurRS but is tracked separately, so a recurrence
        /// post never suppresses a following UpdateRS post with identical parameters.
        /// </summary>
        private string m_LastRecurPostString = null;
        private int m_Response              = 0;
        /// <summary>
        /// Set from the item when the region shows, and set to true later by Appointment_Write or
        /// by a response that reports savedBefore; TalviVo_FormRegionClosed posts nothing while it
        /// is false.
        /// </summary>
        private bool m_SavedBefore          = false;
        private TalviVoHelper915SP1 m_helper = null;
        private AppointmentItemWrapper920RU5 m_Item = null;
        /// <summary>
        /// Raised by responses that need a fresh OutlookDisplay.asp post, and cleared right after
        /// InitRS has posted it.
        /// </summary>
        private bool m_ShouldReInit         = false;
        /// <summary>
        /// Captured once at showing as the inverse of SavedBefore; it is handed to the wrapper on
        /// close, so the edit knows whether the appointment was new when the region opened.
        /// </summary>
        private bool m_IsNew                = false;

#region Logger

        private static readonly ILog log = LogManager.GetLogger(typeof(TalviVo915SP1));

#endregion

#region Form Region Factory

        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute("IPM.Appointment")]
        [Microsoft.Office.Tools.Outlook.FormRegionNameAttribute("TalviVo.TalviVo915SP1")]
        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute("IPM.OLE.CLASS")]
        public class TalviVoFactory : Microsoft.Office.Tools.Outlook.IFormRegionFactory
        {
            public event System.EventHandler<Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs> FormRegionInitializing;
            private Microsoft.Office.Tools.Outlook.FormRegionManifest _Manifest;

            [System.Diagnostics.DebuggerNonUserCode()]
            public TalviVoFactory()
            {
                _Manifest = new Microsoft.Office.Tools.Outlook.FormRegionManifest();
                TalviVo915SP1.InitializeManifest(this._Manifest);
                this.FormRegionInitializing += new System.EventHandler<Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs>(this.TalviVoFactory_FormRegionInitializing);
            }

            /// <summary>
            /// Decides whether the Form Region is shown for the item
            /// </summary>
            private void TalviVoFactory_FormRegionInitializing(object sender, Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs e)
            {
                // Every other version falls through to the cancel at the end, so the region only
                // ever appears for ver915SP1.
                if (Globals.ThisAddIn.version.Equals(versions.ver915SP1))
                {
                    log.Info("TalviVoFactory_FormRegionInitializing() enter");

                    using (AppointmentItemWrapper920RU5 itemWrapper = new AppointmentItemWrapper920RU5(e.OutlookItem))
                    {
                        // Cancels when the item is not a valid appointment wrapper or the base URL
                        // check fails; only accepted items get their stamp initialised.
                        e.Cancel = !itemWrapper.IsValid || !TalviVoHelper915SP1.RsBaseURLValid;
                        if (!e.Cancel)
                        {
                            TalviVoHelper915SP1.InitItemStamp(itemWrapper);
                        }
                    }

                    log.Info("will cancel? " + e.Cancel);
                    ComHelper920RU5.Release("TalviVoFactory_FormRegionInitializing", e.OutlookItem);
                    System.GC.Collect();

                    log.Info("TalviVoFactory_FormRegionInitializing() exit");
                    return;
                }

                log.Info("TalviVoFactory_FormRegionInitializing() - Not 915SP1 - canceling...");
                e.Cancel = true;
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            public Microsoft.Office.Tools.Outlook.FormRegionManifest Manifest
            {
                get
                {
                    return this._Manifest;
                }
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            Microsoft.Office.Tools.Outlook.IFormRegion Microsoft.Office.Tools.Outlook.IFormRegionFactory.CreateFormRegion(Outlook.FormRegion formRegion)
            {
                TalviVo915SP1 form = new TalviVo915SP1(formRegion);
                form.Factory = this;
                return form;
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            byte[] Microsoft.Office.Tools.Outlook.IFormRegionFactory.GetFormRegionStorage(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                // Kind reports a Windows Forms region, so no region storage is supplied and this
                // call throws NotSupportedException.
                throw new System.NotSupportedException();
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            bool Microsoft.Office.Tools.Outlook.IFormRegionFactory.IsDisplayedForItem(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                // Raises FormRegionInitializing with fresh args that start uncancelled, and the
                // region is displayed unless a handler sets Cancel. The constructor always
                // subscribes one handler, so in practice the version, validity and URL checks
                // decide.
                if (this.FormRegionInitializing != null)
                {
                    Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs cancelArgs = new Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, false);
                    this.FormRegionInitializing(this, cancelArgs);
                    return !cancelArgs.Cancel;
                }
                return true;
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            string Microsoft.Office.Tools.Outlook.IFormRegionFactory.Kind
            {
                get
                {
                    return "FormRegion.WindowsForms";
                }
            }
        }

#endregion

#region Constructor and Destructor
        public TalviVo915SP1(Outlook.FormRegion formRegion): base ((Outlook.FormRegion)formRegion)
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches the DocumentCompleted handler added in TalviVo_FormRegionShowing, so
                // the browser no longer calls into a disposed region.
                if (wbRS != null)
                {
                    wbRS.DocumentCompleted -= new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WbRS_DocumentCompletedEventHandler);
                }

                if (components != null)
                {
                    components.Dispose();
                }

                // The helper is disposed only if the Helper property ever created it.
                if (m_helper != null)
                {
                    m_helper.Dispose();
                }
                ReleaseItemEvents();
            }
            base.Dispose(disposing);
            System.GC.Collect();
        }
#endregion

#region Properties

        private TalviVoHelper915SP1 Helper
        {
            get
            {
                // Created lazily on first use and reused afterwards.
                if (m_helper == null)
                {
                    return m_helper = new TalviVoHelper915SP1();
                }

                return m_helper;
            }
        }
#endregion

#region Event Handlers
        private void TalviVo_FormRegionShowing(object sender, System.EventArgs e)
        {
            log.Info("TalviVo_FormRegionShowing() enter");

            // determine if this is a new appointment and
            // check if this Form Region was saved before
            m_SavedBefore = Item.SavedBefore;
            m_IsNew = !m_SavedBefore;

            // The handler is attached before any navigation, so the about:blank completion can
            // fill in the Processing text. The OutlookSaveRecur.asp post follows at once, and its
            // response drives the chain in WbRS_DocumentCompletedEventHandler.
            wbRS.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WbRS_DocumentCompletedEventHandler);
            wbRS.Navigate(BLANK_PAGE);
            UpdateRecurRS("OutlookSaveRecur.asp", Item);
            Item.SetBriravexID();

            log.Info("TalviVo_FormRegionShowing() exit");
        }

        /// <summary>
        /// Deal with the closing of the Form Region - sending a delete if there has been no save done
        /// </summary>
        private void TalviVo_FormRegionClosed(object sender, System.EventArgs e)
        {
            ReleaseItemEvents();

            // Uses a separate wrapper on OutlookItem, disposed at the end of this block, for the
            // final decision.
            using (AppointmentItemWrapper920RU5 itemWrapper = new AppointmentItemWrapper920RU5(OutlookItem))
            {
                log.InfoFormat("TalviVo_FormRegionClosed() enter: IsValid ? {0}", itemWrapper.IsValid);
                if (itemWrapper.IsValid)
                {
                    log.InfoFormat("TalviVo_FormRegionClosed() enter: RsSchedId = {0}", itemWrapper.RsSchedId);
                    // Nothing is posted unless the region saw a save. Among saved regions, an item
                    // that is neither Saved nor SavedBefore has its schedule deleted, and a Saved
                    // item is sent as an edit carrying the IsNew value captured at showing.
                    if (m_SavedBefore)
                    {
                        log.InfoFormat("Saved ? {0}, SavedBefore = {1}", itemWrapper.Saved, m_SavedBefore);
                        if (!(itemWrapper.Saved || itemWrapper.SavedBefore))
                        {
                            // delete the schedule
                            SelectedItem920RU5 selItem = new SelectedItem920RU5(itemWrapper);
                            selItem.SavedBefore = true;
                            Helper.ProcessRSDelete(selItem);
                        }
                        else if (itemWrapper.Saved)
                        {
                            // Calling ProcessRSEdit() in case we have updated recurring items(deleted/modified one(s)) within a series
                            itemWrapper.IsNew = m_IsNew;
                            itemWrapper.SavedBefore = true;
                            Helper.ProcessRSEdit(itemWrapper, true, false);
                        }
                    }
                }
            }
            System.GC.Collect();

            log.Info("TalviVo_FormRegionClosed() exit");
        }

        /// <summary>
        /// Event handler for when the appointment is saved
        /// </summary>
        private void Appointment_Write(ref bool Cancel)
        {
            log.Info("Appointment_Write get called.");
            // Determine if the item was previously saved - this is used to detect new appointments and appointments that have been
            // cancelled/or closed before they have been saved.
            m_SavedBefore = true;
        }

        /// <summary>
        /// Event Handler for when a property of the appointment is modified
        /// </summary>
        private void ApptEvents_PropertyChange(string Name)
        {
            log.InfoFormat("ApptEvents_PropertyChange() enter - Name = {0}", Name);
            // End, Subject, IsRecurring, Sensitivity and AllDayEvent repost the recurrence data,
            // and attendee changes post to OutlookAttendee.asp. Every other property, Start
            // included, posts nothing.
            switch (Name)
            {
                case "End":
                case "Subject":
                case "IsRecurring":
                case "Sensitivity":
                case "AllDayEvent":
                    UpdateRecurRS("OutlookSaveRecur.asp", Item);
                    break;
                case "RequiredAttendees":
                case "OptionalAttendees":
                    UpdateRS("OutlookAttendee.asp", Item);
                    break;

                default:
                    break;
            }

            log.Info("ApptEvents_PropertyChange() exit");
        }

        private void WbRS_DocumentCompletedEventHandler(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            log.InfoFormat("WbRS_DocumentCompletedEventHandler: processing URL '{0}'", wbRS.Url);

            // handle only document events from the current URL
            if (wbRS.Url != e.Url)
            {
                log.InfoFormat("DocumentCompleted was fired for URL: '{0}', page URL is '{1}', skipping ...", e.Url, wbRS.Url);
                return;
            }

            // skip initial about:blank page
            if (wbRS.Url.ToString() == BLANK_PAGE &&
                wbRS.Document != null &&
                wbRS.Document.Body != null)
            {
                // this is needed to show the content for the about:blank page in the background color of the page (e.g. white)
                wbRS.Document.Body.InnerHtml = string.Format("<i>{0}</i>", Resources.Strings.Processing);
                return;
            }

            // mark for later use
            string result = string.Empty;
            string innerHTML = null;

            log.InfoFormat("(wbRS.Document != null) ? {0}; (wbRS.Document.Body != null) ? {1}", wbRS.Document != null, wbRS.Document != null && wbRS.Document.Body != null);
            // innerHTML stays null when the document or body is missing, and it is still passed to
            // HandleResponse.
            if (wbRS.Document != null && wbRS.Document.Body != null)
            {
                innerHTML = wbRS.Document.Body.InnerHtml;
                log.InfoFormat("got buffer, length = {0}", innerHTML != null ? innerHTML.Length : 0);
                log.InfoFormat("BriravexEntryID = {0}", Item.BriravexEntryID);
            }

            int savedBefore;
            // HandleResponse returns a response code and outputs the result page name and a
            // savedBefore flag. A nonzero flag marks the region as saved, but a zero never clears
            // m_SavedBefore.
            m_Response = Helper.HandleResponse(out result, out savedBefore, Item, innerHTML, false);
            if (savedBefore != 0)
            {
                m_SavedBefore = true;
            }

            // The result name chains the posts. OutlookSaveRecur leads to the conflict check for a
            // recurring item or to OutlookUpdate.asp otherwise, and OutlookCheckRecurConflicts
            // leads to OutlookUpdate.asp. When UpdateRS skips because nothing changed, the flag
            // makes InitRS post OutlookDisplay.asp instead.
            switch (result)
            {
                case "OutlookUpdate":
                    // reinitialize
                    m_ShouldReInit = true;
                    break;
                case "OutlookSaveRecur":
                    // a recurring item gets its conflicts checked, any other item is updated
                    if (Item.Item.IsRecurring)
                    {
                        CheckRecurConflicts(Item);
                    }
                    else if (!UpdateRS("OutlookUpdate.asp", Item))
                    {
                        m_ShouldReInit = true;
                    }
                    break;
                case "OutlookCheckRecurConflicts":
                    // we need to recheck rs - sometimes it is timing
                    if (!UpdateRS("OutlookUpdate.asp", Item))
                    {
                        m_ShouldReInit = true;
                    }
                    break;
                // Returns with the flag still set, so the login page stays on screen and the next
                // processed document performs the re-initialisation.
                case "Login":
                    // need to login to reauth
                    m_ShouldReInit = true;
                    return;
                default:
                    break;
            }

            // should re-init
            if (m_ShouldReInit)
            {
                InitRS(Item);
                m_ShouldReInit = false;
            }

            log.InfoFormat("WbRS_DocumentCompletedEventHandler: processed; page was '{1}'", wbRS.Url.ToString(), result);
        }

        /// <summary>
        /// Initializes the required RS item(s)
        /// </summary>
        void InitRS(AppointmentItemWrapper920RU5 i)
        {
            log.Info("InitRS() enter");

            // Always posts, without comparing against earlier parameter strings.
            WebSubmitter920RU5 submitter = new WebSubmitter920RU5(TalviVoHelper915SP1.RsBaseURL, "OutlookDisplay.asp");
            submitter = i.GetQuery(submitter);
            PostRS(submitter);

            log.Info("InitRS() exit");
        }

        /// <summary>
        /// Updates the RS item
        /// </summary>
        bool UpdateRS(string page, AppointmentItemWrapper920RU5 i)
        {
            bool isUpdated = false;
            log.Info("UpdateRS() enter");

            WebSubmitter920RU5 submitter = i.GetQuery(new WebSubmitter920RU5(TalviVoHelper915SP1.RsBaseURL, page));
            string buffer = submitter.GetParamData();
            // For example, two attendee changes that build the same parameter string post only
            // once. The second call returns false, which the completion handler treats as a cue to
            // re-initialise.
            if ((isUpdated = (buffer != m_LastPostString)))
            {
                m_LastPostString = buffer;
                PostRS(submitter);
            }

            log.Info("UpdateRS() exit");
            return isUpdated;
        }

        /// <summary>
        /// Updates the RS item
        /// </summary>
        void UpdateRecurRS(string page, AppointmentItemWrapper920RU5 i)
        {
            log.Info("UpdateRecurRS() enter");

            WebSubmitter920RU5 submitter = i.GetQuery(new WebSubmitter920RU5(TalviVoHelper915SP1.RsBaseURL, page));
            string buffer = submitter.GetParamData();

            // Unlike UpdateRS, this returns nothing; an unchanged string simply means no
            // navigation.
            if (m_LastRecurPostString != buffer)
            {
                m_LastRecurPostString = buffer;
                PostRS(submitter);
            }

            log.Info("UpdateRecurRS() exit");
        }

        /// <summary>
        /// Posts data using the provided submitter
        /// </summary>
        private void PostRS(WebSubmitter920RU5 submitter)
        {
            log.Warn("PostRS() enter");

            // Posting is a browser navigation that carries the submitter's bytes and
            // IEForm920RU5.HEADERS. The reply arrives later through
            // WbRS_DocumentCompletedEventHandler rather than being returned here.
            this.wbRS.Navigate(submitter.URL, string.Empty, submitter.GetPostBytes(), IEForm920RU5.HEADERS);

            log.Warn("PostRS() exit");
        }

        void CheckRecurConflicts(AppointmentItemWrapper920RU5 item)
        {
            log.Info("CheckRecurConflicts() enter");
            // Posts unconditionally, with no check against the last parameter strings.
            WebSubmitter920RU5 submitter = item.GetQuery(new WebSubmitter920RU5(TalviVoHelper915SP1.RsBaseURL, "OutlookCheckRecurConflicts.asp"));
            PostRS(submitter);
            log.Info("CheckRecurConflicts() exit");
        }

#endregion

#region Region Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser wbRS;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.wbRS = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // wbRS
            // 
            this.wbRS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wbRS.IsWebBrowserContextMenuEnabled = false;
            this.wbRS.Location = new System.Drawing.Point(0, 0);
            this.wbRS.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbRS.Name = "wbRS";
            this.wbRS.Size = new System.Drawing.Size(524, 426);
            this.wbRS.TabIndex = 0;
            // 
            // TalviVo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.wbRS);
            this.Name = "TalviVo";
            this.Size = new System.Drawing.Size(524, 426);
            this.FormRegionClosed += new System.EventHandler(this.TalviVo_FormRegionClosed);
            this.FormRegionShowing += new System.EventHandler(this.TalviVo_FormRegionShowing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest)
        {
            // Reads the page icon from this class's resources; the factory constructor runs this
            // once for each factory it builds.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TalviVo915SP1));
            manifest.Description = "Resource Scheduler";
            manifest.FormRegionName = "Resource Scheduler";
            manifest.Icons.Page = ((System.Drawing.Image)(resources.GetObject("TalviVo.Manifest.Icons.Page")));
            manifest.Title = "Resource Scheduler";
            manifest.Version = "1.0.0.0";

        }

        #endregion
    }
}
