/*
 * Writes one recurrence exception of an Outlook appointment into a WebSubmitter920RU5 as fields
 * suffixed with the index i. The deleted flag and original date are always written. Only a
 * non-deleted exception opens its occurrence item to add start, end, subject, all-day flag and
 * attendee list.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using log4net;
namespace TalviVo {
	class ExceptionWrapper920RU5 : ComWrapper920RU5<Microsoft.Office.Interop.Outlook.Exception> {
		private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionWrapper920RU5));
		internal ExceptionWrapper920RU5(object item)
			: base(item) {
		}

		internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter, int i, OlRecurrenceState recurState, DateTime itemStart, ref DateTime originalDate) {
			log.InfoFormat("FillRecurQuery(pattern)\t\tException[{0}].deleted ? {1}", i, Item.Deleted);
			submitter.AddItem("ExDeleted" + i, Item.Deleted ? 1 : 0);
			submitter.AddItem("ExOriginalDate" + i, TalviVoHelper920RU5.FormatSQLDate(Item.OriginalDate));
			if(Item.Deleted == false) {
				using(AppointmentItemWrapper920RU5 itemEx = new AppointmentItemWrapper920RU5(Item.AppointmentItem)) {
					// When the appointment being sent is this very exception occurrence (state
					// olApptException and the same start), its original date is handed back
					// through ref originalDate.
					if(Item.Deleted == false && recurState == OlRecurrenceState.olApptException &&
						itemEx.Item.Start == itemStart) {
						originalDate = Item.OriginalDate;
					}
					submitter.AddItem("ExStart" + i, TalviVoHelper920RU5.FormatSQLDateTime(itemEx.Item.Start));
					submitter.AddItem("ExEnd" + i, TalviVoHelper920RU5.FormatSQLDateTime(itemEx.Item.End));
					submitter.AddItem("ExDesc" + i, itemEx.Item.Subject);
					submitter.AddItem("ExAllDay" + i, itemEx.Item.AllDayEvent ? 1 : 0);
					submitter.AddItem("ExAttendeeList" + i, itemEx.AttendeeList);
				}
			}
			return submitter;
		}
	}
}
