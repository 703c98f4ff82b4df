using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using Application = System.Windows.Forms.Application;

// The add-in keeps static state (stamps, the delete queue, the last page): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalviVo.Tests
{
    static class Helpers
    {
        internal static readonly string BaseUrl = TalviVoHelper920RU5.RsBaseURL;

        static int s_Day;

        /// <summary>A new meeting on a day of its own, with an id of its own, so stamps and bookings never mix.</summary>
        internal static AppointmentItem NewItem(string subject = "Review")
        {
            DateTime start = new DateTime(2027, 3, 1, 10, 0, 0).AddDays(s_Day++);
            AppointmentItem item = new AppointmentItem { Subject = subject, Start = start, End = start.AddHours(1) };
            item.MeetingStatus = OlMeetingStatus.olMeeting;
            item.UserProperties.Add("RSOCEntryID", OlUserPropertyType.olText, false, null).Value = "TEST_" + Guid.NewGuid().ToString("N");
            return item;
        }

        internal static string Id(AppointmentItem item)
        {
            return (string)item.UserProperties["RSOCEntryID"].Value;
        }

        /// <summary>The server stand-in's log lines that name the text, e.g. an item's id.</summary>
        internal static List<string> ServerLog(string text)
        {
            using (FileStream stream = new FileStream(Environment.GetEnvironmentVariable("TALVIVO_SERVER_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd().Split('\n').Where(l => l.Contains(text)).ToList();
        }

        /// <summary>Pumps this thread's messages until the condition holds or the time is up.</summary>
        internal static bool PumpUntil(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }
    }

    /// <summary>Reads and closes each message box shown on this thread while it lives.</summary>
    sealed class Dialogs : IDisposable
    {
        readonly System.Windows.Forms.Timer m_Timer = new System.Windows.Forms.Timer { Interval = 50 };
        internal readonly List<string> Texts = new List<string>();
        internal readonly List<string> Icons = new List<string>();

        internal Dialogs()
        {
            m_Timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Tag == null).ToList())
                {
                    box.Tag = "read";
                    Texts.Add((string)Field(box, "msgbox_text"));
                    Icons.Add(Field(box, "alert_type").ToString());
                    box.DialogResult = DialogResult.OK;
                }
            };
            m_Timer.Start();
        }

        static object Field(Form box, string name)
        {
            return box.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        public void Dispose()
        {
            m_Timer.Dispose();
        }
    }
}
