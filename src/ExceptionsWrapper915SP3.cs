/*
 * Wraps an Outlook Exceptions collection, counting its entries and the deleted ones and appending
 * each exception's parameters to a web submission. Entries are indexed from 1 to Count, and each
 * is wrapped in a using block so it is released after use.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TalviVo {
    internal class ExceptionsWrapper915SP3 : ComWrapper915SP3<Outlook.Exceptions> {
        internal ExceptionsWrapper915SP3(object item) : base(item) { }

        /// <summary>
        /// A null collection counts as 0.
        /// </summary>
        internal int Count { get { return (Item != null) ? Item.Count : 0; } }

        /// <summary>
        /// -1 means not yet counted. The count is computed once and cached, so later changes to the
        /// collection are not seen.
        /// </summary>
        private int m_DeletedCount = -1;

        internal int DeletedCount {
            get {
                if ( m_DeletedCount == -1 ) {
                    m_DeletedCount = 0;
                    for ( int i = 1; i <= Count; i++ ) {
                        using ( ExceptionWrapper920RU5 exc = new ExceptionWrapper920RU5( Item[i] ) ) {
                            if ( exc.Item.Deleted ) {
                                m_DeletedCount++;
                            }
                        }
                    }
                }
                return m_DeletedCount;
            }
        }

        /// <summary>
        /// Each exception may move originalDate through the ref argument, and the final value is
        /// sent as OriginalDate.
        /// </summary>
        internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter, Outlook.OlRecurrenceState recurState,
            DateTime itemStart) {
            // Starts at itemStart and is passed by reference through every exception in index
            // order.
            DateTime originalDate = itemStart;

            for ( int i = 1; i <= Count; i++ ) {
                using ( ExceptionWrapper920RU5 exc = new ExceptionWrapper920RU5( Item[i] ) ) {
                    log.Info( "GetQuery enter" );
                    submitter = exc.GetQuery( submitter, i, recurState, itemStart, ref originalDate );
                    log.Info( "GetQuery exit" );
                }
            }
            // Added once after the loop, as a date only; with no exceptions it is itemStart's
            // date.
            submitter.AddItem( "OriginalDate", TalviVoHelper920RU5.FormatSQLDate( originalDate ) );
            return submitter;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ExceptionsWrapper915SP3));
    }
}
