using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;

namespace TalviVo
{
	/// <summary>
	/// This is a wrapper class to automatically release COM references.
	/// For example, in Outlook Object Model, each proprty retrieval will create
	/// a new COM reference internaly that is not released automaically by .NET
	/// CRL. This may lead to a deadlock after too many COM references are created.
	/// This java-like ComWrapper class is desinged to solve this problem.
	/// For safety purpose in a unexpected situaltion (exceptions not handled),
	/// in the finalizer, we still attampt to release the reference.
	/// </summary>
	/// <Example>The following code example demonstrates how to use this class:
	/// using(ComWrapper< MAPIFolder > folderWrapper = new ComWrapper<MAPIFolder>(folder))
	/// {
	///		folderWrapper.Item.Folders....
	/// }
	/// 
	/// or:
	/// //** Warning: BAD Code! ***//
	/// MAPIFolder folder = new ComWrapper<MAPIForler>(folder).Item;
	/// </Example>
	internal class ComWrapper910SP2<T> : IDisposable
	{
		/// <summary>
		/// Logger is per closed generic type, since the static field is separate for each T.
		/// </summary>
		private static readonly ILog logfile = LogManager.GetLogger(typeof(ComWrapper910SP2<T>));

		private object m_obj;
		private T m_item = default(T);
	
		/// <summary>
		/// Takes ownership of item: it is released on Dispose or finalization even when it is not a
		/// COM object of type T, in which case Item stays default(T).
		/// </summary>
		internal ComWrapper910SP2(object item)
		{
			m_obj = item;
			if (item != null &&  Marshal.IsComObject(item) && item is T)
				m_item = (T)item;
			else if (item != null) 
				logfile.ErrorFormat("Trying to create ComWrapper for invalid object: IsCom == {0}, IsValidType == {1}[expecting: {2}, was: {3}]",new object[] { Marshal.IsComObject(item), item is T, typeof(T), GetOutlookTypeForComObject(item)} );				
		}

		private Type GetOutlookTypeForComObject(object comObject)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(Microsoft.Office.Interop.Outlook.AppointmentItem));
			return GetTypeForComObject(comObject, assembly.GetTypes());
		}

		private Type GetTypeForComObject(object comObject, Type[] typeRange)
		{
			List<Type> types = GetTypesForComObject(comObject, typeRange, 1); //find first match
			if (types.Count > 0)
				return types[0];
			return null;
		}

		/// <summary>
		/// Returns the interop interfaces the COM object answers QueryInterface for, stopping after
		/// count matches; count of zero or less returns all.
		/// </summary>
		private List<Type> GetTypesForComObject(object comObject, Type[] typeRange, int count)
		{
			List<Type> ret = new List<Type>();
			IntPtr punk = Marshal.GetIUnknownForObject(comObject);
			foreach (Type type in typeRange)
			{
				Guid typeGuid = type.GUID;
				if (type.IsInterface == true && typeGuid != Guid.Empty)
				{
					IntPtr ppv = IntPtr.Zero;
					// Each successful QueryInterface adds a reference, so it is released at once.
					Marshal.QueryInterface(punk, ref typeGuid, out ppv);
					if (ppv != IntPtr.Zero)
					{
						ret.Add(type);
						Marshal.Release(ppv);
						if(count > 0 && ret.Count >= count) break;
					}
				}
			}
			// Balances the reference taken by GetIUnknownForObject.
			Marshal.Release(punk);
			return ret;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Destroy();
			// Releasing already happened, so the finalizer must not run again.
			GC.SuppressFinalize(this);
		}

		~ComWrapper910SP2()
		{
			Destroy();
		}
	
		/// <summary>
		/// Releases either the typed item or, when the wrap failed, the raw object; afterwards both
		/// fields are cleared so a second call does nothing.
		/// </summary>
		protected virtual void Destroy()
		{
			if (m_item != null)
			{
				ComHelper920RU5.Release(string.Format("ComWrapper<{0}>", typeof(T)), m_item);
				m_item = default(T);
			}
			else if (m_obj != null)
			{
				ComHelper920RU5.Release("ComWrapper<UNDEFINED>", m_obj);
			}
			m_obj = null;
		}

		internal T Item
		{
			get { return m_item; }
		}
		#endregion
	}
}
