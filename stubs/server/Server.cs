// Stand-in for the BRIRAVEX scheduling server: the .asp pages under RsBaseURL, served on 127.0.0.1.
//   BriravexServer --port N [--rooms FILE] [--login] [--busy "yyyy-MM-dd HH:mm|yyyy-MM-dd HH:mm"]...
// It reads each page's parameters from the query string and the form body, keeps the bookings by
// OlID with the schedule id it hands out, books each into the first room of its room list that is
// free for every occurrence, answers NOT_ALL_AVAIL when none is and RECUR_CONFLICT when an
// occurrence of a series clashes, deletes on OutlookDelete and logs each notify. Its replies carry
// key=value lines ending in CRLF and an RSData block. With --login every page answers with the
// Login page until the browser sends the session cookie that Login.asp sets for a user name. Each
// --busy books every room for that time, as other people's bookings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web;

static class Server
{
    const int NOT_ALL_AVAIL = 2, ERROR = 8, RECUR_CONFLICT = 16, UDF_POPUP = 32;
    const string Format = "yyyy-MM-dd HH:mm";

    class Room { public string Name, Address, Note; }

    class Booking
    {
        public string OlID, Desc, Room, Attendees, Notified;
        public int SchedID;
        public List<DateTime[]> Times = new List<DateTime[]>();
        public string Dates { get { return string.Join(",", Times.Select(t => t[0].ToString(Format) + "-" + t[1].ToString("HH:mm"))); } }
    }

    static readonly List<Room> Rooms = new List<Room>();
    static readonly Dictionary<string, Booking> Bookings = new Dictionary<string, Booking>();
    static int s_NextSchedID = 100;
    static bool s_AskLogin;

    static void Main(string[] args)
    {
        string port = "8642", rooms = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rooms.txt");
        List<string> busy = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = args[++i];
            else if (args[i] == "--rooms") rooms = args[++i];
            else if (args[i] == "--login") s_AskLogin = true;
            else if (args[i] == "--busy") busy.Add(args[++i]);
        }
        foreach (string line in File.ReadAllLines(rooms).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
        {
            string[] f = line.Split(';');
            Rooms.Add(new Room { Name = f[0], Address = f.Length > 1 ? f[1] : "", Note = f.Length > 2 ? f[2] : "" });
        }
        foreach (string times in busy)
        {
            DateTime[] time = times.Split('|').Select(DateTime.Parse).ToArray();
            foreach (Room room in Rooms)
            {
                Booking other = new Booking { OlID = "busy" + s_NextSchedID, SchedID = s_NextSchedID++, Room = room.Name, Desc = "Busy" };
                other.Times.Add(time);
                Bookings[other.OlID] = other;
            }
            Log("every room is busy from {0} to {1}", time[0].ToString(Format), time[1].ToString(Format));
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Log("listening on http://127.0.0.1:{0}/ with {1} rooms{2}", port, Rooms.Count, s_AskLogin ? ", sign-in asked" : "");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Handle(context); }
            catch (Exception e) { Log("error: {0}", e); }
            finally { context.Response.Close(); }
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        NameValueCollection p = new NameValueCollection(request.QueryString);
        if (request.HasEntityBody)
            using (StreamReader reader = new StreamReader(request.InputStream))
                p.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
        string page = Path.GetFileNameWithoutExtension(request.Url.AbsolutePath);
        Log("{0} {1}.asp {2}", request.HttpMethod, page,
            string.Join(" ", new[] { "OlID", "RsSchedID", "SchedID", "State", "Desc", "Start", "End", "IsRecurring", "AttendeeList", "EmailFlags", "User" }
                .Where(k => p[k] != null).Select(k => k + "=" + p[k])));

        Cookie session = request.Cookies["RsSession"];
        if (page.Equals("Login", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(p["User"]))
            {
                Log("SIGNED IN {0}", p["User"]);
                context.Response.SetCookie(new Cookie("RsSession", p["User"], "/"));
                context.Response.Redirect(p["ReturnUrl"] ?? request.Url.ToString());
                return;
            }
            Reply(context, LoginPage(p["ReturnUrl"]));
            return;
        }
        if (s_AskLogin && session == null)
        {
            Log("not signed in: Login page");
            Reply(context, LoginPage(request.Url.ToString()));
            return;
        }

        StringBuilder lines = new StringBuilder();
        int state = 0;
        string message = null, popup = null, param = null;
        bool notificationSent = false;
        Dictionary<string, string> flags = new Dictionary<string, string>();
        Booking booking;
        Bookings.TryGetValue(p["OlID"] ?? "", out booking);
        switch (page)
        {
            case "OutlookSave":
            case "OutlookSaveRecur":
            case "OutlookUpdate":
                string previousRoom = booking == null ? null : booking.Room;
                state = Book(p, ref booking, out message, out param);
                if (booking == null) break;
                Room room = Rooms.FirstOrDefault(r => r.Name == booking.Room);
                lines.Append("OL_LocWrite=True\r\nOL_AllowMergeLocation=1\r\nOL_TextDelimiter=|`~\r\n");
                lines.Append("OL_Location=").Append(booking.Room).Append("`~\r\n");
                if (room != null && room.Address.Length > 0) lines.Append("OL_SmartAttendeeAdd=").Append(room.Address).Append("\r\n");
                if (room != null && room.Note.Length > 0) { state |= UDF_POPUP; popup = room.Note; }
                if (page == "OutlookUpdate")
                {
                    if (booking.Notified == null) flags["NewBooking"] = "1";
                    else if (previousRoom != booking.Room) flags["RoomChanged"] = booking.Room;
                }
                // A series whose dates moved since its last notification is notified by the server.
                if (page == "OutlookSaveRecur" && booking.Times.Count > 1 && booking.Notified != null && booking.Notified != booking.Dates)
                {
                    Log("NOTIFY by the server OlID={0} SchedID={1} Dates={2}", booking.OlID, booking.SchedID, booking.Dates);
                    booking.Notified = booking.Dates;
                    notificationSent = true;
                    lines.Append("OL_NotificationSent=1\r\n");
                }
                break;
            case "OutlookCheckRecurConflicts":
                if (booking != null)
                {
                    List<string> clashes = Clashes(booking, booking.Room, booking.Times);
                    if (clashes.Count > 0) { state = RECUR_CONFLICT; message = "Clashes on " + string.Join(", ", clashes); }
                }
                break;
            case "OutlookAttendee":
                if (booking != null)
                {
                    booking.Attendees = p["AttendeeList"];
                    Log("ATTENDEES OlID={0} {1}", booking.OlID, booking.Attendees);
                }
                break;
            case "OutlookNotify":
                Log("NOTIFY OlID={0} SchedID={1} State={2} EmailFlags={3}", p["OlID"], p["SchedID"], p["State"], string.Join(",", p.GetValues("EmailFlags") ?? new string[0]));
                if (booking != null) booking.Notified = booking.Dates;
                break;
            case "OutlookDelete":
                if (booking != null)
                {
                    DateTime start;
                    DateTime.TryParse(p["Start"], out start);
                    if (booking.Times.Count > 1 && booking.Times.RemoveAll(t => t[0] == start && t[0] != booking.Times[0][0]) > 0)
                        Log("DELETED occurrence {0} of OlID={1}", p["Start"], booking.OlID);
                    else
                    {
                        Bookings.Remove(booking.OlID);
                        Log("DELETED OlID={0} SchedID={1}", booking.OlID, booking.SchedID);
                    }
                    booking = null;
                }
                break;
        }
        if (booking != null) lines.Insert(0, "OL_SchedID=" + booking.SchedID + "\r\n");
        lines.Insert(0, "OL_Page=" + page + "\r\nOL_Response=" + state + "\r\n");
        if (param != null) lines.Append("MaxRecurDate=").Append(param).Append("\r\nWarningMessage=").Append(message).Append("`~\r\n");

        StringBuilder data = new StringBuilder("<RSData>");
        data.AppendFormat("<Page name=\"{0}\"/><Response code=\"{1}\"/>", page, state);
        if (message != null)
            data.AppendFormat("<Message>{0}<Body>{1}</Body></Message>", param == null ? "" : "<Param MaxRecurDate=\"" + param + "\"/>", SecurityElement.Escape(message));
        if (popup != null) data.AppendFormat("<PopupMessage>{0}</PopupMessage>", SecurityElement.Escape(popup));
        data.AppendFormat("<NotificationSent value=\"{0}\"/>", notificationSent ? "true" : "false");
        if (flags.Count > 0)
            data.Append("<EmailFlags>").Append(string.Concat(flags.Select(f => string.Format("<EmailFlag key=\"{0}\" value=\"{1}\"/>", f.Key, SecurityElement.Escape(f.Value))))).Append("</EmailFlags>");
        data.Append("</RSData>");

        string summary = booking == null ? "No booking." : string.Format("Booking {0}: {1}, {2}, {3}", booking.SchedID, booking.Desc, booking.Room ?? "no room", booking.Dates);
        Reply(context, string.Format("<html><body><h3>{0}</h3><p>{1}</p><pre>\r\n{2}</pre>{3}</body></html>", page, HttpUtility.HtmlEncode(summary), lines, data));
    }

    static void Log(string format, params object[] args)
    {
        Console.WriteLine("[server " + DateTime.Now.ToString("HH:mm:ss") + "] " + string.Format(format, args));
    }

    static string LoginPage(string returnUrl)
    {
        return string.Format("<html><body><h3>Sign in</h3><form action=\"Login.asp\"><input name=\"User\"/>" +
            "<input type=\"hidden\" name=\"ReturnUrl\" value=\"{0}\"/><input type=\"submit\"/></form><pre>\r\nOL_Page=Login\r\n</pre>" +
            "<RSData><Page name=\"Login\"/><Response code=\"0\"/></RSData></body></html>", HttpUtility.HtmlAttributeEncode(returnUrl));
    }

    static void Reply(HttpListenerContext context, string html)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Books the item into the first room free for all its times, or for its first one with a
    /// conflict reported; a series without an end, or ending past the booking horizon, is refused
    /// with message "19" or "20" and the horizon as param.
    /// </summary>
    static int Book(NameValueCollection p, ref Booking booking, out string message, out string param)
    {
        message = param = null;
        if (string.IsNullOrEmpty(p["OlID"])) { message = "The request has no OlID."; return ERROR; }
        List<DateTime[]> times = Times(p);
        DateTime horizon = DateTime.Today.AddYears(1);
        if (p["IsRecurring"] == "1" && (p["NoEndDate"] == "1" || times.Last()[0] > horizon))
        {
            message = p["NoEndDate"] == "1" ? "19" : "20";
            param = horizon.ToString("yyyy-MM-dd");
            return NOT_ALL_AVAIL;
        }
        int state = 0;
        Booking self = booking;
        Room room = Rooms.FirstOrDefault(r => Clashes(self, r.Name, times).Count == 0);
        if (room == null)
        {
            room = Rooms.FirstOrDefault(r => Clashes(self, r.Name, times.Take(1).ToList()).Count == 0);
            if (room == null)
            {
                message = string.Format("No room is free from {0} to {1}.", times[0][0].ToString(Format), times[0][1].ToString(Format));
                return NOT_ALL_AVAIL;
            }
            state = RECUR_CONFLICT;
            message = "Clashes on " + string.Join(", ", Clashes(booking, room.Name, times));
        }
        bool added = booking == null;
        if (added)
        {
            booking = new Booking { OlID = p["OlID"], SchedID = s_NextSchedID++ };
            Bookings[booking.OlID] = booking;
        }
        string before = booking.Room + booking.Dates + booking.Desc;
        booking.Room = room.Name;
        booking.Times = times;
        booking.Desc = p["Desc"];
        booking.Attendees = p["AttendeeList"];
        if (added || before != booking.Room + booking.Dates + booking.Desc)
            Log("{0} OlID={1} SchedID={2} Room={3} Desc={4} Dates={5}", added ? "BOOKED" : "UPDATED",
                booking.OlID, booking.SchedID, booking.Room, booking.Desc, booking.Dates);
        return state;
    }

    /// <summary>The dates of the times that clash with other bookings of the room.</summary>
    static List<string> Clashes(Booking self, string room, List<DateTime[]> times)
    {
        return times.Where(t => Bookings.Values.Any(b => b != self && b.Room == room && b.Times.Any(o => o[0] < t[1] && t[0] < o[1])))
            .Select(t => t[0].ToString(Format)).ToList();
    }

    /// <summary>The item's times: its start and end, or each occurrence of its series.</summary>
    static List<DateTime[]> Times(NameValueCollection p)
    {
        List<DateTime[]> times = new List<DateTime[]>();
        if (p["IsRecurring"] != "1")
        {
            times.Add(new[] { DateTime.Parse(p["Start"]), DateTime.Parse(p["End"]) });
            return times;
        }
        DateTime first = DateTime.Parse(p["StartDate"] + " " + p["StartTime"]);
        TimeSpan length = TimeSpan.FromMinutes(int.Parse(p["Duration"]));
        DateTime last = DateTime.Parse(p["EndDate"] + " 23:59");
        int interval = Math.Max(1, int.Parse(p["Interval"] ?? "1"));
        for (int k = 0; k < 1000; k++)
        {
            int n = k * interval;
            DateTime start;
            switch (p["RecurrenceType"])
            {
                case "0": start = first.AddDays(n); break;
                case "1": start = first.AddDays(7 * n); break;
                case "2": case "3": start = first.AddMonths(n); break;
                default: start = first.AddYears(n); break;
            }
            if (start > last) break;
            times.Add(new[] { start, start + length });
        }
        int count = int.Parse(p["ExceptionCount"] ?? "0");
        for (int i = 1; i <= count; i++)
        {
            DateTime original = DateTime.Parse(p["ExOriginalDate" + i]);
            int index = times.FindIndex(t => t[0].Date == original.Date);
            if (index < 0) continue;
            if (p["ExDeleted" + i] == "1") times.RemoveAt(index);
            else times[index] = new[] { DateTime.Parse(p["ExStart" + i]), DateTime.Parse(p["ExEnd" + i]) };
        }
        return times;
    }
}
