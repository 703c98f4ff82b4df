/*
 * Hosts a WebBrowser in an appointment form region and keeps a server page in step with the
 * appointment by posting the item's fields to server pages. The nested factory decides whether the
 * region appears at all. On showing, the control records the item's saved state, shows a
 * placeholder page and posts the recurrence data. Each completed page is then dispatched on the
 * page name that HandleResponse reports, which can chain further posts (save-recur, conflict
 * check, update, redisplay). On close, the server record is deleted or edited depending on whether
 * the item was ever saved.
 */
namespace TalviVo
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;
  using Microsoft.Office.Interop.Outlook;
  using Microsoft.Office.Tools.Outlook;
  using Outlook = Microsoft.Office.Interop.Outlook;
  using log4net;
  using log4net.Config;
  using TalviVo.Resources;

  [ToolboxItem(false)]
  partial class TalviVo910SP3 : FormRegionControl
  {
    /// <summary>
    /// Used both as the first navigation target and as the marker DocumentCompleted compares the
    /// URL against, to tell the placeholder apart from a server response.
    /// </summary>
    private const string BLANK_PAGE = "about:blank";
    static private readonly ILog log = LogManager.GetLogger(typeof(TalviVo910SP3));

    private IContainer components;
    private WebBrowser wbRS;
    /// <summary>
    /// Parameter string of the last post made by UpdateRS; an identical repeat is skipped and
    /// UpdateRS returns false.
    /// </summary>
    private string m_LastPostString;
    /// <summary>
    /// Kept apart from m_LastPostString so that attendee or update posts do not suppress a later
    /// recurrence post, and the reverse.
    /// </summary>
    private string m_LastRecurPostString;
    private int m_Response;
    /// <summary>
    /// Taken from the item when the region shows and set to true by Appointment_Write. At close, an
    /// unsaved item with this still false has its server record deleted.
    /// </summary>
    private bool m_SavedBefore;
    private TalviVoHelper910SP3 m_helper;
    private AppointmentItemWrapper910SP3 m_Item;
    /// <summary>
    /// Set while handling a completed page and consumed after HandleRSData, which calls InitRS and
    /// clears it. The Login case sets it and returns early, so that reinit waits for the next
    /// non-blank completed page.
    /// </summary>
    private bool m_ShouldReInit;
    /// <summary>
    /// Captured once at showing and copied onto the item at close, before ProcessRSEdit runs.
    /// </summary>
    private bool m_IsNew;

    #region Constructor
    public TalviVo910SP3(Outlook.FormRegion formRegion)
      : base(formRegion)
    {
      InitializeComponent();
    }
    #endregion

    #region Component Designer
    private void InitializeComponent()
    {
      wbRS = new WebBrowser();
      SuspendLayout();
      // 
      // wbRS
      // 
      wbRS.Dock = DockStyle.Fill;
      wbRS.IsWebBrowserContextMenuEnabled = false;
      wbRS.Location = new Point(0, 0);
      wbRS.MinimumSize = new Size(20, 20);
      wbRS.Name = "wbRS";
      wbRS.Size = new Size(524, 426);
      wbRS.TabIndex = 0;
      // 
      // TalviVo
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(wbRS);
      Name = "TalviVo";
      Size = new Size(524, 426);
      FormRegionClosed += new EventHandler(TalviVo_FormRegionClosed);
      FormRegionShowing += new EventHandler(TalviVo_FormRegionShowing);
      ResumeLayout(false);
    }

    /// <summary>
    /// Called from the factory constructor, so the manifest is filled before the factory exposes
    /// it.
    /// </summary>
    private static void InitializeManifest(FormRegionManifest manifest)
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(TalviVo910SP3));
      manifest.Description = "Resource Scheduler";
      manifest.FormRegionName = "Resource Scheduler";
      manifest.Icons.Page = (Image)resources.GetObject("TalviVo.Manifest.Icons.Page");
      manifest.Title = "Resource Scheduler";
      manifest.Version = "1.0.0.0";
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (wbRS != null)
        {
          // Unhooks the handler before the browser goes away, so no completed-page callback
          // reaches a disposed control.
          wbRS.DocumentCompleted -=
            new WebBrowserDocumentCompletedEventHandler(WbRS_DocumentCompletedEventHandler);
        }
        if (components != null)
        {
          components.Dispose();
        }
        // Tested on the field, not the Helper property, so disposing never creates a helper just
        // to dispose it.
        if (m_helper != null)
        {
          m_helper.Dispose();
        }
        ReleaseItemEvents();
      }
      base.Dispose(disposing);
      GC.Collect();
    }
    #endregion

    // Factory class declared for this Form Region using the 
    // FormRegionManifest attribute.
    #region Form Region Factory

    [FormRegionMessageClass(FormRegionMessageClassAttribute.Appointment)]
    [FormRegionMessageClass("IPM.OLE.CLASS")]
    [FormRegionName("TalviVo.TalviVo910SP3")]
    public class TalviVoFactory : IFormRegionFactory
    {
      private FormRegionManifest _Manifest;

      public event EventHandler<FormRegionInitializingEventArgs> FormRegionInitializing;

      [System.Diagnostics.DebuggerNonUserCode]
      public TalviVoFactory()
      {
        _Manifest = new FormRegionManifest();
        TalviVo910SP3.InitializeManifest(_Manifest);
        FormRegionInitializing +=
          new EventHandler<FormRegionInitializingEventArgs>(TalviVoFactory_FormRegionInitializing);
      }

      [System.Diagnostics.DebuggerNonUserCode]
      public FormRegionManifest Manifest
      {
        get { return _Manifest; }
      }

      [System.Diagnostics.DebuggerNonUserCode]
      IFormRegion IFormRegionFactory.CreateFormRegion(Outlook.FormRegion formRegion)
      {
        TalviVo910SP3 form = new TalviVo910SP3(formRegion);
        form.Factory = this;
        return form;
      }

      [System.Diagnostics.DebuggerNonUserCode]
      byte[] IFormRegionFactory.GetFormRegionStorage(object outlookItem,
          OlFormRegionMode formRegionMode, OlFormRegionSize formRegionSize)
      {
        throw new NotSupportedException();
      }

      [System.Diagnostics.DebuggerNonUserCode]
      bool IFormRegionFactory.IsDisplayedForItem(object outlookItem,
          OlFormRegionMode formRegionMode, OlFormRegionSize formRegionSize)
      {
        EventHandler<FormRegionInitializingEventArgs> handler = FormRegionInitializing;
        // If no handler is attached, the region is shown. Otherwise the handlers' Cancel decides.
        if (handler != null)
        {
          FormRegionInitializingEventArgs args =
            new FormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, false);
          handler(this, args);
          return !args.Cancel;
        }
        return true;
      }

      [System.Diagnostics.DebuggerNonUserCode]
      string IFormRegionFactory.Kind
      {
        get { return "FormRegion.WindowsForms"; }
      }

      // Occurs before the form region is initialized.
      // To prevent the form region from appearing, set e.Cancel to true.
      // Use e.OutlookItem to get a reference to the current Outlook item.
      private void TalviVoFactory_FormRegionInitializing(object sender,
          FormRegionInitializingEventArgs e)
      {
        // The region is cancelled for any add-in version other than ver910SP3. For that version,
        // it is cancelled when the item wrapper is invalid or the base URL is not valid.
        if (Globals.ThisAddIn.version.Equals(versions.ver910SP3))
        {
          log.Info("TalviVoFactory_FormRegionInitializing() enter");
          using (AppointmentItemWrapper910SP3 item =
            new AppointmentItemWrapper910SP3(e.OutlookItem))
          {
            e.Cancel = (!item.IsValid ||
              !TalviVoHelper910SP3.RsBaseURLValid);

            if (!e.Cancel)
            {
              // The item stamp is set up only for items whose region will actually appear.
              TalviVoHelper910SP3.InitItemStamp(item);
            }
          }
          log.Info("will cancel? " + e.Cancel);
          // Runs after the using block has disposed the wrapper, releasing the COM item passed in
          // the event arguments.
          ComHelper920RU5.Release("TalviVoFactory_FormRegionInitializing", e.OutlookItem);
          GC.Collect();
          log.Info("TalviVoFactory_FormRegionInitializing() exit");
        }
        else
        {
          log.Info("TalviVoFactory_FormRegionInitializing() - Not 910SP3 - canceling...");
          e.Cancel = true;
        }
      }
    }
    #endregion

    #region Properties
    private TalviVoHelper910SP3 Helper
    {
      // Created lazily on first use and kept for the control's lifetime.
      get { return m_helper ?? (m_helper = new TalviVoHelper910SP3()); }
    }
    #endregion

    #region Form Region Events

    private void TalviVo_FormRegionShowing(object sender, System.EventArgs e)
    {
      log.Info("TalviVo_FormRegionShowing() enter");
      m_SavedBefore = Item.SavedBefore;
      m_IsNew = !m_SavedBefore;
      // Subscribed before the first Navigate, so the placeholder page's completion is already
      // handled.
      wbRS.DocumentCompleted +=
        new WebBrowserDocumentCompletedEventHandler(WbRS_DocumentCompletedEventHandler);
      wbRS.Navigate(BLANK_PAGE);
      // m_LastRecurPostString starts null and GetParamData never returns null, so this first call
      // always posts.
      UpdateRecurRS("OutlookSaveRecur.asp", Item);
      log.Info("TalviVo_FormRegionShowing() exit");

    }

    private void TalviVo_FormRegionClosed(object sender, System.EventArgs e)
    {
      ReleaseItemEvents();
      using (AppointmentItemWrapper910SP3 item = new AppointmentItemWrapper910SP3(OutlookItem))
      {
        log.InfoFormat("TalviVo_FormRegionClosed() enter: IsValid ? {0}", item.IsValid);
        if (item.IsValid)
        {
          log.InfoFormat("TalviVo_FormRegionClosed() enter: RsSchedId = {0}", item.RsSchedId);
          // Nothing is sent for an item whose RsSchedId is 0. An unsaved item that was never saved
          // is deleted on the server. A saved item is sent as an edit. An unsaved item that was
          // saved earlier is left alone.
          if (0 != item.RsSchedId)
          {
            log.InfoFormat("Saved ? {0}, SavedBefore = {1}", item.Item.Saved, m_SavedBefore);
            if (!item.Item.Saved && !m_SavedBefore)
            {
              Helper.ProcessRSDelete(new SelectedItem910SP3(item));
            }
            else if (item.Item.Saved)
            {
              item.IsNew = m_IsNew;
              Helper.ProcessRSEdit(item, true, false);
            }
          }
        }
      }
      GC.Collect();
      log.Info("TalviVo_FormRegionClosed() exit");
    }

    private void Appointment_Write(ref bool Cancel)
    {
      log.Info("Appointment_Write get called.");
      // Marks the item as saved, so closing it later without saving edits it instead of deleting
      // it.
      m_SavedBefore = true;
    }

    private void ApptEvents_PropertyChange(string Name)
    {
      log.InfoFormat("ApptEvents_PropertyChange() enter - Name = {0}", Name);
      // Time, subject, recurrence, sensitivity and all-day changes resend the recurrence data.
      // Attendee changes post to the attendee page. Any other property name is ignored.
      switch(Name)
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
      }
      log.Info("ApptEvents_PropertyChange() exit");
    }

    private void WbRS_DocumentCompletedEventHandler(object sender,
      WebBrowserDocumentCompletedEventArgs e)
    {
      log.InfoFormat("WbRS_DocumentCompletedEventHandler: processing URL '{0}'",
        wbRS.Url);
      // The placeholder only gets the Processing text. HandleResponse is not called for it.
      if (wbRS.Url.ToString() == BLANK_PAGE &&
        (null != wbRS.Document) && (null != wbRS.Document.Body))
      {
        wbRS.Document.Body.InnerHtml = string.Format("<i>{0}</i>", Strings.Processing);
      }
      else
      {
        string s = string.Empty;
        string html = null;

        log.InfoFormat("(wbRS.Document != null) ? {0}; (wbRS.Document.Body != null) ? {1}",
          wbRS.Document != null, wbRS.Document != null && wbRS.Document.Body != null);
        if ((null != wbRS.Document) && (null != wbRS.Document.Body))
        {
          html = wbRS.Document.Body.InnerHtml;
          log.InfoFormat("got buffer, length = {0}", (html != null) ? html.Length : 0);
          log.InfoFormat("BriravexEntryID = {0}", Item.BriravexEntryID);
        }
        // html stays null when the document or body is missing, and HandleResponse is still
        // called.
        m_Response =
          Helper.HandleResponse(out s, Item, html, false);

        // Chain, traced: after OutlookSaveRecur completes for a recurring item, the conflict check
        // is posted. Its completion posts OutlookUpdate.asp. If that post is skipped as a
        // duplicate, InitRS redisplays instead. OutlookUpdate's own completion always triggers
        // InitRS.
        switch (s)
        {
          case "OutlookUpdate":
            m_ShouldReInit = true;
            break;
          case "OutlookSaveRecur":
            if (Item.Item.IsRecurring)
              CheckRecurConflicts(Item);
            else if (!UpdateRS("OutlookUpdate.asp", Item))
              m_ShouldReInit = true;
            break;
          case "OutlookCheckRecurConflicts":
            if (!UpdateRS("OutlookUpdate.asp", Item))
              m_ShouldReInit = true;
            break;
          case "Login":
            m_ShouldReInit = true;
            // Returns before HandleRSData and the reinit step.
            return;
        }

        Helper.HandleRSData(html);

        if (m_ShouldReInit)
        {
          InitRS(Item);
          m_ShouldReInit = false;
        }

        log.InfoFormat("WbRS_DocumentCompletedEventHandler: processed; page was '{1}'",
          wbRS.Url, s);
      }
    }
    #endregion

    #region Web Access via POST
    /// <summary>
    /// Posts to OutlookDisplay.asp with no duplicate check, so every call navigates.
    /// </summary>
    private void InitRS(AppointmentItemWrapper910SP3 i)
    {
      log.Info("InitRS() enter");
      WebSubmitter910SP3 ws =
        new WebSubmitter910SP3(TalviVoHelper910SP3.RsBaseURL,
          "OutlookDisplay.asp");
      ws = i.GetQuery(ws);
      PostRS(ws);
      log.Info("InitRS() exit");
    }

    /// <summary>
    /// Returns true only when a post was made. Callers treat false as a cue to redisplay with
    /// InitRS. Example: a second identical OutlookUpdate.asp query returns false.
    /// </summary>
    private bool UpdateRS(string page, AppointmentItemWrapper910SP3 i)
    {
      bool update = false;
      log.Info("UpdateRS() enter");
      WebSubmitter910SP3 ws = i.GetQuery(new WebSubmitter910SP3(TalviVoHelper910SP3.RsBaseURL, page));
      string buf = ws.GetParamData();
      if (update = (m_LastPostString != buf))
      {
        m_LastPostString = buf;
        PostRS(ws);
      }
      log.Info("UpdateRS() exit");
      return update;
    }
    private void UpdateRecurRS(string page, AppointmentItemWrapper910SP3 i)
    {
      log.Info("UpdateRecurRS() enter");
      WebSubmitter910SP3 ws = i.GetQuery(new WebSubmitter910SP3(TalviVoHelper910SP3.RsBaseURL, page));
      string buf = ws.GetParamData();
      if(m_LastRecurPostString != buf)
      {
        m_LastRecurPostString = buf;
        PostRS(ws);
      }
      log.Info("UpdateRecurRS() exit");
    }
    /// <summary>
    /// The browser makes the POST with the encoded parameters and headers. The result arrives
    /// asynchronously through WbRS_DocumentCompletedEventHandler.
    /// </summary>
    private void PostRS(WebSubmitter910SP3 submitter)
    {
      log.Warn("PostRS() enter");
      wbRS.Navigate(submitter.URL, "", submitter.GetPostBytes(), IEForm910SP3.HEADERS);
      log.Warn("PostRS() exit");
    }

    /// <summary>
    /// Posts without a duplicate check. Its completed page is handled as
    /// OutlookCheckRecurConflicts.
    /// </summary>
    private void CheckRecurConflicts(AppointmentItemWrapper910SP3 item)
    {
      log.Info("CheckRecurConflicts() enter");
      WebSubmitter910SP3 ws =
        item.GetQuery(new WebSubmitter910SP3(TalviVoHelper910SP3.RsBaseURL,
              "OutlookCheckRecurConflicts.asp"));
      PostRS(ws);
      log.Info("CheckRecurConflicts() exit");
    }
    #endregion

  }
}
