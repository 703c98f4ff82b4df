// The example does Outlook's part for the add-in and no more: it starts ThisAddIn, opens an
// appointment from its command line in a plain inspector window, asks every form region factory
// whether its region shows, hosts the one that shows beside the item's fields, and ends the add-in
// at exit. Fields can be changed, saved and the window closed by hand or by --do actions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using TalviVo;

static class Program
{
    /// <summary>
    /// Printed on standard error, with exit code 2, when an argument does not start with "--" or a
    /// value-taking option comes last without its value.
    /// </summary>
    const string Usage = @"Example [options]
  --subject TEXT  --location TEXT  --start ""yyyy-MM-dd HH:mm""  --end ""yyyy-MM-dd HH:mm""
  --attendees ""a@x;b@y""  --meeting  --recur daily|weekly|monthly|yearly  --interval N  --occurrences N
  --do ACTION (repeatable, one every --step ms, default 3000)  --log (the add-in's log on stdout)
  --stay MS (keeps the add-in running after the last close)
ACTION: set:Subject=..|Location=..|Start=..|End=..|Attendees=..  save  saveclose  discard  reopen
        signin:USER (signs in on the region's page)  wait";

    /// <summary>
    /// True when at least one --do action was given. Tick then answers every message box the add-in
    /// shows with OK instead of waiting for a click.
    /// </summary>
    static bool s_Scripted;

    [STAThread]
    static int Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        Queue<string> actions = new Queue<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string key = args[i];
            // Only --meeting and --log are bare flags, and they get the value "1". Every other
            // option consumes the next argument as its value, even one that starts with "--".
            bool flag = key == "--meeting" || key == "--log";
            string value = flag ? "1" : (i + 1 < args.Length ? args[++i] : null);
            if (!key.StartsWith("--") || value == null) { Console.Error.WriteLine(Usage); return 2; }
            // Actions keep their command-line order. Other options are stored without the leading
            // dashes, and a repeated one keeps its last value, so "--subject A --subject B" gives
            // "B".
            if (key == "--do") actions.Enqueue(value); else options[key.Substring(2)] = value;
        }
        s_Scripted = actions.Count > 0;
        if (options.ContainsKey("log")) log4net.Config.BasicConfigurator.Configure();
        int step = int.Parse(Get(options, "step", "3000"));

        ThisAddIn addIn = new ThisAddIn();
        // The add-in starts before any item is opened, as when the host loads it.
        addIn.OnStartup();
        Console.WriteLine("Add-in started");

        AppointmentItem item = new AppointmentItem();
        item.Subject = Get(options, "subject", "Team meeting");
        item.Location = Get(options, "location", "");
        // The default goes through the same "yyyy-MM-dd HH:mm" text as the option, so both paths
        // parse alike. Without --start the item starts tomorrow at 10:00.
        item.Start = DateTime.Parse(Get(options, "start", DateTime.Today.AddDays(1).AddHours(10).ToString("yyyy-MM-dd HH:mm")));
        // The end default is read from item.Start, so this must come after the start is set. A
        // start of 10:00 without --end gives an end of 11:00.
        item.End = DateTime.Parse(Get(options, "end", item.Start.AddHours(1).ToString("yyyy-MM-dd HH:mm")));
        if (options.ContainsKey("meeting")) item.MeetingStatus = OlMeetingStatus.olMeeting;
        // Runs even without --attendees, which empties the recipient list. Any attendee also makes
        // the item a meeting.
        SetAttendees(item, Get(options, "attendees", ""));
        if (options.ContainsKey("recur"))
        {
            RecurrencePattern pattern = item.GetRecurrencePattern();
            // The value is prefixed with "olRecurs" and parsed ignoring case, so "weekly" gives
            // olRecursWeekly. A value that names no member throws here.
            pattern.RecurrenceType = (OlRecurrenceType)Enum.Parse(typeof(OlRecurrenceType), "olRecurs" + options["recur"], true);
            pattern.Interval = int.Parse(Get(options, "interval", "1"));
            // The default of 0 occurrences means a series with no end, while "--occurrences 5"
            // sets NoEndDate to false.
            pattern.Occurrences = int.Parse(Get(options, "occurrences", "0"));
            pattern.NoEndDate = pattern.Occurrences == 0;
        }

        // Each pass asks the factories again and opens a new inspector on the same item. RunAction
        // closes the window on "reopen" but leaves the entry queued. When the window closes, the
        // condition finds it at the head, and Dequeue, whose result is never null, only consumes
        // it before the next pass.
        do
        {
            Open(item, actions, step);
            Print(item);
        } while (actions.Count > 0 && actions.Peek() == "reopen" && actions.Dequeue() != null);

        // --stay delays the shutdown by that many milliseconds after the last window has closed.
        // The default 0 continues at once.
        System.Threading.Thread.Sleep(int.Parse(Get(options, "stay", "0")));
        Console.WriteLine("Add-in ending at {0:HH:mm:ss}", DateTime.Now);
        addIn.OnShutdown();
        Console.WriteLine("Add-in ended");
        // Printed again after OnShutdown, so any change the add-in makes to the item while
        // shutting down shows in the output.
        Print(item);
        return 0;
    }

    static string Get(Dictionary<string, string> options, string key, string fallback)
    {
        string value;
        return options.TryGetValue(key, out value) ? value : fallback;
    }

    /// <summary>
    /// Replaces the whole list. Removing index 1 until none are left empties the 1-based
    /// collection. Then each non-empty part between semicolons is trimmed and added, so "a@x; b@y;"
    /// gives two attendees. An empty list leaves MeetingStatus as it was.
    /// </summary>
    static void SetAttendees(AppointmentItem item, string attendees)
    {
        while (item.Recipients.Count > 0) item.Recipients.Remove(1);
        foreach (string a in attendees.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) item.Recipients.Add(a.Trim());
        if (item.Recipients.Count > 0) item.MeetingStatus = OlMeetingStatus.olMeeting;
    }

    /// <summary>Asks each factory, as Outlook does, and hosts the first region that shows.</summary>
    static void Open(AppointmentItem item, Queue<string> actions, int step)
    {
        // Factory types come from the add-in's assembly, sorted by full name, so the order, and
        // with it the region that wins, is the same on every run. Every factory is asked, with
        // compose mode and an adjoining size, and every answer is printed. The first factory that
        // shows is kept.
        IFormRegionFactory shown = null;
        foreach (Type type in typeof(ThisAddIn).Assembly.GetTypes()
            .Where(t => typeof(IFormRegionFactory).IsAssignableFrom(t)).OrderBy(t => t.FullName))
        {
            // Activator needs a public parameterless constructor on each factory type.
            IFormRegionFactory factory = (IFormRegionFactory)Activator.CreateInstance(type);
            // Each factory type needs a FormRegionNameAttribute, whose name labels the printed
            // line.
            string name = ((FormRegionNameAttribute)type.GetCustomAttributes(typeof(FormRegionNameAttribute), false)[0]).Name;
            bool displayed = factory.IsDisplayedForItem(item, OlFormRegionMode.olFormRegionCompose, OlFormRegionSize.olFormRegionTypeAdjoining);
            Console.WriteLine("Region {0}: {1}", name, displayed ? "shows" : "cancelled");
            if (displayed && shown == null) shown = factory;
        }
        if (shown == null) Console.WriteLine("No region shows");
        // ShowDialog blocks until the inspector closes, and the using disposes it then. With no
        // region shown, the inspector holds only the fields.
        using (Inspector inspector = new Inspector(item, shown, actions, step)) inspector.ShowDialog();
    }

    static void Print(AppointmentItem item)
    {
        Console.WriteLine("Item: Subject='{0}' Location='{1}' Start={2:yyyy-MM-dd HH:mm} End={3:yyyy-MM-dd HH:mm} MeetingStatus={4} IsRecurring={5} Saved={6}",
            item.Subject, item.Location, item.Start, item.End, item.MeetingStatus, item.IsRecurring, item.Saved);
        for (int i = 1; i <= item.Recipients.Count; i++) Console.WriteLine("  Attendee: {0}", item.Recipients[i].Address);
        for (int i = 1; i <= item.UserProperties.Count; i++)
            Console.WriteLine("  UserProperty {0} = '{1}'", item.UserProperties[i].Name, item.UserProperties[i].Value);
    }

    /// <summary>A plain inspector: the item's fields on the left, the region beside them.</summary>
    class Inspector : Form
    {
        readonly AppointmentItem m_Item;
        readonly FormRegionControl m_Region;
        readonly Queue<string> m_Actions;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread, including while a modal message
        /// box runs its own message loop.
        /// </summary>
        readonly Timer m_Timer = new Timer();
        readonly int m_Step;
        /// <summary>
        /// Set when the window is built, so the first action waits a full step from then.
        /// </summary>
        DateTime m_LastAction = DateTime.Now;
        readonly Dictionary<string, TextBox> m_Fields = new Dictionary<string, TextBox>();
        /// <summary>
        /// Set by the Save &amp; Close button or the saveclose action and read in OnFormClosing, so
        /// the save happens while the window closes.
        /// </summary>
        bool m_SaveOnClose;

        public Inspector(AppointmentItem item, IFormRegionFactory factory, Queue<string> actions, int step)
        {
            m_Item = item;
            m_Actions = actions;
            Text = "Appointment - " + item.Subject;
            Size = new Size(900, 480);
            FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 300, FlowDirection = FlowDirection.TopDown };
            foreach (string name in new[] { "Subject", "Location", "Start", "End", "Attendees" })
            {
                fields.Controls.Add(new Label { Text = name, AutoSize = true });
                TextBox box = new TextBox { Width = 280 };
                string field = name;
                // Validated fires when focus leaves the box. Only text the user edited (Modified)
                // is written to the item, and the flag is then cleared so the same edit is not
                // applied twice. The variable field gives each handler its own copy of the name.
                box.Validated += delegate { if (box.Modified) Apply(field, box.Text); box.Modified = false; };
                m_Fields[name] = box;
                fields.Controls.Add(box);
            }
            Button save = new Button { Text = "Save", Width = 280 };
            // Saves without closing. Save raises the item's Write event, whose handlers may cancel
            // it.
            save.Click += delegate { m_Item.Save(); };
            Button saveClose = new Button { Text = "Save && Close", Width = 280 };
            saveClose.Click += delegate { m_SaveOnClose = true; Close(); };
            Button discard = new Button { Text = "Close without saving", Width = 280 };
            discard.Click += delegate { Close(); };
            fields.Controls.AddRange(new Control[] { save, saveClose, discard });
            if (factory != null)
            {
                // The region receives a FormRegion whose Item is this item. The factory's result
                // must be a FormRegionControl to be hosted.
                m_Region = (FormRegionControl)factory.CreateFormRegion(new FormRegion { Item = item });
                m_Region.Dock = DockStyle.Fill;
                Controls.Add(m_Region);
            }
            // Docking lays out the last-added control first, so the fields panel takes its 300
            // pixels on the left and the region, added earlier, fills the rest.
            Controls.Add(fields);
            ShowFields();
            // The item outlives this window across reopens, so OnFormClosing removes this handler
            // again.
            m_Item.PropertyChange += Item_PropertyChange;
            m_Step = step;
            m_Timer.Interval = 250;
            m_Timer.Tick += delegate { Tick(); };
            // The region hears FormRegionShowing only once the window is on screen. The timer
            // starts after that, so no action runs before the region has shown.
            Shown += delegate
            {
                if (m_Region != null) m_Region.OnFormRegionShowing();
                m_Timer.Start();
            };
        }

        void Item_PropertyChange(string name) { ShowFields(); }

        void ShowFields()
        {
            m_Fields["Subject"].Text = m_Item.Subject;
            m_Fields["Location"].Text = m_Item.Location;
            m_Fields["Start"].Text = m_Item.Start.ToString("yyyy-MM-dd HH:mm");
            m_Fields["End"].Text = m_Item.End.ToString("yyyy-MM-dd HH:mm");
            List<string> attendees = new List<string>();
            for (int i = 1; i <= m_Item.Recipients.Count; i++) attendees.Add(m_Item.Recipients[i].Address);
            m_Fields["Attendees"].Text = string.Join(";", attendees);
        }

        /// <summary>
        /// Unknown field names are ignored, so "set:Foo=1" changes nothing. Attendees replaces the
        /// whole list through SetAttendees, and Start and End go through DateTime.Parse.
        /// </summary>
        void Apply(string field, string value)
        {
            switch (field)
            {
                case "Subject": m_Item.Subject = value; break;
                case "Location": m_Item.Location = value; break;
                case "Start": m_Item.Start = DateTime.Parse(value); break;
                case "End": m_Item.End = DateTime.Parse(value); break;
                case "Attendees": SetAttendees(m_Item, value); break;
            }
        }

        /// <summary>
        /// Prints each message box the add-in shows; in a scripted run it is answered OK, and the
        /// next action comes a step after the last one.
        /// </summary>
        void Tick()
        {
            // Message boxes are found by the internal type name and the private text field of
            // Mono's Windows Forms message box, read through reflection.
            foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                // The Tag marks a box as already printed, so a box left open for a click is
                // printed only once.
                if (box.Tag != null) continue;
                box.Tag = "seen";
                string text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                Console.WriteLine("MessageBox '{0}': {1}", box.Text, text.Replace("\r", "").Replace("\n", " / "));
                // Setting DialogResult closes the modal box with OK. One box is answered per tick
                // and the step restarts then, so the next action comes a full step after the
                // answer.
                if (s_Scripted) { box.DialogResult = DialogResult.OK; m_LastAction = DateTime.Now; return; }
            }
            // With a step of 3000 and ticks every 250 ms, an action runs on the first tick at
            // least 3000 ms after the last action or answered box, so actions end up about 3000 to
            // 3250 ms apart.
            if (m_Actions.Count == 0 || (DateTime.Now - m_LastAction).TotalMilliseconds < m_Step) return;
            // The step restarts when an action is scheduled, not when it finishes. "reopen" is
            // only peeked, so it stays queued for Main's loop. Every other action is dequeued
            // here.
            m_LastAction = DateTime.Now;
            // Run outside the timer's tick, so that this timer still answers the boxes the action shows.
            BeginInvoke((MethodInvoker)delegate { RunAction(m_Actions.Peek() == "reopen" ? "reopen" : m_Actions.Dequeue()); });
        }

        void RunAction(string action)
        {
            // An action that matches no branch, such as "wait", is only printed and uses up its
            // step.
            Console.WriteLine("Action: {0}", action);
            if (action.StartsWith("set:"))
            {
                // Splits at the first '=' only, so "set:Subject=a=b" sets the subject to "a=b".
                string[] pair = action.Substring(4).Split(new[] { '=' }, 2);
                Apply(pair[0], pair[1]);
            }
            else if (action == "save") m_Item.Save();
            else if (action == "saveclose") { m_SaveOnClose = true; Close(); }
            else if (action == "discard" || action == "reopen") Close();
            else if (action.StartsWith("signin:") && m_Region != null)
            {
                // Takes the first WebBrowser placed directly on the region. It goes to Login.asp,
                // resolved against its current page, with the user and that page's address escaped
                // as query values.
                WebBrowser browser = m_Region.Controls.OfType<WebBrowser>().First();
                browser.Navigate(new Uri(browser.Url, "Login.asp?User=" + Uri.EscapeDataString(action.Substring(7))
                    + "&ReturnUrl=" + Uri.EscapeDataString(browser.Url.ToString())));
            }
        }

        /// <summary>Closing the inspector: saved first when asked, then the region is closed.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unhooked first, so the save and the region's close no longer rewrite the boxes of a
            // closing window, and a later inspector on the same item is the only listener.
            m_Item.PropertyChange -= Item_PropertyChange;
            if (m_SaveOnClose) m_Item.Save();
            Console.WriteLine("Inspector closing at {0:HH:mm:ss}, Saved = {1}", DateTime.Now, m_Item.Saved);
            if (m_Region != null)
            {
                // The region hears FormRegionClosed after any save and before it is disposed.
                m_Region.OnFormRegionClosed();
                m_Region.Dispose();
            }
            // Stopped so that no further tick runs an action against this window.
            m_Timer.Stop();
            base.OnFormClosing(e);
        }
    }
}
