using System;
using System.Net;

namespace VelneLio.WindowsClient.Code {
	/// <summary>
	/// helps with the retrieval of the system web proxy
	/// </summary>
	public static class WebProxyHelper {
		/// <summary>
		/// returns WebRequest.DefaultWebProxy
		/// </summary>
		/// <returns></returns>
		public static IWebProxy SafeGetSystemWebProxy() {
			// Each exception type gets one more try, and a second failure returns null, so callers
			// must handle a null proxy.
			try {
				// .NET Fw does not initialize a proxy correctly and because of that we get InvalidOperationExceptions in GetProxy of WebRequest
				// dummy catch to initialize
				return WebRequest.GetSystemWebProxy();
			} catch (NullReferenceException) {
				try {
					return WebRequest.GetSystemWebProxy();
				} catch (NullReferenceException) {
					return null;
				} catch (DllNotFoundException) {
					return null;
				}
			} catch (DllNotFoundException) {
				try {
					return WebRequest.GetSystemWebProxy();
				} catch (NullReferenceException) {
					return null;
				} catch (DllNotFoundException) {
					return null;
				}
			}
		}
	}
}
