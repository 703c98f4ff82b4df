using System;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace TalviVo
{
    /// <summary>
    /// Hidden form with a browser, built on IEWorker's STA thread: it posts to the page, pumps the
    /// thread's messages until that page completes or the timeout passes, hands the page's body to
    /// the completed handler and ends, all before the constructor returns, so the thread ends too.
    /// </summary>
    class IEForm920RU5 : Form
    {
        #region Const

        /// <summary>
        /// Marks the posted bytes as form fields.
        /// </summary>
        internal const string HEADERS = "Content-Type: " + WebSubmitter920RU5.POST_CONTENT_TYPE + "\r\n";

        private static readonly ILog log = LogManager.GetLogger(typeof(IEForm920RU5));

        #endregion

        #region Variables

        private readonly CompletedEventHandler920RU5 m_Handler;
        private readonly WebBrowser m_Browser;
        private bool m_Completed;

        #endregion

        #region Constructor

        /// <summary>
        /// The parameters go both on the query string and in the POST body, as the regions post.
        /// </summary>
        internal IEForm920RU5(CompletedEventHandler920RU5 handler, int timeout, WebSubmitter920RU5 submitter)
            : this(handler, timeout, submitter.URL + "?" + submitter.GetParamData(), submitter.GetPostBytes())
        {
        }

        protected IEForm920RU5(CompletedEventHandler920RU5 handler, int timeout, string url, byte[] postData)
        {
            log.InfoFormat("IEForm() enter, URL = {0}, timeout = {1}", url, timeout);
            this.m_Handler = handler;
            this.ShowInTaskbar = false;
            this.m_Browser = new WebBrowser();
            this.m_Browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.Browser_DocumentCompleted);
            this.Controls.Add(this.m_Browser);
            this.CreateControl();
            IntPtr handle = this.m_Browser.Handle;
            this.m_Browser.Navigate(url, "", postData, HEADERS);

            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            while (!this.m_Completed && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            if (!this.m_Completed)
            {
                log.Info("IEForm() timed out");
                this.m_Handler(null, true, url);
            }
            this.Dispose();
            log.Info("IEForm() exit");
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Frames report too; only the completed top-level page ends the wait.
        /// </summary>
        private void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (this.m_Completed || this.m_Browser.Url != e.Url)
            {
                return;
            }
            this.m_Completed = true;
            string body = this.m_Browser.Document != null && this.m_Browser.Document.Body != null ? this.m_Browser.Document.Body.InnerHtml : null;
            this.m_Handler(body, false, e.Url.ToString());
        }

        #endregion
    }
}
