using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace TalviVo.Tests
{
    public class HandleResponseTests
    {
        [Fact]
        public void ReplyIsAppliedToTheItem()
        {
            AppointmentItem item = new AppointmentItem { Subject = "Review", Location = "Hall |old| note" };
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
            {
                string page;
                int schedId;
                string reply = "Booked\r\nOL_SchedID=42\r\nOL_LocWrite=True\r\nOL_AllowMergeLocation=1\r\n" +
                    "OL_TextDelimiter=|`~\r\nOL_Location=Room 1`~\r\n<RSData><Page name=\"OutlookSave\"/><Response code=\"0\"/></RSData>";
                int state = helper.HandleResponse(out page, out schedId, wrapper, reply, false, 0, false);
                Assert.Equal(0, state);
                Assert.Equal("OutlookSave", page);
                Assert.Equal(42, schedId);
                Assert.Equal(42, wrapper.RsSchedId);
                Assert.Equal("Hall |Room 1| note", item.Location);
            }
        }
    }
}
