/*
 * Turns a string into a boxed value of a requested type, covering enums and a small set of
 * primitive types.
 */
using System;


namespace RalraRex.Utilities
{
    public static class ParseUtils
    {
        public static object parseStringToObject(string value, Type type)
        {
            // Null input gives a plain new object(), not null.
            if (value == null || type == null)
                return new object();

            object convertedValue = null;


            // Holds for enum types. Enum.Parse matches names case-sensitively and throws on an
            // unknown name.
            if (type.BaseType == typeof(Enum))
            {
                return System.Enum.Parse(type, value);
            }




            // Any type not listed, such as Int64, falls through and returns null.
            switch (type.FullName)
            {
                case "System.Int32":
                    int converted = 0;
                    // A failed parse leaves the default: "abc" as Int32 gives 0, "yes" as Boolean
                    // gives false, and a bad date gives DateTime.MinValue. The numeric and date
                    // parses follow the current culture.
                    Int32.TryParse(value, out converted);
                    convertedValue = converted;
                    break;
                case "System.String":
                    convertedValue = value;
                    break;

                case "System.Boolean":
                    bool boolValue = false;
                    Boolean.TryParse(value, out boolValue);
                    convertedValue = boolValue;
                    break;
                case "System.DateTime":
                    DateTime DateTimeValue;
                    DateTime.TryParse(value, out DateTimeValue);
                    convertedValue = DateTimeValue;
                    break;
                case "System.Single":
                    float floatValue = 0f;
                    float.TryParse(value, out floatValue);
                    convertedValue = floatValue;
                    break;
                case "System.Double":
                    double doubleValue = 0;
                    double.TryParse(value, out doubleValue);
                    convertedValue = doubleValue;
                    break;
            }



            return convertedValue;

        }
    }
}
