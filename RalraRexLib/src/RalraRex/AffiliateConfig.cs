/*
 * Holds affiliate settings read as JSON from an aff.conf file in the application folder. If that
 * file is missing, loadConfig moves a copy from the user's temp folder into the application
 * folder, then deserializes it. It then fills hash and tid from pop_link's query string when
 * neither was given. Any failure is logged and gives null.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Management;
using System.Windows.Forms;
using RalraRex.Utilities;

namespace RalraRex
{
    public class AffiliateConfig
    {
        public string pop_link { get; set; }
        public string hash { get; set; }
        public string tid { get; set; }
        public bool silent_uninstall { get; set; }
        public bool branded_create_account { get; set; }
        public bool show_policy_link { get; set; }
        public bool branded_popups { get; set; }

        public static AffiliateConfig loadConfig()
        {
            string affPath = Path.Combine(RalraRex.Utilities.SystemInfo.getAppPath(), "aff.conf");
            try
            {
                if (!File.Exists(affPath))
                {
                    // The temp copy is moved rather than copied, so it is used up by the first
                    // load. The existence check above keeps File.Move from failing on an existing
                    // target.
                    string temppath = Environment.ExpandEnvironmentVariables("%temp%\\aff.conf");
                    if (File.Exists(temppath))
                    {
                        File.Move(temppath, affPath);
                    }
                    else
                    {
                        Logger.logMessage("aff.conf not located @ " + temppath, Logger.LogFile.APPLICATION);
                    }
                }

                if (File.Exists(affPath))
                {
                    using (TextReader reader = new StreamReader(affPath))
                    {
                        // If the file is empty or holds the JSON literal null, conf is null and
                        // the next call throws, which the catch turns into a null result.
                        AffiliateConfig conf = JsonConvert.DeserializeObject<AffiliateConfig>(reader.ReadToEnd());
                        conf.populateHashAndTid();
                        return conf;
                    }
                }
            }
            catch
            {
                Logger.logMessage("aff.conf not included", Logger.LogFile.APPLICATION);
            }
            return null;
        }

        private void populateHashAndTid()
        {
            // The concatenation is non-empty when either hash or tid is set, so pop_link is parsed
            // only when both are null or empty. A null pop_link throws into the empty catch and
            // leaves both unset.
            try
            {
                //if the std hash and tid have been set, return
                if (!string.IsNullOrEmpty(this.hash + this.tid))
                { return; }

                //otherwise try to set from url
                string[] splits = pop_link.Split(new char[] { '&', '?' });
                // For example, "x?hash=ab&tid=7" gives hash "ab" and tid "7". The prefix match
                // ignores case but the value keeps its case, and a repeated parameter overwrites
                // an earlier one.
                foreach (string part in splits)
                {
                    if (part.ToLower().StartsWith("hash="))
                    {
                        this.hash = part.Substring(5, part.Length - 5);
                    }
                    if (part.ToLower().StartsWith("tid="))
                    {
                        this.tid = part.Substring(4, part.Length - 4);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
