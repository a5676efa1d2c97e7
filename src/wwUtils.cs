using System;
using System.Globalization;

namespace Westwind.Tools
{
    public static class wwUtils
    {
        /// <summary>
        /// Converts form text to the given type: string, numbers, bool, DateTime and enums.
        /// Returns null when the text doesn't convert.
        /// </summary>
        public static object StringToTypedValue(string sourceString, Type targetType)
        {
            try
            {
                if (targetType == typeof(string))
                    return sourceString;

                // A checked checkbox posts "on".
                if (targetType == typeof(bool))
                {
                    string value = sourceString.ToLower();
                    return value == "on" || value == "true" || value == "1";
                }

                if (targetType.IsEnum)
                    return Enum.Parse(targetType, sourceString, true);

                return Convert.ChangeType(sourceString, targetType, CultureInfo.CurrentCulture);
            }
            catch
            {
                return null;
            }
        }
    }
}
