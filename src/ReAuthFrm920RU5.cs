/*
 * Shows the request from a WebSubmitter920RU5 in a browser window so the user can sign in, then
 * calls the handler exactly once with either the destination page's body or a timeout. Load starts
 * the timer and sends the request. Each finished page is matched against the destination page.
 * Whichever comes first, that match or the first timer tick, goes through Complete, which also
 * closes the form.
 */
using System;
using System.Windows.Forms;
using log4net;
using TalviVo.Resources;

namespace TalviVo
{
    /// <summary>
    /// Visible sign-in window: shows the posted page so the user can sign in, reports the page's
    /// body once the browser reaches the destination page, or reports a timeout, then closes.
    /// </summary>
    class ReAuthFrm920RU5 : Form
    {
        #region Const

        private static readonly ILog log = LogManager.GetLogger(typeof(ReAuthFrm920RU5));

        #endregion

        #region Variables

        /// <summary>
        /// innerHtml is null exactly when timedOut is true.
        /// </summary>
        internal delegate void CompletedEventHandler(string innerHtml, bool timedOut);

        private readonly CompletedEventHandler m_Handler;
        private readonly string m_DestinationPage;
        private readonly WebSubmitter920RU5 m_Submitter;
        private readonly WebBrowser m_Browser;
        private readonly Timer m_Timer;
        /// <summary>
        /// Guards Complete, so a page or tick that arrives after the outcome calls nothing.
        /// </summary>
        private bool m_Completed;

        #endregion

        #region Constructor

        internal ReAuthFrm920RU5(CompletedEventHandler handler, string destinationPage, int timeout, WebSubmitter920RU5 submitter)
        {
            this.m_Handler = handler;
            this.m_DestinationPage = destinationPage;
            this.m_Submitter = submitter;
            this.Text = Strings.AppTitle;
            this.Size = new System.Drawing.Size(640, 480);
            this.m_Browser = new WebBrowser();
            this.m_Browser.Dock = DockStyle.Fill;
            this.m_Browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.Browser_DocumentCompleted);
            this.Controls.Add(this.m_Browser);
            this.m_Timer = new Timer();
            // timeout is in milliseconds and counts from Load over the whole sign-in, not per
            // page.
            this.m_Timer.Interval = timeout;
            this.m_Timer.Tick += new EventHandler(this.Timer_Tick);
            this.Load += new EventHandler(this.ReAuthFrm_Load);
        }

        #endregion

        #region Event Handlers

        private void ReAuthFrm_Load(object sender, EventArgs e)
        {
            log.InfoFormat("ReAuthFrm_Load() posting to {0}", this.m_Submitter.URL);
            this.m_Timer.Start();
            // The parameters go in the query string and GetPostBytes goes in the body, sent with
            // the IEForm920RU5 headers.
            this.m_Browser.Navigate(this.m_Submitter.URL + "?" + this.m_Submitter.GetParamData(), "", this.m_Submitter.GetPostBytes(), IEForm920RU5.HEADERS);
        }

        /// <summary>
        /// Pages before the destination, such as the sign-in page, stay on screen for the user.
        /// </summary>
        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            log.InfoFormat("Browser_DocumentCompleted() URL = {0}", e.Url);
            // Only the path is compared, ignoring case and the query. With "Done.asp" as the
            // destination, "/app/done.asp?x=1" matches and "/NotDone.asp" does not.
            if (e.Url.AbsolutePath.EndsWith("/" + this.m_DestinationPage, StringComparison.OrdinalIgnoreCase))
            {
                this.Complete(this.m_Browser.Document.Body.InnerHtml, false);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Complete(null, true);
        }

        #endregion

        #region Methods

        private void Complete(string innerHtml, bool timedOut)
        {
            if (!this.m_Completed)
            {
                this.m_Completed = true;
                this.m_Timer.Stop();
                // The handler runs before Close, while the form is still open.
                this.m_Handler(innerHtml, timedOut);
                this.Close();
            }
        }

        #endregion
    }
}
