/*
 * Runs a browser-form post on its own single-threaded-apartment thread. It blocks the caller until
 * that thread ends and returns the text the form reported through its completion callback.
 */
using System.Linq;
using System.Threading;

namespace TalviVo
{
    class IEWorker910SP3
    {
        /// <summary>
        /// Written by CompletedHandler on the worker thread and read after Join; null if the
        /// callback never ran.
        /// </summary>
        volatile private string m_Result;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(IEWorker910SP3));

        internal string Post(WebSubmitter910SP3 submitter)
        {
            log.InfoFormat("Post() enter, URL = {0}", submitter.URL);
            Thread thread = new Thread(() => new IEForm910SP3(new CompletedEventHandler910SP3(CompletedHandler),
                TalviVoHelper910SP3.RequestTimeout, submitter));
            // The apartment state has to be set before Start, as browser controls require STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "IEWorkerThread";

            log.Info("Post() starting the new thread.");
            thread.Start();
            thread.Join();

            log.Info("Post() thread has terminated.");
            log.Info(m_Result);
            return m_Result;
        }

        private void CompletedHandler(string innerHtml, bool timedOut)
        {
            log.Info( timedOut ? "Post() thread timed out" : "Post() thread responded" );
            // On timeout, the inner HTML passed in is stored all the same.
            m_Result = innerHtml;
        }
    }
}
