/*
 * Wraps an Outlook Exceptions collection of a recurring item and reads it through short-lived
 * ExceptionWrapper910SP2 instances, each disposed after use. Count treats a null collection as
 * empty, so the loops in DeletedCount and GetQuery do nothing in that case. DeletedCount counts
 * deleted exceptions on first read and caches the result in m_DeletedCount. GetQuery passes one
 * WebSubmitter910SP2 through every exception in order, so each exception can add its own
 * parameters.
 */
using Outlook = Microsoft.Office.Interop.Outlook;
using TalviVo.Resources;
using log4net;

namespace TalviVo
{
    class ExceptionsWrapper910SP2 : ComWrapper910SP2<Outlook.Exceptions>
    {
        #region static members

        private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionsWrapper910SP2));

        #endregion
        #region data members

        /// <summary>
        /// -1 means the deleted count has not been computed yet; any other value is the cached
        /// result and is never reset.
        /// </summary>
        int m_DeletedCount = -1;

        #endregion

        #region Constructor

        internal ExceptionsWrapper910SP2(object item)
            : base(item)
        {
        }
        #endregion


        #region properties

        /// <summary>
        /// Returns 0 instead of reading Count when no COM collection is wrapped.
        /// </summary>
        internal int Count
        {
            get
            {
                if (this.Item == null)
                {
                    return 0;
                }
                else
                {
                    return this.Item.Count;
                }
            }
        }

        internal int DeletedCount
        {
            get
            {
                // Counts only on first access; if the collection changes later, the old count is
                // still returned.
                if (this.m_DeletedCount == -1)
                {
                    this.m_DeletedCount = 0;
                    // Outlook collections are 1-based, so indexes run from 1 to Count inclusive.
                    for (int i = 1; i <= this.Count; i++)
                    {
                        using (ExceptionWrapper910SP2 ex = new ExceptionWrapper910SP2(this.Item[i]))
                        {
                            if (ex.Item.Deleted)
                            {
                                this.m_DeletedCount++;
                            }
                        }
                    }
                }

                return this.m_DeletedCount;
            }
        }

        #endregion

        #region methods
        /// <summary>
        /// Each exception gets its 1-based position, so with three exceptions the submitter is
        /// passed through ex.GetQuery with i = 1, 2 and 3.
        /// </summary>
        internal WebSubmitter910SP2 GetQuery(WebSubmitter910SP2 submitter)
        {
            for (int i = 1; i <= this.Count; i++)
            {
                using (ExceptionWrapper910SP2 ex = new ExceptionWrapper910SP2(this.Item[i]))
                {
                    log.Info("GetQuery enter");
                    submitter = ex.GetQuery(submitter, i);
                    log.Info("GetQuery exit");
                }
            }

            return submitter;
        }
        #endregion
    }
}
