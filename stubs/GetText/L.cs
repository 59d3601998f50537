// Stand-in for the GetText translation facade (outside code, not served). It hands on to the
// served NGettext: catalogues are read from <app>/locale/<lang>/LC_MESSAGES/RalraRex.mo; without
// one the text is returned untranslated.
using System;
using System.Globalization;
using System.IO;
using NGettext;

namespace GetText
{
    public static class L
    {
        private static ICatalog _catalog = new Catalog();

        public static event EventHandler LocaleChanged;

        public static string _(string text)
        {
            return _catalog.GetString(text);
        }

        public static string _p(string singular, string plural, long n)
        {
            return _catalog.GetPluralString(singular, plural, n);
        }

        public static string L_(this string text)
        {
            return _(text);
        }

        public static void setLanguage(string languageTag)
        {
            CultureInfo culture = new CultureInfo(languageTag);
            string localeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locale");
            _catalog = new Catalog("RalraRex", localeDir, culture);
            if (LocaleChanged != null)
            {
                LocaleChanged(null, EventArgs.Empty);
            }
        }
    }
}
