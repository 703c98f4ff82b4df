/*
 * Wraps an Outlook Exceptions collection. Count treats a missing collection as empty, DeletedCount
 * counts the deleted entries, and GetQuery passes each exception to the submitter before adding
 * OriginalDate.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using log4net;
namespace TalviVo {
	class ExceptionsWrapper920 : ComWrapper920<Exceptions> {
		private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionsWrapper920));
		/// <summary>
		/// -1 means not yet computed; the first read of DeletedCount fills it, and later reads
		/// reuse it.
		/// </summary>
		private int m_DeletedCount = -1;
		internal ExceptionsWrapper920(object item)
			: base(item) {
		}

		internal int Count {
			get {
				if(Item == null) {
					return 0;
				}
				return Item.Count;
			}
		}

		internal int DeletedCount {
			get {
				if(m_DeletedCount == -1) {
					m_DeletedCount = 0;
					// Outlook collections are indexed from 1, so i runs from 1 through Count.
					for(int i = 1; i <= Count; i++) {
						using(ExceptionWrapper920 itemEx = new ExceptionWrapper920(Item[i])) {
							if(itemEx.Item.Deleted) {
								m_DeletedCount++;
							}
						}
					}
				}
				return m_DeletedCount;
			}
		}

		internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter, OlRecurrenceState recurState, DateTime itemStart) {
			// Starts at the item's own start and stays there unless a per-exception call replaces
			// it through ref.
			DateTime originalDate = itemStart;
			for(int i = 1; i <= Count; i++) {
				using(ExceptionWrapper920 itemEx = new ExceptionWrapper920(Item[i])) {
					log.Info("GetQuery enter");
					submitter = itemEx.GetQuery(submitter, i, recurState, itemStart, ref originalDate);
					log.Info("GetQuery exit");
				}
			}
			submitter.AddItem("OriginalDate", TalviVoHelper920RU5.FormatSQLDate(originalDate));
			return submitter;
		}
	}
}
