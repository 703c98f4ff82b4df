/*
 * Hosts an embedded WebBrowser inside an Outlook appointment form region and keeps a web page in
 * step with the appointment. When the region shows, a blank page displays a processing note, then
 * the appointment's data is posted to OutlookSave.asp; later property changes repost only when the
 * posted data differs. Each completed page is passed to the helper's HandleResponse, which may
 * report a save or a login page; after a login page, the next completed page triggers a full
 * re-post to OutlookDisplay.asp. When the region closes, the helper is asked to process a delete
 * or an edit. The nested factory decides, per item, whether the region is shown at all.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using OutlookApp = Microsoft.Office.Interop.Outlook.Application;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Tools;
using System.Diagnostics;
using System.Windows.Forms;

namespace TalviVo
{
    /// <summary>
    /// Form region UI
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    internal partial class TalviVo920RU5 : Microsoft.Office.Tools.Outlook.FormRegionControl
    {
        #region Const

        /// <summary>
        /// Loaded first so its DocumentCompleted can show the processing message before the first
        /// real post finishes.
        /// </summary>
        private const string BLANK_PAGE = "about:blank";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TalviVo920RU5));

        #endregion

        #region Data members

        /// <summary>
        /// Parameter string of the last post from UpdateRS; an update whose data equals it sends
        /// nothing.
        /// </summary>
        private string m_LastPostString;
        /// <summary>
        /// Response state returned by HandleResponse and passed back into the next call, so each
        /// completed page sees the previous result.
        /// </summary>
        private int m_Response;
        /// <summary>
        /// Set true by the Showing event, by Appointment_Write or by a response that reports a
        /// save; FormRegionClosed does nothing unless it is true.
        /// </summary>
        private bool m_SavedBefore;
        private TalviVoHelper920RU5 m_helper;
        private AppointmentItemWrapper920RU5 m_Item;
        /// <summary>
        /// Set after a login page so that the next completed non-login page re-posts the full
        /// display request.
        /// </summary>
        private bool m_ShouldReInit;
        /// <summary>
        /// True when the appointment had not been saved before the region showed; copied onto the
        /// item before edit processing on close.
        /// </summary>
        private bool m_IsNew;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser wbRS;

        #endregion

        #region Constructor

        public TalviVo920RU5(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            : base(formRegion)
        {
            this.InitializeComponent();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Unhooks the browser's DocumentCompleted handler first, so no response is handled while
        /// the helper and item events are being released, then forces a garbage collection after
        /// base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.wbRS != null)
                {
                    this.wbRS.DocumentCompleted -= new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WbRS_DocumentCompletedEventHandler);
                }
                if (this.components != null)
                {
                    this.components.Dispose();
                }
                if (this.m_helper != null)
                {
                    this.m_helper.Dispose();
                }
                this.ReleaseItemEvents();
            }
            base.Dispose(disposing);
            GC.Collect();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Creates the helper lazily on first use; Dispose disposes it only if it was ever created.
        /// </summary>
        private TalviVoHelper920RU5 Helper
        {
            get
            {
                if (this.m_helper == null)
                {
                    this.m_helper = new TalviVoHelper920RU5();
                }
                return this.m_helper;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Order matters: the completion handler is attached before the blank navigation and the
        /// first post, so both completions reach it.
        /// </summary>
        private void TalviVo_FormRegionShowing(object sender, System.EventArgs e)
        {
            log.Info("TalviVo_FormRegionShowing() enter");
            this.m_SavedBefore = this.Item.SavedBefore;
            this.m_IsNew = !this.m_SavedBefore;
            this.wbRS.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WbRS_DocumentCompletedEventHandler);
            this.wbRS.Navigate(BLANK_PAGE);
            // Because m_LastPostString starts null, this first post always differs from the last
            // one and is always sent.
            this.UpdateRS("OutlookSave.asp", this.Item);
            this.Item.SetBriravexID();
            log.Info("TalviVo_FormRegionShowing() exit");
        }

        /// <summary>
        /// Event handlers are released first so no PropertyChange post starts while the closing
        /// item is inspected through a fresh wrapper.
        /// </summary>
        private void TalviVo_FormRegionClosed(object sender, System.EventArgs e)
        {
            this.ReleaseItemEvents();
            using (AppointmentItemWrapper920RU5 item = new AppointmentItemWrapper920RU5(this.OutlookItem))
            {
                log.InfoFormat("TalviVo_FormRegionClosed() enter: IsValid ? {0}", item.IsValid);
                if (item.IsValid)
                {
                    log.InfoFormat("TalviVo_FormRegionClosed() enter: RsSchedId = {0}", item.RsSchedId);
                    // Only items seen as saved during this session are processed; a never-saved
                    // new appointment that is closed sends nothing.
                    if (this.m_SavedBefore)
                    {
                        log.InfoFormat("Saved ? {0}, SavedBefore = {1}", item.Saved, this.m_SavedBefore);
                        // Neither saved now nor saved before is treated as a discarded
                        // appointment, which is sent to ProcessRSDelete with SavedBefore set on
                        // the selection.
                        if (!item.Saved && !item.SavedBefore)
                        {
                            SelectedItem920RU5 selected = new SelectedItem920RU5(item);
                            selected.SavedBefore = true;
                            this.Helper.ProcessRSDelete(selected);
                        }
                        else if (item.Saved)
                        {
                            // A saved item takes the IsNew state captured when the region showed,
                            // so the edit can tell a first save from a later one.
                            item.IsNew = this.m_IsNew;
                            item.SavedBefore = true;
                            this.Helper.ProcessRSEdit(item, true, false);
                        }
                    }
                }
            }
            GC.Collect();
            log.Info("TalviVo_FormRegionClosed() exit");
        }

        /// <summary>
        /// Marks the appointment as saved so the close handler will process it.
        /// </summary>
        private void Appointment_Write(ref bool Cancel)
        {
            log.Info("Appointment_Write get called.");
            this.m_SavedBefore = true;
        }

        private void ApptEvents_PropertyChange(string Name)
        {
            log.InfoFormat("ApptEvents_PropertyChange() enter - Name = {0}", Name);
            // Time, subject, recurrence, sensitivity and all-day changes repost to
            // OutlookSave.asp; attendee changes repost to OutlookAttendee.asp; any other property
            // is ignored.
            switch (Name)
            {
                case "End":
                case "Subject":
                case "IsRecurring":
                case "Sensitivity":
                case "AllDayEvent":
                    this.UpdateRS("OutlookSave.asp", this.Item);
                    break;
                case "RequiredAttendees":
                case "OptionalAttendees":
                    this.UpdateRS("OutlookAttendee.asp", this.Item);
                    break;
            }
            log.Info("ApptEvents_PropertyChange() exit");
        }

        private void WbRS_DocumentCompletedEventHandler(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            log.InfoFormat("WbRS_DocumentCompletedEventHandler: processing URL '{0}'", this.wbRS.Url);
            // Skips completion events for URLs other than the browser's current page, such as
            // inner frames, so each page is handled once.
            if (this.wbRS.Url != e.Url)
            {
                log.InfoFormat("DocumentCompleted was fired for URL: '{0}', page URL is '{1}', skipping ...", e.Url, this.wbRS.Url);
                return;
            }

            // The blank page only shows the localized processing text and is never passed to
            // HandleResponse.
            if (this.wbRS.Url.ToString() == BLANK_PAGE && this.wbRS.Document != null && this.wbRS.Document.Body != null)
            {
                this.wbRS.Document.Body.InnerHtml = string.Format("<i>{0}</i>", TalviVo.Resources.Strings.Processing);
                return;
            }

            string page = string.Empty;
            string buffer = null;
            int saved;
            bool isAnchor = false;

            log.InfoFormat("(wbRS.Document != null) ? {0}; (wbRS.Document.Body != null) ? {1}",
                this.wbRS.Document != null,
                this.wbRS.Document != null && this.wbRS.Document.Body != null);
            // With no document or body the buffer stays null and HandleResponse still runs with
            // that null buffer.
            if (this.wbRS.Document != null && this.wbRS.Document.Body != null)
            {
                buffer = this.wbRS.Document.Body.InnerHtml;
                log.InfoFormat("got buffer, length = {0}", buffer != null ? buffer.Length : 0);
                log.InfoFormat("BriravexEntryID = {0}", this.Item.BriravexEntryID);
            }

            // A URL ending in "#" is flagged as an in-page anchor navigation for HandleResponse.
            if (this.wbRS.Url.ToString().EndsWith("#"))
            {
                isAnchor = true;
            }

            this.m_Response = this.Helper.HandleResponse(out page, out saved, this.Item, buffer, false, this.m_Response, isAnchor);
            if (saved != 0)
            {
                this.m_SavedBefore = true;
            }

            // A login page ends handling here and leaves the re-post for the next completed page,
            // which follows the login.
            if (page == "Login")
            {
                this.m_ShouldReInit = true;
                return;
            }

            // The flag is cleared after InitRS, so a single login triggers only one re-post.
            if (this.m_ShouldReInit)
            {
                this.InitRS(this.Item);
                this.m_ShouldReInit = false;
            }

            log.InfoFormat("WbRS_DocumentCompletedEventHandler: processed; page was '{1}'", this.wbRS.Url.ToString(), page);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Posts the full appointment query to OutlookDisplay.asp without the duplicate check used
        /// by UpdateRS.
        /// </summary>
        private void InitRS(AppointmentItemWrapper920RU5 item)
        {
            log.Info("InitRS() enter");
            WebSubmitter920RU5 submitter = new WebSubmitter920RU5(TalviVoHelper920RU5.RsBaseURL, "OutlookDisplay.asp");
            submitter = item.GetQuery(submitter);
            this.PostRS(submitter);
            log.Info("InitRS() exit");
        }

        /// <summary>
        /// Returns whether a post was sent. The parameter string is compared with the last post; if
        /// two property changes in a row build the same data, only the first navigates.
        /// </summary>
        private bool UpdateRS(string page, AppointmentItemWrapper920RU5 item)
        {
            bool changed = false;
            log.Info("UpdateRS() enter");
            WebSubmitter920RU5 submitter = item.GetQuery(new WebSubmitter920RU5(TalviVoHelper920RU5.RsBaseURL, page));
            string postData = submitter.GetParamData();
            changed = this.m_LastPostString != postData;
            if (changed)
            {
                this.m_LastPostString = postData;
                // The same parameters are sent both as the query string and, through PostRS, as
                // the POST body.
                submitter.URL = submitter.URL + "?" + postData;
                this.PostRS(submitter);
            }
            log.Info("UpdateRS() exit");
            return changed;
        }

        /// <summary>
        /// Navigates with an empty target frame, sending the submitter's POST bytes and the fixed
        /// IEForm920RU5 headers.
        /// </summary>
        private void PostRS(WebSubmitter920RU5 submitter)
        {
            log.Warn("PostRS() enter");
            this.wbRS.Navigate(submitter.URL, "", submitter.GetPostBytes(), IEForm920RU5.HEADERS);
            log.Warn("PostRS() exit");
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Builds the browser to fill the region with its context menu turned off, and wires the
        /// Showing and Closed events.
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
        /// Fills the manifest with the region's name, title, description, version and the page icon
        /// from resources.
        /// </summary>
        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest)
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TalviVo920RU5));
            manifest.Description = "Resource Scheduler";
            manifest.FormRegionName = "Resource Scheduler";
            manifest.Icons.Page = (System.Drawing.Image)resources.GetObject("TalviVo.Manifest.Icons.Page");
            manifest.Title = "Resource Scheduler";
            manifest.Version = "1.0.0.0";
        }

        #endregion

        #region Form Region Factory

        /// <summary>
        /// Registers the region for appointment items and for the IPM.OLE.CLASS message class under
        /// the given region name.
        /// </summary>
        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute(Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute.Appointment)]
        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute("IPM.OLE.CLASS")]
        [Microsoft.Office.Tools.Outlook.FormRegionNameAttribute("TalviVo.TalviVo920RU5")]
        public class TalviVoFactory : Microsoft.Office.Tools.Outlook.IFormRegionFactory
        {
            private Microsoft.Office.Tools.Outlook.FormRegionManifest _Manifest;

            public event System.EventHandler<Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs> FormRegionInitializing;

            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public TalviVoFactory()
            {
                this._Manifest = new Microsoft.Office.Tools.Outlook.FormRegionManifest();
                TalviVo920RU5.InitializeManifest(this._Manifest);
                this.FormRegionInitializing += new System.EventHandler<Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs>(this.TalviVoFactory_FormRegionInitializing);
            }

            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public Microsoft.Office.Tools.Outlook.FormRegionManifest Manifest
            {
                get
                {
                    return this._Manifest;
                }
            }

            /// <summary>
            /// Creates one region control per Outlook form region and links it back to this
            /// factory.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            Microsoft.Office.Tools.Outlook.IFormRegion Microsoft.Office.Tools.Outlook.IFormRegionFactory.CreateFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            {
                TalviVo920RU5 form = new TalviVo920RU5(formRegion);
                form.Factory = this;
                return form;
            }

            /// <summary>
            /// No stored form layout is supplied; the region is given as a Windows Forms control,
            /// as Kind reports.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            byte[] Microsoft.Office.Tools.Outlook.IFormRegionFactory.GetFormRegionStorage(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Returns the inverse of Cancel set by the initializing handlers, and true when no
            /// handler is attached.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            bool Microsoft.Office.Tools.Outlook.IFormRegionFactory.IsDisplayedForItem(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                if (this.FormRegionInitializing != null)
                {
                    Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs cancelArgs = new Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, false);
                    this.FormRegionInitializing(this, cancelArgs);
                    return !cancelArgs.Cancel;
                }
                else
                {
                    return true;
                }
            }

            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            string Microsoft.Office.Tools.Outlook.IFormRegionFactory.Kind
            {
                get
                {
                    return "FormRegion.WindowsForms";
                }
            }

            #region Event Handler

            /// <summary>
            /// Cancels the region for any add-in version other than ver920RU5, for an invalid item,
            /// or when the base URL is invalid; only an accepted item gets InitItemStamp.
            /// </summary>
            void TalviVoFactory_FormRegionInitializing(object sender, Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs e)
            {
                // Only allows run on ver 920RU5
                if (Globals.ThisAddIn.version.Equals(versions.ver920RU5))
                {
                    log.Info("TalviVoFactory_FormRegionInitializing() enter");
                    using (AppointmentItemWrapper920RU5 i = new AppointmentItemWrapper920RU5(e.OutlookItem))
                    {
                        e.Cancel = !i.IsValid || !TalviVoHelper920RU5.RsBaseURLValid;
                        if (!e.Cancel)
                        {
                            TalviVoHelper920RU5.InitItemStamp(i);
                        }
                    }
                    log.Info("will cancel? " + e.Cancel.ToString());
                    // The event's Outlook item is released and a collection is forced whether or
                    // not the region was cancelled.
                    ComHelper920RU5.Release("TalviVoFactory_FormRegionInitializing", e.OutlookItem);
                    GC.Collect();
                    log.Info("TalviVoFactory_FormRegionInitializing() exit");
                }
                else
                {
                    log.Info("TalviVoFactory_FormRegionInitializing() - Not 920RU5 - canceling...");
                    e.Cancel = true;
                }
            }

            #endregion
        }

        #endregion
    }
}
