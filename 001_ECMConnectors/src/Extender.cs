using System;
using System.Linq;
using System.Xml.Linq;

namespace ECMConnectors
{
    /// <summary>
    /// Keeps one value per configuration in a single setting, as
    /// &lt;values&gt;&lt;value id="configID"&gt;value&lt;/value&gt;...&lt;/values&gt;.
    /// </summary>
    public static class Extender
    {
        private static XElement Parse(String setting)
        {
            return String.IsNullOrEmpty(setting) ? new XElement("values") : XElement.Parse(setting);
        }

        /// <summary>The configuration's value, "" when it has none.</summary>
        public static String GetValue(this String setting, String configID)
        {
            XElement value = Parse(setting).Elements("value").FirstOrDefault(e => (String)e.Attribute("id") == configID);
            return value == null ? "" : value.Value;
        }

        /// <summary>The setting with the configuration's value replaced.</summary>
        public static String SetValue(String configID, String setting, String value)
        {
            XElement values = Parse(Remove(configID, setting));
            values.Add(new XElement("value", new XAttribute("id", configID), value ?? ""));
            return values.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The setting without the configuration's value.</summary>
        public static String Remove(String configID, String setting)
        {
            XElement values = Parse(setting);
            values.Elements("value").Where(e => (String)e.Attribute("id") == configID).Remove();
            return values.ToString(SaveOptions.DisableFormatting);
        }
    }
}
