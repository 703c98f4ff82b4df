/*
 * Joins every recipient's Attendee text with no separator, walking the Recipients collection from
 * 1 through Count and disposing each recipient wrapper before moving on.
 */
using System.Text;
using Microsoft.Office.Interop.Outlook;
using log4net;

namespace TalviVo {
	class RecipientsWrapper910SP3 : ComWrapper910SP3<Recipients> {
		private static readonly ILog logfile = LogManager.GetLogger(typeof(RecipientsWrapper910SP3));
		internal RecipientsWrapper910SP3(object item)
			: base(item) {
		}

		internal string AttendeeList {
			get {
				StringBuilder val = new StringBuilder();
				for(int i = 1; i <= Item.Count; i++) {
					using(RecipientWrapper910SP3 recWrap = new RecipientWrapper910SP3(Item[i])) {
						val.Append(recWrap.Attendee);
					}
				}
				return val.ToString();
			}
		}
	}
}
