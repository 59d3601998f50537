/*
 * Lazily loads the affiliate configuration on first access and caches it, and HasAffiliateConfig
 * reports whether a file was found and parsed.
 */
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Management;

namespace RalraRex.Affiliate
{
    public static class Conf
    {
        static bool loadAttempted = false;
        static AffiliateConfig _affiliateConfig;
        public static AffiliateConfig affiliateConfig
        {
            get
            {
                // loadAttempted keeps a failed load, which leaves the field null, from reading the
                // file again on every later access.
                if (!loadAttempted && _affiliateConfig == null)
                {
                    _affiliateConfig = AffiliateConfig.loadConfig();
                    loadAttempted = true;
                }
                return _affiliateConfig;
            }
        }
        public static bool HasAffiliateConfig { get { return affiliateConfig != null; } }


    }
}
