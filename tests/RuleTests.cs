/*
 * xUnit tests that fix how the 920RU5 helper and wrappers read server replies, what they send, and
 * how an occurrence of a series is handled. ReplyRules runs a reply string through HandleResponse
 * inside a Dialogs scope and checks the texts and icons it recorded, or the item it changed.
 * SendRules checks the change stamp, the encoding of parameters and the recurring query.
 * SeriesRules builds a saved occurrence of a saved master and checks each wrapper version against
 * it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using Strings = TalviVo.Resources.Strings;

namespace TalviVo.Tests
{
    /// <summary>The rules that the 920RU5 reply handling rests on.</summary>
    public class ReplyRules
    {
        /// <summary>
        /// Handles one reply and returns the texts the dialogs recorded. When icon is given, it
        /// also asserts the icons joined by commas, for example "Error". A new item is made when
        /// none is passed, so tests that inspect the item afterwards pass their own.
        /// </summary>
        static List<string> Show(string reply, out int schedId, AppointmentItem item = null, string icon = null, int previous = 0, bool javascript = false)
        {
            // Texts is read inside the using scopes, so the list is returned before dialogs,
            // helper and wrapper are disposed.
            using (Dialogs dialogs = new Dialogs())
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item ?? Helpers.NewItem()))
            {
                string page;
                // Only schedId reaches the caller; the page output is discarded.
                helper.HandleResponse(out page, out schedId, wrapper, reply, false, previous, javascript);
                if (icon != null) Assert.Equal(icon, string.Join(",", dialogs.Icons));
                return dialogs.Texts;
            }
        }

        /// <summary>
        /// The reply opens with a filler line "x", then one RSData block that names the page and
        /// the response code, with message markup placed inside it. For example, Data(2) gives code
        /// 2 on page OutlookSave with no message.
        /// </summary>
        static string Data(int state, string message = "", string page = "OutlookSave")
        {
            return string.Format("x\r\n<RSData><Page name=\"{0}\"/><Response code=\"{1}\"/>{2}</RSData>", page, state, message);
        }

        [Fact]
        public void StatesAreShownInFlagOrderInOneBoxWithTheMostSevereIcon()
        {
            int schedId;
            // 1|2|8 is 11. The three standard texts must come in one box, in rising flag order and
            // separated by blank lines, with Error as the only icon.
            Assert.Equal(new[] { Strings.PatternReset + "\r\n\r\n" + Strings.ResourcesNotAllAvailable + "\r\n\r\n" + Strings.ManualVerification },
                Show(Data(1 | 2 | 8), out schedId, icon: "Error"));
        }

        [Fact]
        public void TheServersTextIsShownOnceAmongTheStates()
        {
            int schedId;
            // When the reply carries a Body, only that text is expected, not the standard texts
            // for flags 2 and 8.
            Assert.Equal(new[] { "Room closed" }, Show(Data(2 | 8, "<Message><Body>Room closed</Body></Message>"), out schedId));
        }

        [Fact]
        public void RecurrenceRefusalsNineteenAndTwentyGetTheirOwnTexts()
        {
            int schedId;
            // The string placed into RecurWarning is chosen by the Body code. The end-date text
            // takes its date from the MaxRecurDate parameter.
            string format = Strings.RecurWarning + "\r\n\r\n" + string.Format(Strings.RecurEndDateWarning, "2027-12-31");
            foreach (KeyValuePair<string, string> code in new Dictionary<string, string> { { "19", Strings.RecurInvalidOption }, { "20", Strings.RecurInvalidEndDate } })
                Assert.Equal(new[] { string.Format(format, code.Value) },
                    Show(Data(2, "<Message><Param MaxRecurDate=\"2027-12-31\"/><Body>" + code.Key + "</Body></Message>"), out schedId));
        }

        [Fact]
        public void AnErrorRepeatedByJavascriptOnTheTabsPageIsShownOnce()
        {
            int schedId;
            // The same tabs-page reply is handled twice, both times with previous state 8 and
            // javascript set.
            string reply = Data(8, "<Message><Body>Check the form</Body></Message>", "OutlookTabs");
            Assert.Single(Show(reply, out schedId, previous: 8, javascript: true));
            // The repeat must produce no box at all.
            Assert.Empty(Show(reply, out schedId, previous: 8, javascript: true));
        }

        [Fact]
        public void MergedLocationKeepsTheUsersTextAndAPlainOneReplacesIt()
        {
            int schedId;
            AppointmentItem item = Helpers.NewItem();
            // The part between the | delimiters is the server's share of the location; the words
            // around it belong to the user.
            item.Location = "Hall |B2| note";
            Show("x\r\nOL_LocWrite=True\r\nOL_AllowMergeLocation=1\r\nOL_TextDelimiter=|`~\r\nOL_Location=`~\r\n", out schedId, item);
            // With merging allowed and an empty server value, only "|B2|" is removed, which leaves
            // the two spaces that stood around it.
            Assert.Equal("Hall  note", item.Location);
            // Without OL_AllowMergeLocation, the whole location is replaced.
            Show("x\r\nOL_LocWrite=True\r\nOL_Location=Room 9`~\r\n", out schedId, item);
            Assert.Equal("Room 9", item.Location);
        }

        [Fact]
        public void SmartAttendeesAreRemovedThenAddedAndMakeAMeeting()
        {
            int schedId;
            AppointmentItem item = Helpers.NewItem();
            item.MeetingStatus = OlMeetingStatus.olNonMeeting;
            item.Recipients.Add("ann@example.test");
            item.Recipients.Add("bob@example.test");
            // Bob is removed before the list is added. Ann is already present and must not be
            // added a second time.
            Show("x\r\nOL_SmartAttendeeRemove=bob@example.test\r\nOL_SmartAttendeeAdd=room1@rooms.test;ann@example.test\r\n", out schedId, item);
            // The remaining attendee keeps first place and the new room follows. Adding an
            // attendee also turns a non-meeting into a meeting.
            Assert.Equal(new[] { "ann@example.test", "room1@rooms.test" }, new[] { item.Recipients[1].Address, item.Recipients[2].Address });
            Assert.Equal(2, item.Recipients.Count);
            Assert.Equal(OlMeetingStatus.olMeeting, item.MeetingStatus);
        }

        [Fact]
        public void AValueIsReadFromAnyLineUpToItsEnd()
        {
            int schedId;
            Show("OL_SchedID=5\r\n", out schedId);
            Assert.Equal(5, schedId);
            // Without a line break after the value, it is not read and schedId stays 0.
            Show("x\r\nOL_SchedID=6", out schedId);
            Assert.Equal(0, schedId);
            Show("x\r\nOL_SchedID=7\r\n", out schedId);
            Assert.Equal(7, schedId);
        }

        [Fact]
        public void TheDataBlockIsFoundInAnyCaseAndOnlyWithItsEnd()
        {
            // The tag matches in any letter case, but only when the closing tag is also present. A
            // null text gives false.
            Assert.True(TalviVoHelper920RU5.HasTag("rsdata", "a<RSData>b</rsdata>"));
            Assert.False(TalviVoHelper920RU5.HasTag("rsdata", "a<rsdata>b"));
            Assert.False(TalviVoHelper920RU5.HasTag("rsdata", null));
        }
    }

    /// <summary>The rules that decide what is sent and how.</summary>
    public class SendRules
    {
        [Fact]
        public void StampIsStoredOnceAndReportsEachChangeOnce()
        {
            AppointmentItem item = Helpers.NewItem();
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
            {
                // The first call stores the stamp and returns true; a second call leaves it
                // unchanged.
                Assert.True(TalviVoHelper920RU5.InitItemStamp(wrapper));
                Assert.False(TalviVoHelper920RU5.InitItemStamp(wrapper));
                Assert.False(TalviVoHelper920RU5.TriggerStampChanged(wrapper));
                item.Subject = "Other";
                // isStampChanged only compares and can be repeated. TriggerStampChanged reports
                // the change once and then stores the new stamp, so later checks give false.
                Assert.True(TalviVoHelper920RU5.isStampChanged(wrapper));
                Assert.True(TalviVoHelper920RU5.isStampChanged(wrapper));
                Assert.True(TalviVoHelper920RU5.TriggerStampChanged(wrapper));
                Assert.False(TalviVoHelper920RU5.TriggerStampChanged(wrapper));
                Assert.False(TalviVoHelper920RU5.isStampChanged(wrapper));
            }
        }

        [Fact]
        public void ParametersEncodeTheirValuesAndSpreadDictionariesAndLists()
        {
            WebSubmitter920RU5 submitter = new WebSubmitter920RU5("http://127.0.0.1/rs/", "OutlookSave.asp");
            submitter.AddItem("Desc", "A&B c");
            submitter.AddItem("Flags", new Dictionary<string, string> { { "Room", "1" } });
            submitter.AddItem("Id", new[] { 1, 2 });
            submitter.AddItem("None", null);
            // & becomes %26 and a space becomes +. A dictionary is sent as an encoded key=value
            // under its name, an array repeats its name for each element, and a null value is left
            // out.
            Assert.Equal("Desc=A%26B+c&Flags=Room%3d1&Id=1&Id=2", submitter.GetParamData());
        }

        [Fact]
        public void RecurringQueryCarriesDeletedAndChangedExceptions()
        {
            AppointmentItem master = Helpers.NewItem();
            RecurrencePattern pattern = master.GetRecurrencePattern();
            // A weekly series of three occurrences ends on its third one, fourteen days after the
            // start. The expected EndDate is built from that date.
            pattern.Occurrences = 3;
            pattern.NoEndDate = false;
            pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
            DateTime start = master.Start;
            // Exceptions are numbered from 1 in the order they are added. A deleted one carries
            // only its flag and original date, which is why ExStart1 must not appear.
            pattern.Exceptions.Add(new Microsoft.Office.Interop.Outlook.Exception { Deleted = true, OriginalDate = start.AddDays(7) });
            AppointmentItem moved = new AppointmentItem { Subject = "Moved", Start = start.AddDays(15), End = start.AddDays(15).AddHours(2), Parent = master, RecurrenceState = OlRecurrenceState.olApptException };
            pattern.Exceptions.Add(new Microsoft.Office.Interop.Outlook.Exception { OriginalDate = start.AddDays(14), AppointmentItem = moved });
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(master))
            {
                string query = wrapper.GetQuery(new WebSubmitter920RU5()).GetParamData();
                Func<DateTime, string> date = d => Uri.EscapeDataString(d.ToString("yyyy-MM-dd"));
                // Times are sent with + between date and hour and %3a between hour and minutes.
                Func<DateTime, string> time = d => d.ToString("yyyy-MM-dd+HH") + "%3a" + d.ToString("mm");
                foreach (string part in new[] { "EndDate=" + date(start.AddDays(14)), "ExceptionCount=2", "ExDeleted1=1", "ExOriginalDate1=" + date(start.AddDays(7)),
                    "ExDeleted2=0", "ExOriginalDate2=" + date(start.AddDays(14)), "ExStart2=" + time(moved.Start), "ExEnd2=" + time(moved.End), "ExDesc2=Moved",
                    "OriginalDate=" + date(start) })
                    Assert.Contains("&" + part + "&", "&" + query + "&");
                Assert.DoesNotContain("ExStart1", query);
            }
        }

        [Fact]
        public void NothingIsSentForAGuestOrAnItemNeverSaved()
        {
            AppointmentItem guest = Helpers.NewItem(), unsaved = Helpers.NewItem();
            guest.MeetingStatus = OlMeetingStatus.olMeetingReceived;
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            using (AppointmentItemWrapper920RU5 guestWrapper = new AppointmentItemWrapper920RU5(guest))
            using (AppointmentItemWrapper920RU5 unsavedWrapper = new AppointmentItemWrapper920RU5(unsaved))
            {
                // The guest's item counts as saved before, so its empty log is due to the guest
                // status alone. The second item never counts as saved.
                guestWrapper.SavedBefore = true;
                helper.ProcessRSEdit(guestWrapper, true, false);
                helper.ProcessRSEdit(unsavedWrapper, true, false);
            }
            // The server log is looked up by each item's id and must hold no request for either
            // item.
            Assert.Empty(Helpers.ServerLog(Helpers.Id(guest)));
            Assert.Empty(Helpers.ServerLog(Helpers.Id(unsaved)));
        }
    }

    /// <summary>The rules for an occurrence, whose booking lives on its series master.</summary>
    public class SeriesRules
    {
        /// <summary>A saved occurrence of a saved series that has no id yet.</summary>
        static AppointmentItem Occurrence()
        {
            // The master is a meeting, so its organizer opens it. Both items are marked saved
            // before they are returned.
            AppointmentItem master = new AppointmentItem { Subject = "Series", Start = new DateTime(2027, 5, 3, 9, 0, 0), End = new DateTime(2027, 5, 3, 10, 0, 0) };
            master.MeetingStatus = OlMeetingStatus.olMeeting;
            master.GetRecurrencePattern().Occurrences = 3;
            AppointmentItem occurrence = new AppointmentItem { Subject = "Series", Start = master.Start.AddDays(1), End = master.End.AddDays(1), Parent = master, RecurrenceState = OlRecurrenceState.olApptOccurrence };
            master.Saved = occurrence.Saved = true;
            return occurrence;
        }

        [Fact]
        public void AnIdMadeForAnOccurrenceIsSavedWithItsMaster()
        {
            // Each entry reads the id through one wrapper version and saves. The two 920 versions
            // call SetBriravexID before saving; the 910 versions do not.
            Func<AppointmentItem, string>[] makeId = {
                o => { using (AppointmentItemWrapper910SP2 w = new AppointmentItemWrapper910SP2(o)) { string id = w.BriravexEntryID; w.Save(); return id; } },
                o => { using (AppointmentItemWrapper910SP3 w = new AppointmentItemWrapper910SP3(o)) { string id = w.BriravexEntryID; w.Save(); return id; } },
                o => { using (AppointmentItemWrapper920 w = new AppointmentItemWrapper920(o)) { string id = w.BriravexEntryID; w.SetBriravexID(); w.Save(); return id; } },
                o => { using (AppointmentItemWrapper920RU5 w = new AppointmentItemWrapper920RU5(o)) { string id = w.BriravexEntryID; w.SetBriravexID(); w.Save(); return id; } } };
            foreach (Func<AppointmentItem, string> make in makeId)
            {
                // Each version gets a new occurrence, so an id made in one round cannot carry into
                // the next.
                AppointmentItem occurrence = Occurrence(), master = (AppointmentItem)occurrence.Parent;
                // The id that was read from the occurrence must be the one stored on the master,
                // and the master must be left saved.
                Assert.Equal(make(occurrence), Helpers.Id(master));
                Assert.True(master.Saved);
            }
        }

        [Fact]
        public void AnOccurrencesUnsavedChangeLeavesTheBookingUnsaved()
        {
            AppointmentItem occurrence = Occurrence();
            // The subject change leaves the occurrence with an unsaved change.
            occurrence.Subject = "Moved";
            using (AppointmentItemWrapper920 wrapper = new AppointmentItemWrapper920(occurrence))
                Assert.False(wrapper.Saved);
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(occurrence))
                Assert.False(wrapper.Saved);
        }

        [Fact]
        public void Stamp910SP2IsTheSameFromAnOccurrenceAndItsMasterAndTheOrganizerIsNoGuest()
        {
            AppointmentItem occurrence = Occurrence();
            using (AppointmentItemWrapper910SP2 fromOccurrence = new AppointmentItemWrapper910SP2(occurrence))
            using (AppointmentItemWrapper910SP2 fromMaster = new AppointmentItemWrapper910SP2(occurrence.Parent))
            {
                // The trigger on the occurrence stores its stamp. The master's trigger then
                // reporting no change shows that both give the same stamp.
                fromOccurrence.TriggerStampChanged();
                Assert.False(fromMaster.TriggerStampChanged());
                // The master is a meeting, not a received one, so its organizer is not reported as
                // a guest.
                Assert.False(fromMaster.OpenedByGuest);
            }
        }
    }
}
