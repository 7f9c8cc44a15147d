/*
 * Converts the packed decimal dates and times found in archive data (yyyymmdd, hhmmss, hhmm and
 * yyyymmddhh) to and from display strings and DateTime values. It also packs and unpacks firmware
 * versions held as two 16-bit halves and hashes strings with MD5. All methods are static and keep
 * no state.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace CytaVel.Utils
{
    public class DateTimeUtils
    {
        public static string IsoDateToStr(uint date)
        {

            // Splits yyyymmdd into its digit groups and prints it day first as dd.mm.yyyy.
            int y = (int)date / 10000;
            int m = (int)(date - y * 10000) / 100;
            int d = (int)date % 100;

            return d.ToString("D2") + "." + m.ToString("D2") + "." + y.ToString("D4");
        }

        public static string IsoTimeToStr(uint time)
        {

            int h = (int)(time / 10000);
            int m = (int)(time - h * 10000) / 100;
            int s = (int)time % 100;

            return h.ToString("D2") + ":" + m.ToString("D2") + ":" + s.ToString("D2");

        }

        /// <summary>
        /// Takes hours and minutes as one number, so 930 becomes "09:30".
        /// </summary>
        public static string HhmmToStr(ushort time)
        {

            int h = (int)(time / 100);
            int m = (int)time % 100;

            return h.ToString("D2") + ":" + m.ToString("D2");

        }

        /// <summary>
        /// The key is yyyymmddhh, and minutes and seconds are set to zero. Digits that form no
        /// valid date or hour make the DateTime constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime IsoToDateTime(uint key)
        {

            int yr = (int)(key / 1000000);
            int mon = (int)((key - yr * 1000000) / 10000);
            int day = (int)((key - yr * 1000000 - mon * 10000) / 100);
            int hr = (int)key % 100;

            return new DateTime(yr, mon, day, hr, 0, 0, DateTimeKind.Local);
        }

        public static DateTime IsoToDateTime(uint date, uint time)
        {

            int yr = (int)(date / 10000);
            int mon = (int)((date - yr * 10000) / 100);
            int day = (int)(date % 100);
            int hr = (int)(time / 10000);
            int m = (int)((time - hr * 10000) / 100);
            int s = (int)(time % 100);

            return new DateTime(yr, mon, day, hr, m, s, DateTimeKind.Local);
        }

        /// <summary>
        /// Unpacks the same way as IsoToDateTime(date, time) but catches any exception. An invalid
        /// value returns false with res set to the current time, which callers should not use.
        /// </summary>
        public static bool TryIsoToDateTime(uint date, uint time, out DateTime res)
        {
            try
            {
                int yr = (int)(date / 10000);
                int mon = (int)((date - yr * 10000) / 100);
                int day = (int)(date % 100);
                int hr = (int)(time / 10000);
                int m = (int)((time - hr * 10000) / 100);
                int s = (int)(time % 100);

                res = new DateTime(yr, mon, day, hr, m, s, DateTimeKind.Local);
                return true;
            }
            catch (Exception)
            {
                res = DateTime.Now;
                return false;
            }
        }

        internal static uint DateTimeToIso(int year, int month, int day)
        {
            return (uint)(year * 10000 + month * 100 + day);
        }

        internal static ushort StrToHhmm(string hhmmDt)
        {

            // Expects "hh:mm", so "09:30" gives 930. A string without a colon gives 0, and
            // non-numeric parts make ushort.Parse throw.
            var dtParts = hhmmDt.Split(':');
            if(dtParts.Length > 1)
            {
                return (ushort)(ushort.Parse(dtParts[0]) * 100 + ushort.Parse(dtParts[1]));
            }
            return 0;
        }

        internal static int StrToDateIso(string povDateDt)
        {
            // Expects "dd.mm.yyyy" and returns yyyymmdd. With fewer than three parts it returns a
            // fixed default date instead of failing.
            var dtParts = povDateDt.Split('.');
            if(dtParts.Length > 2)
            {
                return int.Parse(dtParts[2]) * 10000 + int.Parse(dtParts[1])*100 + int.Parse(dtParts[0]);
            }

            return 20190101;
        }

        public static string SecIntervalToHhmmssStr(short time)
        {

            // Splits a count of seconds into hours, minutes and seconds, so 3725 gives 1 h, 2 min,
            // 5 s and prints as "01:02:05".
            int h = (int)(time / 3600);
            int m = (int)(time - h * 3600) / 60;
            int s = (int)time - h * 3600 - m * 60;

            return h.ToString("D2") + ":" + m.ToString("D2") + ":" + s.ToString("D2");
        }
    }

    public class FirmwareUtils
    {
        public static string FirmwareToString(uint version)
        {
            // The high 16 bits are the major number and the low 16 bits the minor, so 0x00020005
            // prints as "2.5".
            return (version >> 16).ToString() + "." + (version & 0xFFFF).ToString();
        }

        public static int FirmwareFromString(string ver)
        {
            var dtParts = ver.Split('.');
            // Returns -1 when there is no dot; otherwise it reverses FirmwareToString, so "2.5"
            // gives 131077.
            if (dtParts.Length < 2)
            {
                return -1;
            }
            return int.Parse(dtParts[0]) << 16 | int.Parse(dtParts[1]);
        }
    }

    public class MD5
    {
        public static byte[] CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?', so such input hashes as
                // if it contained '?'. The result is the 16-byte digest.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                return md5.ComputeHash(inputBytes);
            }
        }

    }

}
