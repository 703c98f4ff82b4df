/*
 * Static teardown helpers: Destroy disposes a disposable and resets the referenced variable to
 * default, while Release decrements a COM wrapper's reference count and logs the outcome.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
namespace TalviVo {
	static class ComHelper920RU5 {

		private static readonly ILog log = LogManager.GetLogger(typeof(ComHelper920RU5));

		static internal void Destroy<T>(ref T item)
			where T : IDisposable {
			if(item != null) {
				item.Dispose();
				item = default(T);
			}
		}

		static internal void Release(string callee, object _item) {
			try {
				// A result of 0 means the wrapper let go of the COM object, so only leftover
				// counts are logged, with positive ones as errors; any exception is caught and
				// logged.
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
