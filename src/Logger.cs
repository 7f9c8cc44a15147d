/*
 * Appends timestamped lines to the file named by LogFileName. Any failure, including a null name,
 * is caught and printed to the console.
 */
using System.IO;
using System;

namespace CytaVel
{
    public static class Logger
    {
        public static string LogFileName { get; set; }

        public static void LogMessage(string s)
        {
            try
            {
                // An empty name turns logging off.
                if (LogFileName.Length > 0)
                    File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + " : " + s + "\r\n");
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot log message: " + e.Message);
            }
        }
    }
}
