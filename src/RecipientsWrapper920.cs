/*
 * Joins the Attendee text of every recipient in the Outlook Recipients collection into one string,
 * wrapping each recipient in turn and disposing the wrapper straight away.
 */
using System.Linq;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;
using log4net;

namespace TalviVo
{
    class RecipientsWrapper920 : ComWrapper920<Outlook.Recipients>
    {
        private static readonly ILog logfile = LogManager.GetLogger(typeof(RecipientsWrapper920));

        internal RecipientsWrapper920(object item)
            : base(item)
        {
        }

        internal string AttendeeList
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                // Runs 1..Count because Outlook collection indexes are 1-based.
                for (int i = 1; i <= Item.Count; i++)
                {
                    using (RecipientWrapper920 r = new RecipientWrapper920(Item[i]))
                    {
                        // Entries are appended in collection order with no separator added here.
                        sb.Append(r.Attendee);
                    }
                }

                return sb.ToString();
            }
        }
    }
}
