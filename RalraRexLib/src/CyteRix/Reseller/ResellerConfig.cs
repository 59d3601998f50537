/*
 * Loads reseller branding images, app name, website and partner id from a JSON file named rsconf
 * in the application folder. It reports a reseller account whenever that load completes without an
 * exception, and the answer is worked out once and then cached.
 */
using System;
using RalraRex.Utilities;

using Newtonsoft.Json;

namespace CyteRix.Reseller{
	public class ResellerConfig{
		public string appName{
			get;
			set;
		}

		public string websiteUrl{
			get;
			set;
		}

		public string appLogoBase64{
			get;
			set;
		}

		public string appLogo16Base64{
			get;
			set;
		}

		public string appIconBase64{
			get;
			set;
		}

		public string appLogo56Base64{
			get;
			set;
		}

		public string syncIconBase64{
			get;
			set;
		}

		public int partnerId{
			get;
			set;
		}

		public static ResellerConfig loadConfig(){
			string configFilePath = System.IO.Path.Combine (RalraRex.Utilities.SystemInfo.getAppPath (), "rsconf");
			string data = "";
			// Any read failure, such as a missing file, throws out of loadConfig, and
			// IsResellerAccount relies on that exception.
			using (System.IO.TextReader tr = new System.IO.StreamReader (configFilePath)) {
				data = tr.ReadToEnd ().Trim ();
			}

			return JsonConvert.DeserializeObject<ResellerConfig> ( data );
		}


		private static bool _isReseller = false;
		private static bool _checkedReseller = false;
		/// <summary>
		/// The first call attempts a load and records the outcome. Later calls return the stored
		/// flag without touching the file again, so a config file added after that first call is
		/// not noticed.
		/// </summary>
		public static bool IsResellerAccount{
			get{
				if (!_checkedReseller) {
					try {
						ResellerConfig.loadConfig ();
						_isReseller = true;
					} catch (Exception) {
					}
					_checkedReseller = true;
				}
					
				return _isReseller;
			}
		}
	}
}
