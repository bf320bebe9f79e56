/*
 * Decides once whether Outlook counts as present. The first call saves a checked flag and the
 * current time, then looks for an Outlook COM registration. Only if one is found does it ask the
 * update web service whether an Outlook setup is available. Later calls return AlreadyChecked
 * without probing, unless the forceCheckOutlook app setting is true.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using VelneLio.WindowsClient.UI.Helper;
using VelneLio.WindowsClient.VelneLioWindowsClientUpdateChecker;

namespace VelneLio.WindowsClient.Code {
	/// <summary>
	/// Checks is outlook is installed.
	/// </summary>
	static class OutlookInstalledChecker {
		static bool HasCheckedForOutlookBefore {
			get {
				return ConvertHelper.ToBoolean(FormHelper.RestoreValue("HasCheckedForOutlook")) &&
				       !ConvertHelper.ToBoolean(ConfigurationManager.AppSettings["forceCheckOutlook"]);
			}
			set { FormHelper.SaveValue("HasCheckedForOutlook", value); }
		}

		static DateTime LastOutlookCheckDate {
			set { FormHelper.SaveValue("LastOutlookCheckDate", value); }
		}

		public static OutlookInstalledCheckResult CheckOutlookInstalled() {
			if (HasCheckedForOutlookBefore) {
				return OutlookInstalledCheckResult.AlreadyChecked;
			}
			// The flag and date are saved before probing, so an exception from the registry probe
			// or the web service still counts as a finished check on later calls.
			HasCheckedForOutlookBefore = true;
			LastOutlookCheckDate = DateTime.Now;
			if (!getIsOutlookInstalled()) {
				return OutlookInstalledCheckResult.NotInstalled;
			}
			return OutlookInstalledCheckResult.Installed;
		}

		/// <summary>
		/// checks the registry keys for outlook installation
		/// works with office 2013+, but 2010 and older as well
		/// </summary>
		/// <returns>installed? else false</returns>
		static bool getIsOutlookInstalled() {
			Type officeTypedef = Type.GetTypeFromProgID("Outlook.Application", false);
			if (officeTypedef ==
			    null) {
				RegistryKey key = null;
				try {
					key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office", false);
					if (key != null) {
						Double maxVer = 0;
						// Each subkey name is parsed as an en-US number, and names that fail to
						// parse stay 0. For subkeys 14.0, 15.0 and Common, maxVer ends at 15.
						foreach (string subkeyName in key.GetSubKeyNames()) {
							double version = 0;
							try {
								version =
									Convert.ToDouble(subkeyName,
										CultureInfo.CreateSpecificCulture("en-US").NumberFormat);
							} catch {
								//who cares
							}
							if (version > maxVer) {
								maxVer = version;
							}
						}
						key.Close();
						// A versioned ProgID lookup happens only if some subkey parsed to a
						// nonzero version. Otherwise officeTypedef stays null and the method
						// returns false.
						if (Math.Abs(maxVer - 0D) > 0.001) {
							officeTypedef = Type.GetTypeFromProgID("Outlook.Application." + maxVer.ToString(@"", CultureInfo.InvariantCulture), false);
						}
					}
				} catch {
					if (key != null) {
						key.Close();
					}
				}
			}
			return officeTypedef != null && hasWebServiceOK();
		}

		static bool hasWebServiceOK() {
			var info = new WindowsClientOutlookSetupPresentInformation {
				VersionDate = File.GetLastWriteTime(Assembly.GetEntryAssembly().Location),
				VersionNumber = Assembly.GetEntryAssembly().GetName().Version.ToString()
			};
			return WebServiceManager.Current.UpdateCheckerWS.IsOutlookSetupAvailable(info).IsPresent;
		}
	}
}
