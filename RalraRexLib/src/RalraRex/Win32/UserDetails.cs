using System;
using System.DirectoryServices;

namespace RalraRex.Win32
{
    public static class UserDetails
    {
        /// <summary>
        /// The logged-on user's full name from the machine's account directory, such as "Jane
        /// Smith"; "" when the directory cannot tell it.
        /// </summary>
        public static string getUsersName()
        {
            try
            {
                using (DirectoryEntry user = new DirectoryEntry("WinNT://" + Environment.UserDomainName + "/" + Environment.UserName + ",user"))
                {
                    return Convert.ToString(user.Properties["FullName"].Value);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
