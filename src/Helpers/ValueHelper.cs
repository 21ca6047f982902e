/*
 * Adds a string check used to treat blank or zero numeric text as missing data.
 */
using GalnerelAddIn.Libs;

namespace ObneRen.Helpers
{
    public static class ValueHelper
    {
        public static bool IsNullEmptyOrZero(this string value)
        {
            if (string.IsNullOrEmpty(value))
	        {
                return true;
	        }

            int valueAsInt;
            if (int.TryParse(value, out valueAsInt))
            {
                return valueAsInt == 0;
            }
            
            double valueAsDouble;
            if (double.TryParse(value, out valueAsDouble))
            {   
                // double.Epsilon is the smallest positive double, not a tolerance, so 0.0001
                // returns false. Parsing follows the current culture.
                return valueAsDouble == 0 || valueAsDouble == double.Epsilon;
            }
            return false;
        }
    }
}
