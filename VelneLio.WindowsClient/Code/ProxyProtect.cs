/*
 * Runs a web service call and, when it fails with HTTP 407 or a protocol violation status, shows
 * the proxy options dialog and retries with the proxy the user entered. The public overload
 * supplies a callback that opens the dialog on the UI thread of the given form, stores the chosen
 * proxy in WebServiceManager.Current and sets it on the client. The private overload owns the
 * retry loop and rethrows once the user cancels or the attempts run out.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using VelneLio.WindowsClient.UI.Main;

namespace VelneLio.WindowsClient.Code {
	/// <summary>
	/// Catcher for HTTP 407 ProxyAuthenticationRequired errors
	/// </summary>
	static class ProxyProtect {
		public delegate void ProxyMethodToProtectDelegate();

		public static void DoProxyProtect(HttpWebClientProtocol client, Form currentForm,
			ProxyMethodToProtectDelegate methodToProtect) {
			// res is written inside the marshalled delegate, and Invoke waits for that delegate to
			// finish, so the value returned reflects the closed dialog.
			DoProxyProtect(client, methodToProtect, delegate(HttpWebClientProtocol clientToConfigure) {
				var res = false;
				syncInvoke(currentForm,
					delegate() {
						using (var proxysettings = new ProxyOptionsForm()) {
							proxysettings.SetProxySettings(WebServiceManager.Current.WebProxy);
							if (proxysettings.ShowDialog(Form.ActiveForm) == DialogResult.OK) {
								WebServiceManager.Current.SetProxySettings(proxysettings.WebProxy);
								clientToConfigure.Proxy = WebServiceManager.Current.WebProxy;
								res = true;
							} else {
								res = false;
							}
						}
					});

				return res;
			});
		}

		static void syncInvoke(ISynchronizeInvoke control, MethodInvoker del) {
			// With no control, or when already on the control's thread, the delegate runs directly
			// on the calling thread.
			if (control != null && control.InvokeRequired) {
				control.Invoke(del, null);
			} else {
				del();
			}
		}

		delegate bool ConfigureProxyDelegate(HttpWebClientProtocol client);

		/// <summary>
		/// protects the code for proxy settings
		/// </summary>
		/// <param name="client"></param>
		/// <param name="methodToProtect"></param>
		/// <param name="configureProxy"></param>
		static void DoProxyProtect(HttpWebClientProtocol client, ProxyMethodToProtectDelegate methodToProtect,
			ConfigureProxyDelegate configureProxy) {
			// A null methodToProtect returns at once without calling anything.
			if (methodToProtect != null) {
				var loop = 0;
				while (true) {
					loop++;
					try {
						methodToProtect.Invoke();
						return;
					} catch (WebException ex) {
						Trace.TraceWarning(string.Format("{0}. time caught web exception {1} (Status {2}).", loop, ex.Message, ex.Status));
						// loop counts attempts, so the 11th failed call rethrows and
						// methodToProtect runs at most 11 times.
						if (loop > 10) {
							Trace.TraceWarning(string.Format("Caught 407 for the {0}th time. canceling.", loop));
							throw;
						}
						if (ex.Status == WebExceptionStatus.ServerProtocolViolation ||
							(ex.Response != null && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)) {
							Trace.TraceWarning("HTTP 407 returned. Showing proxy dialog now.");
							if (configureProxy != null && configureProxy.Invoke(client)) {
								// The 407 answer is done with: free its connection before the retry.
								if (ex.Response != null) {
									ex.Response.Close();
								}
								continue;
							}
							Trace.TraceInformation("Proxy dialog canceled. Finish.");
							throw;
						}
						// Any other WebException is rethrown at once without a retry.
						throw;
					}
				}
			}
		}
	}
}
