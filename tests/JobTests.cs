/*
 * Exercises the add-in one job per test: reading the version at startup, choosing the form region
 * of that version, applying a server reply to an appointment, booking from a region, saving and
 * notifying, queued deletes, sign-in, and the 910SP3 and 915SP1 flows. Most tests run against the
 * scheduling server and check its log lines. Request lines read "[server HH:mm:ss] GET Page.asp
 * key=value ...", so word 3 of a line is the page. Tests that raise dialogs wrap the work in
 * Dialogs and compare its Texts. Tests that wait on later replies pump until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Win32;
using Xunit;

namespace TalviVo.Tests
{
    /// <summary>One test a job, through the add-in's classes as it joins them.</summary>
    public class JobTests
    {
        /// <summary>
        /// A reply as the server gives it for OutlookSave: schedule id 42, location "Room 1"
        /// written with the `~ delimiter, and an RSData block with response code 0.
        /// </summary>
        const string Booked = "Booked\r\nOL_SchedID=42\r\nOL_LocWrite=True\r\nOL_AllowMergeLocation=1\r\n" +
            "OL_TextDelimiter=|`~\r\nOL_Location=Room 1`~\r\n<RSData><Page name=\"OutlookSave\"/><Response code=\"0\"/></RSData>";

        [Fact]
        public void StartupReadsTheVersionAndFallsBackTo920RU5()
        {
            // "910SP3" maps to ver910SP3 on startup, and the same add-in is started again below
            // with another value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlvaVex\BRIRAVEX"))
            {
                key.SetValue("Version", "910SP3");
                ThisAddIn addIn = new ThisAddIn();
                addIn.OnStartup();
                Assert.Equal(versions.ver910SP3, addIn.version);
                // An unrecognised version string falls back to ver920RU5 rather than keeping the
                // ver910SP3 read before.
                key.SetValue("Version", "999");
                addIn.OnStartup();
                Assert.Equal(versions.ver920RU5, addIn.version);
                // Removes the value so that later tests start without it.
                key.DeleteValue("Version");
            }
        }

        [Fact]
        public void OnlyTheRegionOfTheAddInsVersionShows()
        {
            ThisAddIn addIn = new ThisAddIn();
            IFormRegionFactory[] factories = { new TalviVo910SP3.TalviVoFactory(), new TalviVo915SP1.TalviVoFactory(), new TalviVo920RU5.TalviVoFactory() };
            versions[] all = { versions.ver910SP3, versions.ver915SP1, versions.ver920RU5 };
            // For each version exactly the factory of that version shows; for ver915SP1 the
            // expected sequence is false, true, false in factory order, even though the version is
            // set on a fresh ThisAddIn.
            foreach (versions version in all)
            {
                addIn.version = version;
                Assert.Equal(all.Select(v => v == version),
                    factories.Select(f => f.IsDisplayedForItem(Helpers.NewItem(), OlFormRegionMode.olFormRegionCompose, OlFormRegionSize.olFormRegionTypeAdjoining)));
            }
        }

        [Fact]
        public void ReplyIsAppliedToTheItem()
        {
            AppointmentItem item = Helpers.NewItem();
            // Only the text between the bars is replaced by the reply; the braces and the note
            // outside them are kept, giving "Hall {1} |Room 1| note".
            item.Location = "Hall {1} |old| note";
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
            {
                string page;
                int schedId;
                // The result is the reply's response code, 0 here, and the page name and
                // OL_SchedID=42 are taken from the reply.
                Assert.Equal(0, helper.HandleResponse(out page, out schedId, wrapper, Booked, false, 0, false));
                Assert.Equal("OutlookSave", page);
                Assert.Equal(42, wrapper.RsSchedId);
                Assert.Equal("Hall {1} |Room 1| note", item.Location);
            }
        }

        [Fact]
        public void RegionBooksTheItemAndPostsAgainOnlyWhenItsDataChanged()
        {
            // The factory sees the version set on this fresh ThisAddIn; ver920RU5 is needed for
            // IsDisplayedForItem to be true below.
            new ThisAddIn().version = versions.ver920RU5;
            AppointmentItem item = Helpers.NewItem();
            IFormRegionFactory factory = new TalviVo920RU5.TalviVoFactory();
            Assert.True(factory.IsDisplayedForItem(item, OlFormRegionMode.olFormRegionCompose, OlFormRegionSize.olFormRegionTypeAdjoining));
            using (Dialogs dialogs = new Dialogs())
            using (FormRegionControl region = (FormRegionControl)factory.CreateFormRegion(new FormRegion { Item = item }))
            {
                region.OnFormRegionShowing();
                // Showing the region books the item: the reply's schedule id lands in the
                // RsSchedID user property and the location becomes "|Room 1|".
                Assert.True(Helpers.PumpUntil(() => item.UserProperties["RsSchedID"] != null && item.Location == "|Room 1|"));
                item.Subject = "Changed";
                // The filter "Desc=Changed Start" matches only request lines, where the server
                // logs Desc just before Start; its BOOKED and UPDATED lines put Dates after Desc
                // and are not counted.
                Assert.True(Helpers.PumpUntil(() => Helpers.ServerLog("Desc=Changed Start").Count == 1));
                // Setting the same subject leaves the item's data unchanged, so no second post is
                // expected; the wait below lets its whole timeout pass because its condition is
                // never true.
                item.Subject = "Changed";
                Helpers.PumpUntil(() => false, 1500);
                Assert.Single(Helpers.ServerLog("Desc=Changed Start"));
                region.OnFormRegionClosed();
            }
        }

        [Fact]
        public void EditIsSavedThenNotifiedAndNotSentAgainWhenNothingChanged()
        {
            AppointmentItem item = Helpers.NewItem();
            // Booked before, as the server will book it, so that its reply changes nothing.
            item.Location = "|Room 1|";
            item.Recipients.Add("room1@rooms.test");
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
            {
                wrapper.RsSchedId = 5;
                wrapper.SavedBefore = true;
                wrapper.IsNew = true;
                // Called twice: the first call posts OutlookSave and then OutlookNotify, and the
                // second finds nothing changed and posts nothing, so the log holds exactly four
                // lines.
                helper.ProcessRSEdit(wrapper, true, false);
                helper.ProcessRSEdit(wrapper, true, false);
                List<string> log = Helpers.ServerLog(Helpers.Id(item));
                // The first word after "] " is GET, BOOKED or NOTIFY; a GET line becomes "GET"
                // plus its word 3, so "[server HH:mm:ss] GET OutlookSave.asp OlID=..." gives "GET
                // OutlookSave.asp".
                Assert.Equal(new[] { "GET OutlookSave.asp", "BOOKED", "GET OutlookNotify.asp", "NOTIFY" },
                    log.Select(l => l.Substring(l.IndexOf(']') + 2).Split(' ')[0]).Select((w, i) => w == "GET" ? "GET " + log[i].Split(' ')[3] : w));
                // log[3] is the server's NOTIFY line, which repeats the State that the add-in
                // sent.
                Assert.Contains("State=New", log[3]);
                // A schedule id must still be set after the reply; the server hands out ids from
                // 100 upward.
                Assert.NotEqual(0, wrapper.RsSchedId);
                Assert.True(item.Saved);
            }
        }

        [Fact]
        public void DeleteIsQueuedThenSentByTheWorkerAndPendingOnesAtShutdown()
        {
            AppointmentItem first = Helpers.NewItem(), second = Helpers.NewItem();
            using (TalviVoHelper920RU5 helper = new TalviVoHelper920RU5())
            {
                // Queueing sends nothing at once; the worker posts the delete later, within the
                // 25000 wait below.
                Queue(helper, first);
                Assert.Empty(Helpers.ServerLog(Helpers.Id(first)));
                Assert.True(Helpers.PumpUntil(() => Helpers.ServerLog(Helpers.Id(first)).Count > 0, 25000));
                // The worker takes a sent delete off the queue once the server has answered.
                Helpers.PumpUntil(() => false, 1000);
                Queue(helper, second);
            }
            // The second delete is still pending when the helper is disposed and goes out at
            // shutdown. Single holds because the server knows no booking for this item and logs
            // only the request, with no DELETED line.
            new ThisAddIn().OnShutdown();
            Assert.Contains("OutlookDelete.asp", Helpers.ServerLog(Helpers.Id(second)).Single());
        }

        static void Queue(TalviVoHelper920RU5 helper, AppointmentItem item)
        {
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
            {
                wrapper.RsSchedId = 7;
                helper.ProcessRSDelete(new SelectedItem920RU5(wrapper));
            }
        }

        [Fact]
        public void SignInReturnsThePageReachedAfterLoginOrTimesOut()
        {
            // With User set, the server's Login.asp sets the RsSession cookie and redirects to
            // ReturnUrl. That page's reply names OutlookDisplay, and PostReAuth returns it as
            // Result.
            WebSubmitter920RU5 signIn = new WebSubmitter920RU5(Helpers.BaseUrl, "Login.asp");
            signIn.AddItem("User", "ann");
            signIn.AddItem("ReturnUrl", Helpers.BaseUrl + "OutlookDisplay.asp");
            Dictionary<string, object> reached = new IEWorker920RU5().PostReAuth(signIn, "OutlookDisplay.asp");
            Assert.Contains("<Page name=\"OutlookDisplay\"/>", (string)reached["Result"]);
            Assert.False((bool)reached["TimedOut"]);

            // Without a user name, Login.asp answers with the sign-in form again, whose RSData
            // names page Login. OutlookDisplay is never reached, so PostReAuth reports TimedOut.
            Dictionary<string, object> stuck = new IEWorker920RU5().PostReAuth(new WebSubmitter920RU5(Helpers.BaseUrl, "Login.asp"), "OutlookDisplay.asp");
            Assert.True((bool)stuck["TimedOut"]);
        }

        [Fact]
        public void Region910SP3FollowsTheRepliesFromTheRecurrencePageToTheDisplayPage()
        {
            AppointmentItem item = Helpers.NewItem();
            // Counts the GET lines of earlier tests so that only this region's requests are
            // compared below.
            int mark = Helpers.ServerLog("GET Outlook").Count;
            using (Dialogs dialogs = new Dialogs())
            using (FormRegionControl region = (FormRegionControl)((IFormRegionFactory)new TalviVo910SP3.TalviVoFactory()).CreateFormRegion(new FormRegion { Item = item }))
            {
                region.OnFormRegionShowing();
                // Showing the region posts OutlookSaveRecur, then OutlookUpdate, then loads
                // OutlookDisplay, each after the reply to the one before.
                Assert.True(Helpers.PumpUntil(() => Helpers.ServerLog("GET Outlook").Count >= mark + 3));
                Assert.Equal(new[] { "OutlookSaveRecur.asp", "OutlookUpdate.asp", "OutlookDisplay.asp" },
                    Helpers.ServerLog("GET Outlook").Skip(mark).Select(l => l.Split(' ')[3]));
                region.OnFormRegionClosed();
            }
        }

        [Fact]
        public void Edit910SP3PostsRecurrenceAndUpdateThenNotifiesWithTheEmailFlagsOfAReply()
        {
            AppointmentItem item = Helpers.NewItem();
            item.Location = "Hall {A}";
            // Two occurrences with an end date keep the series inside the server's one-year
            // horizon; with NoEndDate the server would refuse it with message "19".
            item.GetRecurrencePattern().Occurrences = 2;
            item.GetRecurrencePattern().NoEndDate = false;
            using (TalviVoHelper910SP3 helper = new TalviVoHelper910SP3())
            using (AppointmentItemWrapper910SP3 wrapper = new AppointmentItemWrapper910SP3(item))
            {
                wrapper.RsSchedId = 1;
                // The EmailFlags of an earlier reply are kept by the helper and sent with the next
                // notify, as the check on pages[2] shows ("EmailFlags=RoomChanged=Room 2").
                helper.HandleRSData("x<RSData><EmailFlags><EmailFlag key=\"RoomChanged\" value=\"Room 2\"/></EmailFlags></RSData>");
                helper.ProcessRSEdit(wrapper, true, false);
            }
            // Only request lines contain " GET ", so the server's own BOOKED and NOTIFY lines are
            // left out and pages[2] is the OutlookNotify request.
            List<string> pages = Helpers.ServerLog(Helpers.Id(item)).Where(l => l.Contains(" GET ")).ToList();
            Assert.Equal(new[] { "OutlookSaveRecur.asp", "OutlookUpdate.asp", "OutlookNotify.asp" }, pages.Select(l => l.Split(' ')[3]));
            Assert.Contains("EmailFlags=RoomChanged=Room 2", pages[2]);
            // With no bars in the location, the room is appended between bars after "Hall {A}".
            Assert.Equal("Hall {A}|Room 1|", item.Location);
        }

        [Fact]
        public void Alerts910SP3ShowOnceUntilTheDatesChange()
        {
            // Response 18 is 16 (RECUR_CONFLICT) plus 2 (NOT_ALL_AVAIL) in the server's codes, so
            // one reply raises both alerts.
            const string conflict = "x\r\nOL_Page=OutlookSaveRecur\r\nOL_Response=18\r\n";
            AppointmentItem item = Helpers.NewItem();
            using (Dialogs dialogs = new Dialogs())
            using (TalviVoHelper910SP3 helper = new TalviVoHelper910SP3())
            using (AppointmentItemWrapper910SP3 wrapper = new AppointmentItemWrapper910SP3(item))
            {
                string page;
                helper.HandleResponse(out page, wrapper, conflict, false);
                Assert.Equal(new[] { Resources.Strings.ResourcesNotAllAvailable, Resources.Strings.RecurConflict }, dialogs.Texts);
                // The same conflict for unchanged dates shows nothing more.
                helper.HandleResponse(out page, wrapper, conflict, false);
                Assert.Equal(2, dialogs.Texts.Count);
                // Moving the end changes the dates, so both alerts show again: 2 + 2 = 4.
                item.End = item.End.AddHours(1);
                helper.HandleResponse(out page, wrapper, conflict, false);
                Assert.Equal(4, dialogs.Texts.Count);
            }
        }

        [Fact]
        public void Region915SP1ChecksTheSeriesThenBooksAndNotifiesItOnSaveAndClose()
        {
            AppointmentItem item = Helpers.NewItem();
            item.Location = "Hall {A}";
            item.GetRecurrencePattern().Occurrences = 2;
            item.GetRecurrencePattern().NoEndDate = false;
            int mark = Helpers.ServerLog("GET Outlook").Count;
            using (Dialogs dialogs = new Dialogs())
            using (FormRegionControl region = (FormRegionControl)((IFormRegionFactory)new TalviVo915SP1.TalviVoFactory()).CreateFormRegion(new FormRegion { Item = item }))
            {
                region.OnFormRegionShowing();
                // 915SP1 adds OutlookCheckRecurConflicts between the recurrence post and the
                // update.
                Assert.True(Helpers.PumpUntil(() => Helpers.ServerLog("GET Outlook").Count >= mark + 4));
                Assert.Equal(new[] { "OutlookSaveRecur.asp", "OutlookCheckRecurConflicts.asp", "OutlookUpdate.asp", "OutlookDisplay.asp" },
                    Helpers.ServerLog("GET Outlook").Skip(mark).Select(l => l.Split(' ')[3]));
                // Saving before the region closes leads to the booking and the New notify that are
                // checked after the using block.
                item.Save();
                region.OnFormRegionClosed();
            }
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(item))
                Assert.NotEqual(0, wrapper.RsSchedId);
            Assert.Contains("State=New", Helpers.ServerLog(Helpers.Id(item)).Single(l => l.Contains("] NOTIFY ")));
            Assert.Equal("Hall {A}|Room 1|", item.Location);
        }

        [Fact]
        public void Reply915SP1ShowsThePopupThenTheServersMessage()
        {
            // Code 34 is 32 (UDF_POPUP) plus 2 (NOT_ALL_AVAIL) in the server's codes.
            const string reply = "x\r\n<RSData><Page name=\"OutlookUpdate\"/><Response code=\"34\"/><Message><Body>No room is free.</Body></Message>" +
                "<PopupMessage>Order the catering.</PopupMessage></RSData>";
            using (Dialogs dialogs = new Dialogs())
            using (TalviVoHelper915SP1 helper = new TalviVoHelper915SP1())
            using (AppointmentItemWrapper920RU5 wrapper = new AppointmentItemWrapper920RU5(Helpers.NewItem()))
            {
                string page;
                int schedId;
                // The code comes back unchanged, and the popup text is shown before the server's
                // message.
                Assert.Equal(34, helper.HandleResponse(out page, out schedId, wrapper, reply, false));
                Assert.Equal(new[] { "Order the catering.", "No room is free." }, dialogs.Texts);
            }
        }
    }
}
