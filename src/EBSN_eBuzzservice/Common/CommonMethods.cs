/*
 * Tells whether a string parses as a 32-bit integer.
 */
#region Using Directives

using System;

#endregion

namespace eBuzz.Common
{
    public static class CommonMethods
    {
        #region Public Methods

        public static bool IsNumeric(string strValue)
        {
            try
            {
                // Text that isn't digits, or a value out of range such as "2147483648", throws and
                // yields false; null yields true, since Convert.ToInt32 turns null into 0.
                Convert.ToInt32(strValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
