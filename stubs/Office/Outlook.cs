// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the appointment item and
// what the add-in reaches from it, with only the members that the add-in and its host call. Items
// keep their values in memory and raise Write and PropertyChange as Outlook does. Every object is a
// COM object for Mono (see ComObject), so the add-in's COM wrappers take it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }
    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }
    [Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlFormRegionMode { olFormRegionRead = 0, olFormRegionCompose = 1, olFormRegionPreview = 2 }
    public enum OlFormRegionSize { olFormRegionTypeSeparate = 0, olFormRegionTypeAdjoining = 1 }

    public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);

    /// <summary>
    /// Base of every stand-in object: its objects are COM objects for Mono, whose IUnknown is a
    /// plain managed object, so Marshal.IsComObject is true and ReleaseComObject returns 0.
    /// </summary>
    public class ComObject : Stubs.ComObjectBase
    {
        /// <summary>Mono asks for it by the exact class: each class calls it from its static constructor.</summary>
        protected static void Register()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(p => Marshal.GetIUnknownForObject(new object()));
        }
    }

    public class AppointmentItem : ComObject
    {
        static AppointmentItem() { Register(); }

        string m_Subject, m_Location;
        DateTime m_Start, m_End;
        bool m_AllDayEvent;
        OlSensitivity m_Sensitivity;
        OlMeetingStatus m_MeetingStatus;
        RecurrencePattern m_Pattern;
        OlRecurrenceState m_RecurrenceState;

        public event ItemEvents_10_WriteEventHandler Write;
        public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;

        public AppointmentItem()
        {
            Recipients = new Recipients(this);
            UserProperties = new UserProperties(this);
            StartTimeZone = new TimeZone();
        }

        /// <summary>Sets a field, clears Saved and raises PropertyChange, as any assignment does.</summary>
        void Set<T>(ref T field, T value, string name)
        {
            field = value;
            Changed(name);
        }

        internal void Changed(string name)
        {
            Saved = false;
            if (PropertyChange != null) PropertyChange(name);
        }

        /// <summary>
        /// Fixed in this stub, whereas in Outlook MessageClass can be set to a custom form's class.
        /// </summary>
        public string MessageClass { get { return "IPM.Appointment"; } }
        public string Subject { get { return m_Subject; } set { Set(ref m_Subject, value, "Subject"); } }
        public string Location { get { return m_Location; } set { Set(ref m_Location, value, "Location"); } }
        public DateTime Start { get { return m_Start; } set { Set(ref m_Start, value, "Start"); } }
        public DateTime End { get { return m_End; } set { Set(ref m_End, value, "End"); } }
        public bool AllDayEvent { get { return m_AllDayEvent; } set { Set(ref m_AllDayEvent, value, "AllDayEvent"); } }
        public OlSensitivity Sensitivity { get { return m_Sensitivity; } set { Set(ref m_Sensitivity, value, "Sensitivity"); } }
        public OlMeetingStatus MeetingStatus { get { return m_MeetingStatus; } set { Set(ref m_MeetingStatus, value, "MeetingStatus"); } }
        public bool Saved { get; set; }
        public bool IsRecurring { get { return m_Pattern != null || (Parent as AppointmentItem) != null; } }
        public OlRecurrenceState RecurrenceState
        {
            get { return m_Pattern != null ? OlRecurrenceState.olApptMaster : m_RecurrenceState; }
            set { m_RecurrenceState = value; }
        }
        /// <summary>The series master of an occurrence or exception; null elsewhere.</summary>
        public object Parent { get; set; }
        public TimeZone StartTimeZone { get; private set; }
        public Recipients Recipients { get; private set; }
        public UserProperties UserProperties { get; private set; }
        /// <summary>
        /// Each read builds a new snapshot of the current values, and ItemProperty.Value cannot be
        /// set. In Outlook, ItemProperty.Value can be written back.
        /// </summary>
        public ItemProperties ItemProperties { get { return new ItemProperties(this); } }
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(this); } }

        /// <summary>Makes the item a recurring master, as Outlook does on the first call.</summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            if (m_Pattern == null)
            {
                m_Pattern = new RecurrencePattern(this);
                Changed("IsRecurring");
            }
            return m_Pattern;
        }

        /// <summary>Raises Write; unless a handler cancels it, the item is stored and Saved.</summary>
        public void Save()
        {
            bool cancel = false;
            if (Write != null) Write(ref cancel);
            if (!cancel) Saved = true;
        }
    }

    public class TimeZone : ComObject
    {
        static TimeZone() { Register(); }

        /// <summary>
        /// Always the machine's local zone here, whatever the item's start. Outlook keeps each
        /// item's own start zone and lets StartTimeZone be set.
        /// </summary>
        public string ID { get { return TimeZoneInfo.Local.Id; } }
    }

    public class RecurrencePattern : ComObject
    {
        static RecurrencePattern() { Register(); }

        readonly AppointmentItem m_Master;

        internal RecurrencePattern(AppointmentItem master)
        {
            m_Master = master;
            Exceptions = new Exceptions();
            Interval = 1;
            NoEndDate = true;
        }

        public OlRecurrenceType RecurrenceType { get; set; }
        public int Interval { get; set; }
        /// <summary>
        /// Setting Occurrences leaves NoEndDate alone in this stub, while Outlook then ends the
        /// series after that count. The example's Main sets NoEndDate itself.
        /// </summary>
        public int Occurrences { get; set; }
        public bool NoEndDate { get; set; }
        public OlDaysOfWeek DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int Instance { get; set; }
        public int MonthOfYear { get; set; }
        public DateTime PatternStartDate { get { return m_Master.Start.Date; } }
        public DateTime StartTime { get { return m_Master.Start; } }
        public DateTime EndTime { get { return m_Master.End; } }
        public int Duration { get { return (int)(m_Master.End - m_Master.Start).TotalMinutes; } }

        /// <summary>The date of the last occurrence, counted from the type, interval and count.</summary>
        public DateTime PatternEndDate
        {
            get
            {
                // Only the type, interval and count are used here, so a daily series with interval
                // 2 and 5 occurrences ends 8 days after its start. Outlook also weighs
                // DayOfWeekMask, DayOfMonth and Instance, so there a weekly series on several
                // weekdays ends sooner.
                if (NoEndDate || Occurrences < 1) return new DateTime(4501, 1, 1);
                int steps = (Occurrences - 1) * Interval;
                DateTime start = PatternStartDate;
                switch (RecurrenceType)
                {
                    case OlRecurrenceType.olRecursDaily: return start.AddDays(steps);
                    case OlRecurrenceType.olRecursWeekly: return start.AddDays(7 * steps);
                    case OlRecurrenceType.olRecursMonthly:
                    case OlRecurrenceType.olRecursMonthNth: return start.AddMonths(steps);
                    default: return start.AddYears(steps);
                }
            }
        }

        public Exceptions Exceptions { get; private set; }
    }

    public class Exceptions : ComObject
    {
        static Exceptions() { Register(); }

        readonly List<Exception> m_List = new List<Exception>();
        public int Count { get { return m_List.Count; } }
        public Exception this[object index] { get { return m_List[Convert.ToInt32(index) - 1]; } }
        /// <summary>Records a changed or deleted occurrence of the series.</summary>
        public void Add(Exception exception) { m_List.Add(exception); }
    }

    public class Exception : ComObject
    {
        static Exception() { Register(); }

        public bool Deleted { get; set; }
        public DateTime OriginalDate { get; set; }
        /// <summary>The changed occurrence; throws for a deleted one, as Outlook does.</summary>
        public AppointmentItem AppointmentItem
        {
            get
            {
                if (Deleted) throw new COMException("The occurrence was deleted.");
                return m_Item;
            }
            set { m_Item = value; }
        }
        AppointmentItem m_Item;
    }

    public class Recipients : ComObject
    {
        static Recipients() { Register(); }

        readonly AppointmentItem m_Item;
        readonly List<Recipient> m_List = new List<Recipient>();

        internal Recipients(AppointmentItem item) { m_Item = item; }

        public int Count { get { return m_List.Count; } }

        /// <summary>By 1-based index, or by name or address; null for an unknown name.</summary>
        public Recipient this[object index]
        {
            get
            {
                if (index is int) return m_List[(int)index - 1];
                string name = Convert.ToString(index);
                return m_List.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.Address, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Adds "Name &lt;address&gt;" or a bare address.</summary>
        public Recipient Add(string name)
        {
            string address = name;
            int lt = name.IndexOf('<');
            if (lt >= 0)
            {
                address = name.Substring(lt + 1).TrimEnd('>', ' ');
                name = name.Substring(0, lt).Trim();
            }
            Recipient r = new Recipient(this, name, address);
            m_List.Add(r);
            m_Item.Changed("RequiredAttendees");
            return r;
        }

        public void Remove(int index)
        {
            m_List.RemoveAt(index - 1);
            m_Item.Changed("RequiredAttendees");
        }

        internal int IndexOf(Recipient r) { return m_List.IndexOf(r) + 1; }
    }

    public class Recipient : ComObject
    {
        static Recipient() { Register(); }

        readonly Recipients m_Owner;
        internal Recipient(Recipients owner, string name, string address) { m_Owner = owner; Name = name; Address = address; }
        public string Name { get; private set; }
        public string Address { get; private set; }
        public int Index { get { return m_Owner.IndexOf(this); } }
    }

    public class UserProperties : ComObject
    {
        static UserProperties() { Register(); }

        readonly AppointmentItem m_Item;
        readonly List<UserProperty> m_List = new List<UserProperty>();

        internal UserProperties(AppointmentItem item) { m_Item = item; }

        public int Count { get { return m_List.Count; } }

        /// <summary>By 1-based index or by name; null for an unknown name.</summary>
        public UserProperty this[object index]
        {
            get
            {
                if (index is int) return m_List[(int)index - 1];
                return m_List.Find(p => p.Name == Convert.ToString(index));
            }
        }

        /// <summary>
        /// The type, folder-field and format arguments are ignored in this stub, while Outlook
        /// creates the property with the given type.
        /// </summary>
        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields, object displayFormat)
        {
            UserProperty p = new UserProperty(m_Item, name);
            m_List.Add(p);
            return p;
        }
    }

    public class UserProperty : ComObject
    {
        static UserProperty() { Register(); }

        readonly AppointmentItem m_Item;
        object m_Value;
        internal UserProperty(AppointmentItem item, string name) { m_Item = item; Name = name; }
        public string Name { get; private set; }
        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; m_Item.Changed(Name); }
        }
    }

    /// <summary>The item's built-in fields and user properties, by name.</summary>
    public class ItemProperties : ComObject
    {
        static ItemProperties() { Register(); }

        readonly List<ItemProperty> m_List = new List<ItemProperty>();

        internal ItemProperties(AppointmentItem item)
        {
            foreach (System.Reflection.PropertyInfo p in typeof(AppointmentItem).GetProperties())
            {
                if (p.PropertyType.IsValueType || p.PropertyType == typeof(string))
                    m_List.Add(new ItemProperty(p.Name, p.GetValue(item, null)));
            }
            for (int i = 1; i <= item.UserProperties.Count; i++)
                m_List.Add(new ItemProperty(item.UserProperties[i].Name, item.UserProperties[i].Value));
        }

        public int Count { get { return m_List.Count; } }
        public ItemProperty this[object index] { get { return m_List[Convert.ToInt32(index)]; } }
    }

    public class ItemProperty : ComObject
    {
        static ItemProperty() { Register(); }

        internal ItemProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// Reads and writes properties by their schema name. Names in the public strings namespace
    /// are the item's user properties; a property that is not there throws, as in Outlook.
    /// </summary>
    public class PropertyAccessor : ComObject
    {
        static PropertyAccessor() { Register(); }

        const string PUBLIC_STRINGS = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
        readonly AppointmentItem m_Item;

        internal PropertyAccessor(AppointmentItem item) { m_Item = item; }

        /// <summary>
        /// Only user properties under the public strings namespace resolve here. Outlook's
        /// PropertyAccessor also reads built-in properties by proptag and other named-property
        /// schema names, which throw in this stub.
        /// </summary>
        public object GetProperty(string schemaName)
        {
            UserProperty p = schemaName.StartsWith(PUBLIC_STRINGS) ? m_Item.UserProperties[schemaName.Substring(PUBLIC_STRINGS.Length)] : null;
            if (p == null) throw new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.");
            return p.Value;
        }

        public void SetProperty(string schemaName, object value)
        {
            if (!schemaName.StartsWith(PUBLIC_STRINGS)) throw new COMException("The property \"" + schemaName + "\" cannot be set.");
            string name = schemaName.Substring(PUBLIC_STRINGS.Length);
            UserProperty p = m_Item.UserProperties[name] ?? m_Item.UserProperties.Add(name, OlUserPropertyType.olText, false, null);
            p.Value = value;
        }
    }

    /// <summary>The region's place in the inspector; Item is the item it shows.</summary>
    public class FormRegion : ComObject
    {
        static FormRegion() { Register(); }

        public object Item { get; set; }
    }

    public class Application : ComObject
    {
        static Application() { Register(); }

    }
}
