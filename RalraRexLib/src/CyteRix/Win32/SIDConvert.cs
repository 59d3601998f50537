using System;
using System.Security.Principal;

namespace CyteRix.Win32
{
    public static class SIDConvert
    {
        /// <summary>
        /// The name of the "Everyone" group (SID S-1-1-0) in the system's language; where the SID
        /// cannot be translated (not Windows) it is "Everyone".
        /// </summary>
        public static string getGlobalizedEveryoneGroup()
        {
            try
            {
                return new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).Value;
            }
            catch (Exception)
            {
                return "Everyone";
            }
        }
    }
}
