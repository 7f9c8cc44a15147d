using System;
using System.Text;

namespace CytaVel
{
    public static class SmsEncoder
    {
        /// <summary>
        /// Decodes text the modem gives as hex UCS-2, four hex digits a character, high byte
        /// first: "04110430043B" gives "Бал". Text that is not such hex is returned as it is.
        /// </summary>
        public static string HexStr2UnicodeStr(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 4 != 0)
                return hex;
            try
            {
                return Encoding.BigEndianUnicode.GetString(Convert.FromHexString(hex));
            }
            catch (FormatException)
            {
                return hex;
            }
        }
    }
}
