/*
 * Reads an Outlook recurrence exceptions collection, counting deleted occurrences and adding each
 * exception's data to a web submission. Each exception is wrapped only for one use and disposed
 * straight after. GetQuery passes the submitter and a running original date through the exceptions
 * in order, then adds that date.
 */
using System;
using Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    class ExceptionsWrapper915SP1 : ComWrapper920RU5<Exceptions>
    {
        /// <summary>
        /// -1 means not yet computed; the first read caches the count, and nothing resets it.
        /// </summary>
        private int m_DeletedCount = -1;

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ExceptionsWrapper915SP1));
        internal ExceptionsWrapper915SP1(object item)
            : base(item)
        {
        }

        internal int Count
        {
            get
            {
                // A missing collection counts as empty, so the loops below run no iterations.
                if (Item == null)
                    return 0;
                return Item.Count;
            }
        }

        internal int DeletedCount
        {
            get
            {
                if (m_DeletedCount == -1)
                {
                    m_DeletedCount = 0;
                    // Outlook collections are 1-based, so indexes run from 1 to Count.
                    for (int i = 1; i <= Count; ++i)
                    {
                        using (ExceptionWrapper920RU5 xw = new ExceptionWrapper920RU5(Item[i]))
                        {
                            if (xw.Item.Deleted)
                                m_DeletedCount++;
                        }
                    }
                }
                return m_DeletedCount;
            }
        }

        internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter, OlRecurrenceState recurState, DateTime itemStart)
        {
            DateTime originalDate = itemStart;
            for (int i = 1; i <= Count; ++i)
            {
                using (ExceptionWrapper920RU5 xw = new ExceptionWrapper920RU5(Item[i]))
                {
                    log.Info("GetQuery enter");
                    // The exception may move originalDate forward by ref, so the last one handled
                    // decides the final original date.
                    submitter = xw.GetQuery(submitter, i, recurState, itemStart, ref originalDate); 
                    log.Info("GetQuery exit");
                }
            }
            // With no exceptions, this is itemStart unchanged.
            submitter.AddItem("OriginalDate", TalviVoHelper915SP1.FormatSQLDate(originalDate));
            return submitter;
        }
    }
}
