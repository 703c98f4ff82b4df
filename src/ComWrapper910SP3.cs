/*
 * Holds one object for a using block. When the object is a COM object of type T, Item exposes it
 * typed; otherwise Item stays default and the constructor logs an error naming the first Outlook
 * interop interface the object answers. Dispose or the finalizer releases the object through
 * ComHelper920RU5.Release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;
namespace TalviVo {
	internal class ComWrapper910SP3<T> : IDisposable {
		object m_obj;
		T m_item = default(T);
		private static readonly ILog logfile = LogManager.GetLogger(typeof(ComWrapper910SP3<T>));
		internal ComWrapper910SP3(object item) {
			m_obj = item;
			// A null item is never logged, and Destroy then has nothing to release.
			if(item != null &&
				(Marshal.IsComObject(item) == true) &&
				(item is T)) {
				m_item = (T)item;
			} else {
				if(item != null) {
					logfile.ErrorFormat("Trying to create ComWrapper for invalid object: IsCom == {0}, IsValidType == {1}[expecting: {2}, was: {3}]",
						Marshal.IsComObject(item),
						(item is T), typeof(T), GetOutlookTypeForComObject(item));
				}
			}
		}

		private System.Type GetOutlookTypeForComObject(object comObject) {
			Assembly asm = System.Reflection.Assembly.GetAssembly(typeof(Microsoft.Office.Interop.Outlook.AppointmentItem));
			System.Type[] knownTypes = asm.GetTypes();
			return GetTypeForComObject(comObject, knownTypes);
		}

		private System.Type GetTypeForComObject(object comObject, Type[] typeRange) {
			List<Type> knownTypesFound = GetTypesForComObject(comObject, typeRange, 1);
			if(knownTypesFound.Count > 0) {
				return knownTypesFound[0];
			} else {
				return null;
			}
		}

		/// <summary>
		/// Calls QueryInterface with the GUID of each interface in typeRange and releases every
		/// reference obtained at once. count caps the hits, and 0 or less means no cap;
		/// GetTypeForComObject passes 1 to get the first match.
		/// </summary>
		private System.Collections.Generic.List<Type> GetTypesForComObject(object comObject, Type[] typeRange, int count) {
			List<Type> knownTypesFound = new List<Type>();
			IntPtr pUnk = Marshal.GetIUnknownForObject(comObject);
			Guid knownTypeGuid;
			IntPtr iAddress;
			foreach(Type t in typeRange) {
				knownTypeGuid = t.GUID;
				if(t.IsInterface == true && knownTypeGuid != Guid.Empty) {
					iAddress = IntPtr.Zero;
					Marshal.QueryInterface(pUnk, ref knownTypeGuid, out iAddress);
					if(iAddress != IntPtr.Zero) {
						knownTypesFound.Add(t);
						Marshal.Release(iAddress);
						if(count > 0 && knownTypesFound.Count >= count) {
							break;
						}
					}
				}
			}
			// Balances the reference added by GetIUnknownForObject.
			Marshal.Release(pUnk);
			return knownTypesFound;
		}

		public void Dispose() {
			Destroy();
			GC.SuppressFinalize(this);
		}

		~ComWrapper910SP3() {
			Destroy();
		}

		/// <summary>
		/// Releases the typed item, or else the raw object under an UNDEFINED label when the cast
		/// failed. Both fields end cleared, so a repeated call releases nothing.
		/// </summary>
		protected virtual void Destroy() {
			if(m_item != null) {
				ComHelper920RU5.Release(string.Format("ComWrapper<{0}>", typeof(T)), m_item);
				m_item = default(T);
			} else if(m_obj != null) {
				ComHelper920RU5.Release("ComWrapper<UNDEFINED>", m_obj);
			}
			m_obj = null;
		}

		internal T Item {
			get {
				return m_item;
			}
		}
	}
}
