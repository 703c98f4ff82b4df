/*
 * Writes one recurrence exception of an Outlook series into a WebSubmitter910SP2 and returns that
 * same submitter. Each field name ends in the index, so exception 2 gives "ExDeleted2", "ExStart2"
 * and so on.
 */
using log4net;
namespace TalviVo {
	class ExceptionWrapper910SP2 : ComWrapper910SP2<Microsoft.Office.Interop.Outlook.Exception> {
		private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionWrapper910SP2));
		internal ExceptionWrapper910SP2(object item)
			: base(item) {
		}

		/// <summary>
		/// Appends the fields for the exception at index i. Deleted exceptions get only ExDeleted
		/// and ExOriginalDate.
		/// </summary>
		internal WebSubmitter910SP2 GetQuery(WebSubmitter910SP2 submitter, int i) {
			log.InfoFormat("FillRecurQuery(pattern)\t\tException[{0}].deleted ? {1}", i, Item.Deleted);
			submitter.AddItem("ExDeleted" + i, Item.Deleted ? 1 : 0);
			// The original date is written as a date only, while the start and end carry date and
			// time.
			submitter.AddItem("ExOriginalDate" + i, TalviVoHelper910SP3.FormatSQLDate(Item.OriginalDate));
			// Outlook throws on AppointmentItem for a deleted occurrence, so it is read only in
			// this branch. The wrapper is disposed once its five fields are added.
			if(Item.Deleted == false) {
				using(AppointmentItemWrapper910SP2 itemEx = new AppointmentItemWrapper910SP2(Item.AppointmentItem)) {
					submitter.AddItem("ExStart" + i, TalviVoHelper910SP3.FormatSQLDateTime(itemEx.Item.Start));
					submitter.AddItem("ExEnd" + i, TalviVoHelper910SP3.FormatSQLDateTime(itemEx.Item.End));
					submitter.AddItem("ExDesc" + i, itemEx.Item.Subject);
					submitter.AddItem("ExAllDay" + i, itemEx.Item.AllDayEvent ? 1 : 0);
					submitter.AddItem("ExAttendeeList" + i, itemEx.AttendeeList);
				}
			}
			return submitter;
		}
	}
}
