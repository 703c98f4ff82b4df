/*
 * Wraps a COM object so its reference is released when the wrapper is disposed or finalized, and
 * builds the query parameters for one recurrence exception of an Outlook appointment.
 * ComWrapper920<T> keeps the raw object, plus a typed reference exposed through Item when that
 * object is a COM object assignable to T. Dispose and the finalizer both call Destroy, which
 * releases whichever reference is held through ComHelper920.Release. When the object is rejected,
 * the wrapper probes the Outlook interop interfaces with QueryInterface so the log shows what the
 * object really is. ExceptionWrapper920 reads the typed Item to add numbered Ex fields to a
 * WebSubmitter920RU5.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;
using log4net;
using System.Windows.Forms;
using System.Security.Principal;
namespace TalviVo
{
    internal class ComWrapper920<T> : IDisposable
    {
        private static readonly ILog logfile = LogManager.GetLogger(typeof(ComWrapper920<T>));
        /// <summary>
        /// Holds the object exactly as passed in, even when it fails the type check, so Destroy can
        /// still release it.
        /// </summary>
        private object m_obj = null;
        /// <summary>
        /// Stays default(T) unless the input is a COM object of type T, so Item returns null for a
        /// rejected or null input.
        /// </summary>
        private T m_item = default(T);

        internal ComWrapper920(object item)
        {
            m_obj = item;
            if (item != null && Marshal.IsComObject(item) && (item is T))
            {
                m_item = (T)item;
            }
            else if (item != null)
            {
                // Only logs the rejection; the wrapper is still usable, but Item stays default(T)
                // and only m_obj gets released.
                logfile.InfoFormat("Trying to create ComWrapper for invalid object: IsCom == {0}, IsValidType == {1}[expecting: {2}, was: {3}]",
                    Marshal.IsComObject(item), item is T, typeof(T), GetOutlookTypeForComObject(item));
            }
        }

        private Type GetOutlookTypeForComObject(object comObject)
        {
            Assembly ass = Assembly.GetAssembly(typeof(Outlook.AppointmentItem));
            return GetTypeForComObject(comObject, ass.GetTypes());
        }

        private Type GetTypeForComObject(object comObject, Type[] typeRange)
        {
            List<Type> foundTypes = GetTypesForComObject(comObject, typeRange, 1);
            return (foundTypes.Count > 0 ? foundTypes[0] : null);
        }

        /// <summary>
        /// Collects the interfaces in typeRange that comObject answers QueryInterface for, in array
        /// order, and stops after count matches; a count of zero or less collects every match. For
        /// example, a count of 1 yields at most the first matching interface.
        /// </summary>
        private List<Type> GetTypesForComObject(object comObject, Type[] typeRange, int count)
        {
            List<Type> foundTypes = new List<Type>();

            IntPtr iunk = Marshal.GetIUnknownForObject(comObject);
            foreach (Type t in typeRange)
            {
                // Only interfaces that carry an IID can be queried, so classes and GUID-less types
                // are skipped.
                if (t.IsInterface && t.GUID != Guid.Empty)
                {
                    Guid iid = t.GUID;
                    IntPtr res;
                    Marshal.QueryInterface(iunk, ref iid, out res);
                    if (res != IntPtr.Zero)
                    {
                        foundTypes.Add(t);
                        // QueryInterface adds a reference to the returned pointer, so it is
                        // released once the match has been recorded.
                        Marshal.Release(res);
                        if (count > 0 && foundTypes.Count >= count)
                        {
                            break;
                        }
                    }
                }
            }
            // Balances the reference that GetIUnknownForObject added.
            Marshal.Release(iunk);

            return foundTypes;
        }

        public void Dispose()
        {
            Destroy();
            GC.SuppressFinalize(this);
        }

        #region Destructor

        ~ComWrapper920()
        {
            Destroy();
        }

        /// <summary>
        /// Clean itself
        /// </summary>
        protected virtual void Destroy()
        {
            if (m_item != null)
            {
                // The typed reference takes priority; in that case m_obj points to the same
                // object, so only one release happens.
                ComHelper920.Release(string.Format("ComWrapper<{0}>", typeof(T)), m_item);
                m_item = default(T);
            }
            else if (m_obj != null)
            {
                ComHelper920.Release("ComWrapper<UNDEFINED>", m_obj);
            }
            m_obj = null;
        }
        #endregion

        internal T Item
        {
            get
            {
                return m_item;
            }
        }
    }

    internal class ExceptionWrapper920 : ComWrapper920<Outlook.Exception>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionWrapper920));

        internal ExceptionWrapper920(object item) : base(item)
        {
        }

        internal WebSubmitter920RU5 GetQuery(WebSubmitter920RU5 submitter, int i, Outlook.OlRecurrenceState recurState, DateTime itemStart, ref DateTime originalDate)
        {
            log.InfoFormat("FillRecurQuery(pattern)\t\tException[{0}].deleted ? {1}", i, Item.Deleted);
            submitter.AddItem(string.Format("ExDeleted{0}", i), Item.Deleted ? 1 : 0);
            submitter.AddItem(string.Format("ExOriginalDate{0}", i), TalviVoHelper920RU5.FormatSQLDate(Item.OriginalDate));

            // A deleted occurrence sends only ExDeleted and ExOriginalDate; the start, end,
            // subject, all-day and attendee fields are sent only for occurrences that still exist.
            if (!Item.Deleted)
            {

                using (AppointmentItemWrapper920 ai = new AppointmentItemWrapper920(Item.AppointmentItem))
                {
                    // The caller's originalDate is replaced with this exception's OriginalDate
                    // only when the series master is being processed and the exception's
                    // appointment starts exactly at itemStart.
                    if (!Item.Deleted && (recurState == Outlook.OlRecurrenceState.olApptMaster)
                        && (ai.Item.Start == itemStart))
                    {
                        originalDate = Item.OriginalDate;
                    }

                    submitter.AddItem(string.Format("ExStart{0}", i),
                        TalviVoHelper920RU5.FormatSQLDateTime(ai.Item.Start));
                    submitter.AddItem(string.Format("ExEnd{0}", i),
                        TalviVoHelper920RU5.FormatSQLDateTime(ai.Item.End));
                    submitter.AddItem(string.Format("ExDesc{0}", i), ai.Item.Subject);
                    submitter.AddItem(string.Format("ExAllDay{0}", i), ai.Item.AllDayEvent ? 1 : 0);
                    submitter.AddItem(string.Format("ExAttendeeList{0}", i), ai.AttendeeList);
                }
            }

            return submitter;
        }
    }
}
