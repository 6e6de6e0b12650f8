using System;

namespace DrareNo.Base
{
    /// <summary>
    /// Small checks shared by the configurations.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// True when the value is empty or the default, e.g. a name "(Default)", which is then
        /// not written.
        /// </summary>
        public static bool IsDefault(string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) || value.Equals(defaultValue, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
