/*
 * Builds one string from the attendee entries of every recipient in an Outlook recipients
 * collection. Both classes do this the same way and differ only in their base class.
 */
using System.Text;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    class RecipientsWrapper915SP3 : ComWrapper915SP3<Microsoft.Office.Interop.Outlook.Recipients>
    {
        private static readonly ILog logfile = LogManager.GetLogger(typeof(RecipientsWrapper915SP3));

        internal RecipientsWrapper915SP3(object item) : base(item) { }

        internal string AttendeeList
        {
            get
            {
                StringBuilder attendees = new StringBuilder();
                // Outlook collections start at 1, so the loop runs from 1 to Count. Each recipient
                // wrapper is disposed as soon as its entry has been appended, with no separator
                // added here.
                for (int i = 1; i <= Item.Count; i++)
                {
                    using (RecipientWrapper920 r = new RecipientWrapper920(Item[i]))
                    {
                        attendees.Append(r.Attendee);
                    }
                }
                return attendees.ToString();
            }
        }
    }

    class RecipientsWrapper1000 : ComWrapper920RU5<Microsoft.Office.Interop.Outlook.Recipients>
    {
        private static readonly ILog logfile = LogManager.GetLogger(typeof(RecipientsWrapper1000));

        internal RecipientsWrapper1000(object item) : base(item) { }

        internal string AttendeeList
        {
            get
            {
                StringBuilder attendees = new StringBuilder();
                // Same 1-based walk as above; an empty collection gives an empty string.
                for (int i = 1; i <= Item.Count; i++)
                {
                    using (RecipientWrapper920 r = new RecipientWrapper920(Item[i]))
                    {
                        attendees.Append(r.Attendee);
                    }
                }
                return attendees.ToString();
            }
        }
    }
}
