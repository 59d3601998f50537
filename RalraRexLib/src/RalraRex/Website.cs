using Microsoft.Win32;
using CyteRix.GlobalSettings;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace RalraRex
{
    public class Website
    {
        public static string getProtocolString()
        {
            bool useHttps = false;
            if (Settings.GetSetting(Settings.SettingKey.SubscriptionType).value.ToLower().Contains("trial") ||
                (bool.TryParse(Settings.GetSetting(Settings.SettingKey.UseHTTPS).value, out useHttps) && !useHttps))
            {
                // Use HTTP
                return "http";
            }
            else
            {
                // Use HTTPS
                return "https";
            }
        }

        #region [ private methods for website manipulation ]

        /// <summary>
        /// Transform the login parameters into a URL.
        /// </summary>
        /// <param name="partnerId">The ID of the partner to login to.
        /// You can use UserProperties.ResolvedPartnerId if you want the
        /// URL'ed site to be the same site the current user belongs to.</param>
        /// <param name="endpoint">The endpoint or url parameter you wish to present to the user. If specifying a URL parameter, do not specify a partnerId in the URL</param>
        public static string LoginToUrl(long partnerId, string endpoint)
        {
            endpoint = endpoint.Trim('/');
            //Need to use TryParse for Mono compatability
            long userId = 0;
            long.TryParse(Settings.cachedSettings.UserID, out userId);
            long computerId = 0;
            long.TryParse(Settings.cachedSettings.ComputerSourceID, out computerId);
            string tokenHash = Settings.GetSetting(Settings.SettingKey.TokenHash).value;
            int tickTime = System.Environment.TickCount;
            long checksumSeed = (userId + computerId - 16) * tickTime;
            string[] splitEndpoints = endpoint.Split('&');
            string endpointCheckSum = endpoint;
            if (splitEndpoints.Length > 0)
            {
                endpointCheckSum = splitEndpoints[0];
            }
            string checkSum = EvveLio.Utilities.Hash.MD5(checksumSeed + "<CHECKSUM_SALT>" + endpointCheckSum, System.Text.Encoding.UTF8);
            string url = getProtocolString() + "://ep.portal.example/";
            url += "?i=" + string.Format("{0};{1};{2};{3};{4}", userId, computerId, tickTime, partnerId, Settings.cachedSettings.ResolvedPartnerId);
            url += "&v=" + checkSum;
            url += "&t=dotnet;" + tokenHash;
            url += "&p=" + endpoint;

            return url;
        }

        /// <summary>
        /// Launches a URL for website login using the calling thread
        /// </summary>
        /// <param name="partnerId">The ID of the partner to login to.
        /// You can use UserProperties.ResolvedPartnerId if you want the
        /// URL'ed site to be the same site the current user belongs to.</param>
        /// <param name="endPoint">The endpoint or url parameter you wish to present to the user. If specifying a URL parameter, do not specify a partnerId in the URL</param>
        public static void LaunchWebsite(long partnerId, string endPoint)
        {
            Launch(LoginToUrl(partnerId, endPoint));
        }

        /// <summary>
        /// Launches a URL
        /// </summary>
        /// <param name="url">The url to launch</param>
        public static void LaunchWebsite(string url)
        {
            Launch(url);
        }

        /// <summary>
        /// Launches a URL for website login using a new thread
        /// </summary>
        /// <param name="partnerId">The ID of the partner to login to</param>
        /// <param name="endPoint">The endpoint or url parameter you wish to present to the user. If specifying a URL parameter, do not specify a partnerId in the URL</param>
        public static void LaunchWebsiteAsync(long partnerId, string endPoint)
        {
            try
            {
                LaunchWebsiteAsync(LoginToUrl(partnerId, endPoint));
            }
            catch { }
        }

        /// <summary>
        /// Launches a URL using a new thread
        /// </summary>
        /// <param name="url">The url to launch</param>
        public static void LaunchWebsiteAsync(string url)
        {
            try
            {
                if (RalraRex.Utilities.SystemInfo.isXPOrLower())
                {
                    //We need to manually launch the URL for XP because the HELP file launcher cannot handle encoding the URL
                    Process.Start(url);
                }
                else
                {
                    new System.Threading.Thread(Launch)
                    {
                        IsBackground = true
                    }.Start(url);
                }
            }
            catch (System.Exception ex)
            {
                RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.APPLICATION);
            }

        }

        private static void Launch(object startParams)
        {
            try
            {
                string url = (string)startParams;

                if (RalraRex.Utilities.SystemInfo.isXPOrLower())
                {
                    Process.Start(url);
                }
                else
                {
                    Help.ShowHelp(null, url);
                }
            }
            catch (System.Exception ex)
            {
                RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.APPLICATION);
            }
        }

        #endregion

    }
}
