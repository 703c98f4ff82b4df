using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace TalviVo {
    /// <summary>
    /// This is generic base helper class that ensures COM objects are cleaned up by releasing them in the
    /// appropriate manner, as far as this is possible.
    ///
    /// Call <see cref="IDisposable.Dispose"/> explicitly or make usage of ComWrappers that you hold with 
    /// using(...){} to get the associated item properly released.
    /// 
    /// Alternatively and implicitely, the dispose method will be called when the underlying c# finalizer chain 
    /// gets hit by your object, which happens when the GC does a pass.
    /// </summary>
    internal class ComWrapper915SP3<T> : IDisposable {
        private static readonly ILog logfile = LogManager.GetLogger(typeof(ComWrapper915SP3<T>));

        #region fields

        private object m_obj;
        private T m_item = default(T);

        #endregion

        #region ctor

        internal ComWrapper915SP3(object item) {
            m_obj = item;

            // Objects that fail the check are kept only in m_obj, so Item stays default and
            // Destroy still releases them.
            if (item != null && Marshal.IsComObject(item) && (item is T)) {
                // Only store those items that are valid.
                m_item = (T)item;
                
            } else if (item != null) {
                // Runs only for a non-null object that is not a COM object or not a T; the COM
                // interface lookup is done just to make the log say what was actually passed.
                logfile.ErrorFormat("Trying to create ComWrapper for invalid object: IsCom == {0}, IsValidType == {1}" +
                                    "[expecting: {2}, was: {3}]",
                    Marshal.IsComObject(item), item is T,
                    typeof(T), GetOutlookTypeForComObject(item));
            }
        }

        #endregion
		
        #region helper methods

        private Type GetOutlookTypeForComObject(object comObject) {
            var assembly = Assembly.GetAssembly(typeof(AppointmentItem));
            return GetTypeForComObject(comObject, assembly.GetTypes());
        }

        private Type GetTypeForComObject(object comObject, Type[] typeRange) {
            var types = GetTypesForComObject(comObject, typeRange, 1);
            return ((types.Count > 0) ? types[0] : null);
        }

        /// <summary>
        /// A count of zero or less collects every matching interface; a positive count stops after
        /// that many hits.
        /// </summary>
        private List<Type> GetTypesForComObject(object comObject, Type[] typeRange, int count) {
            var hits = new List<Type>();
            var comObjectPtr = Marshal.GetIUnknownForObject(comObject);

            foreach (Type type in typeRange) {
                var guid = type.GUID;
                // Classes and types without a GUID cannot be asked for through QueryInterface.
                if (!type.IsInterface || (guid == Guid.Empty)) {
                    continue;
                }

                var testPtr = IntPtr.Zero;
                Marshal.QueryInterface(comObjectPtr, ref guid, out testPtr);

                if (testPtr != IntPtr.Zero) {
                    // A pointer has been returned at which the type has been detected.
                    hits.Add(type);
                    // QueryInterface adds a reference on success, so each hit must be released
                    // here to keep the object's reference count balanced.
                    Marshal.Release(testPtr);

                    if ((count > 0) && (hits.Count >= count)) {
                        // If enough items have been found.
                        break;
                    }
                }
            }

            // Balances the reference taken by GetIUnknownForObject.
            Marshal.Release(comObjectPtr);

            return hits;
        }

        #endregion

        #region dispose pattern implementation

        public void Dispose() {
            Destroy();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only runs if Dispose was not called, since Dispose suppresses finalization.
        /// </summary>
        ~ComWrapper915SP3() {
            Destroy();
        }

        protected virtual void Destroy() {
            // Checking m_item first releases a valid wrapped item once; m_obj is released only
            // when no valid item was stored.
            if (m_item != null) {
                ComHelper920RU5.Release(("ComWrapper<" + typeof(T) + ">"), m_item);
                m_item = default(T);
            } else if (m_obj != null) {
                ComHelper920RU5.Release("ComWrapper<UNDEFINED>", m_obj);
            }

            m_obj = null;
        }

        #endregion

        internal T Item { get { return m_item; } }
    }
}
