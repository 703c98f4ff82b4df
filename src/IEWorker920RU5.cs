using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace TalviVo
{
    class IEWorker920RU5
    {
        #region Variables

        private static readonly ILog log = LogManager.GetLogger(typeof(IEWorker920RU5));

        /// <remarks>
        /// We use these two volatile variables for data sharing between thread executing Post[ReAuth] function and the completed event handler[]
        /// </remarks>
        volatile string m_Result = null;
        /// <summary>
        /// Written on the worker thread and read after Join; volatile keeps the read from using a
        /// stale value.
        /// </summary>
        volatile bool m_TimedOut = false;

        /// <summary>
        /// Keep track of the where the browser was navigated(which page was loaded)
        /// </summary>
        volatile string m_NavigatedURL = null;

#endregion

#region Methods

        /// <summary>
        /// Creates an IE instance within which a POST is performed - called from the STA thread
        /// </summary>
        internal string Post(WebSubmitter920RU5 submitter)
        {
            log.InfoFormat("Post() enter, URL = {0}", submitter.URL);
            // The browser control needs an STA thread, so a separate STA thread runs it and the
            // caller blocks until it ends.
            Thread thread = new Thread(
                delegate()
                    {
                        // The form is expected to finish its post, call CompletedHandler and end
                        // its thread; Join returns only after that.
                        IEForm920RU5 ieForm = new IEForm920RU5(new CompletedEventHandler920RU5(CompletedHandler), TalviVoHelper920RU5.RequestTimeout, submitter);
                    }
                );

            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "IEWorkerThread";
            log.Info("Post() starting the new thread.");
            thread.Start();

            // wait for the worker thread to exit
            thread.Join();
            log.Info("Post() thread has terminated.");

            log.Info(m_Result);
            return m_Result;
        }

        /// <summary>
        /// Creates an IE instance within which a POST is performed to authenticate a user
        ///   - opened from the STA thread, considered as a user interface
        /// </summary>
        /// <param name="submitter">Data to be posted</param>
        internal Dictionary<string, object> PostReAuth(WebSubmitter920RU5 submitter, string destinationPage)
        {
            log.InfoFormat("PostReAuth() enter, URL = {0}, Destination page = {1}", submitter.URL, destinationPage);
            Thread thread = new Thread(
                delegate()
                    {
                        ReAuthFrm920RU5 reAuthProcess = new ReAuthFrm920RU5(
                            new TalviVo.ReAuthFrm920RU5.CompletedEventHandler(ReAuthProcess_CompletedHandler),
                            destinationPage,
                            TalviVoHelper920RU5.ReAuthTimeout,
                            submitter);
                        // The message loop keeps the thread alive while the user signs in; Join
                        // returns once the form closes.
                        Application.Run(reAuthProcess);
                    }
                );

            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "IEReAuthWorkerThread";
            log.Info("PostReAuth() starting the new ReAuth thread.");
            thread.Start();

            // wait for the worker thread to exit
            thread.Join();
            log.Info("PostReAuth() ReAuth thread has terminated.");

            // m_Result keeps whatever the last handler wrote and stays null if no handler ran.
            log.Info(m_Result);
            return new Dictionary<string, object>
                {
                    {"Result", m_Result},
                    {"TimedOut", m_TimedOut}
                };
        }

        /// <summary>
        /// Completed handler for the standard post event in IE
        /// </summary>
        private void CompletedHandler(string innerHtml, bool timedOut, string navigatedURL)
        {
            log.Info(timedOut ? "Post() thread timed out" : "Post() thread responded");
            m_Result = innerHtml;
            m_NavigatedURL = navigatedURL;
        }

        /// <summary>
        /// Completed handler for the reauth event in IE
        /// </summary>
        private void ReAuthProcess_CompletedHandler(string innerHtml, bool timedOut)
        {
            log.Info(timedOut ? "PostReAuth() thread timed out" : "PostReAuth() thread responded");
            m_TimedOut = timedOut;
            m_Result = innerHtml;
        }

#endregion
    }
}
