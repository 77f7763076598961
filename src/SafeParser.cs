using System;
using System.Globalization;

namespace Garranix.Classes {
    /// <summary>
    /// Reads values from database cells and text, giving a default instead of throwing. Null and
    /// DBNull give the default; numbers and dates are read in the invariant culture.
    /// </summary>
    public static class SafeParser {
        public static int ToInt(object value, int nDefault) {
            if (value == null || value is DBNull)
                return nDefault;
            try {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception) {
                return nDefault;
            }
        }

        public static DateTime ToDateTime(object value, DateTime dtDefault) {
            if (value == null || value is DBNull)
                return dtDefault;
            try {
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            catch (Exception) {
                return dtDefault;
            }
        }

        /// <summary>
        /// Returns null when the text is missing or not a number.
        /// </summary>
        public static double? ToDouble(string sValue) {
            double dValue;
            if (!String.IsNullOrEmpty(sValue) && Double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                return dValue;
            return null;
        }
    }
}
