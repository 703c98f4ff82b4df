/*
 * Static teardown helpers: Destroy disposes a disposable and clears the caller's variable, while
 * Release drops one reference to a COM object's runtime wrapper and logs the outcome.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
namespace TalviVo {
	static class ComHelper920 {
		private static readonly ILog log = LogManager.GetLogger(typeof(ComHelper920));
		static internal void Destroy<T>(ref T item)
			where T : IDisposable {
			if(item != null) {
				item.Dispose();
				item = default(T);
			}
		}

		static internal void Release(string callee, object _item) {
			try {
				// ReleaseComObject returns the wrapper's remaining count, and 0 means it is fully
				// released. Only nonzero results are logged, with positive ones logged as errors.
				int refCount = Marshal.ReleaseComObject(_item);
				string text = string.Format("{0}: RefCount after ReleaseComObject(_item) is : {1}", callee, refCount);
				if(refCount != 0) {
					if(refCount > 0) {
						log.Error(text);
					} else {
						log.Info(text);
					}
				}
			} catch(Exception e) {
				log.Error(callee + ": Exception while releasing _item", e);
			}
		}
	}
}
