using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace DrareNo
{
    /// <summary>
    /// Installation settings kept in the registry, and small helpers.
    /// </summary>
    public static class Tools
    {
        // Returns the installation key, or null when DrareNo is not installed
        public static RegistryKey GetRegKey()
        {
            return Registry.LocalMachine.OpenSubKey(@"Software\BRAROZO\DrareNo");
        }

        private static string GetRegValue(string name)
        {
            using (var key = GetRegKey())
                return key?.GetValue(name, "") as string;
        }

        // The secret seed of this installation
        public static string GetSeed()
        {
            return GetRegValue("Seed");
        }

        // The log folder, null or empty when logging is off
        public static string GetLogs()
        {
            return GetRegValue("Logs");
        }

        // One file per day in the log folder, e.g. 20240131.log
        public static string GetLogFile()
        {
            var logs = GetLogs();
            return string.IsNullOrEmpty(logs) ? null : Path.Combine(logs, $"{DateTime.Now:yyyyMMdd}.log");
        }

        public static string Encrypt(string input)
        {
            return Crypto.Encrypt(input);
        }

        public static long ToUnixTimeMillis(DateTime date)
        {
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        // Throws unless the address is an absolute http or https URL, e.g. https://server/api
        public static Uri ValidateUri(string address)
        {
            Uri uri;
            if (Uri.TryCreate(address, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri;
            throw new ICException(ErrorCode.InvalidParameter, "Invalid address", "\"" + address + "\" is not an http or https URL");
        }

        // Reads a date as the current culture writes it, else as the invariant culture does
        public static DateTime CreateDateTime(string value)
        {
            DateTime date;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            throw new ICException(ErrorCode.InvalidParameter, "Invalid date", "\"" + value + "\" is not a date");
        }
    }
}
