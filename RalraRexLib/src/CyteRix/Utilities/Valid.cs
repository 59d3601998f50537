using System.Text.RegularExpressions;

namespace CyteRix.Utilities
{
    public static class Valid
    {
        //bling talks to engine, so it needs to do its own filtering/validation and not rely
        //on the engine validation
        public static bool email(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            string patternStrict = @"^[_a-z0-9-]+(\.[_a-z0-9-]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,3})$";
            Regex reStrict = new Regex(patternStrict, RegexOptions.IgnoreCase);

            if (reStrict.IsMatch(email))
            {
                return true;
            }

            return false;
        }
    }
}
