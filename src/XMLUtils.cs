/*
 * Converts the inner XML text of an optional node into enum, string, boolean, integer, date or
 * byte-array values, each returning the caller's default when the node is null.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Dalvavia
{
    /// <summary>
    /// XML helper methods.
    /// </summary>
    public class XmlUtils
    {
        /// <summary>
        /// Enum.Parse matches member names case-sensitively and also accepts numeric text. A
        /// missing node logs a warning and a parse failure logs an error, and both return defValue.
        /// </summary>
        public static object GetEnumValue(XmlNode value, Type type, object defValue)
        {
            try
            {
                if (value != null)
                    return System.Enum.Parse(type, value.InnerXml);
                else
                {
                    Utils.Log(Utils.LogLevels.Warning, "GetEnumValue - value of {0} not defined", type.ToString());
                    return defValue;
                }
            }
            catch
            {
                Utils.Log(Utils.LogLevels.Error, "GetEnumValue - Unknown {0} value: '{1}'", type.ToString(), value.InnerXml);
                return defValue;
            }
        }

        public static string GetStringValue(XmlNode value, string defValue)
        {
            if (value == null)
                return defValue;

            // InnerXml keeps markup and entity escapes, so element text "a & b" comes back as "a
            // &amp; b".
            return (value.InnerXml);
        }

        public static bool GetBoolValue(XmlNode value, bool defValue)
        {
            if (value == null)
                return defValue;

            // Only the text "true", in any letter case, gives true; "1", "yes" or an empty element
            // give false.
            return value.InnerXml.ToLower() == "true";
        }

        public static int GetIntValue(XmlNode value, int defValue)
        {
            if (value == null)
                return defValue;

            // Not guarded, so non-numeric text throws FormatException to the caller.
            return Convert.ToInt32(value.InnerXml);
        }

        public static DateTime GetDateTime(XmlNode value, DateTime defValue)
        {
            // An empty element returns defValue just as a missing one does; text that
            // Convert.ToDateTime cannot parse is logged and also gives defValue.
            try
            { return value != null && value.InnerXml != "" ? Convert.ToDateTime(value.InnerXml) : defValue; }
            catch
            {
                Utils.Log(Utils.LogLevels.Error, "GetDateTime - invalid date/time format: {0}", value.InnerXml);
                return defValue;
            }
        }

        public static DateTime? GetDateTime2(XmlNode value, DateTime? defValue)
        {
            // Same as GetDateTime, but the nullable default lets callers get null for a missing,
            // empty or unparsable value.
            try
            { return value != null && value.InnerXml != "" ? Convert.ToDateTime(value.InnerXml) : defValue; }
            catch
            {
                Utils.Log(Utils.LogLevels.Error, "GetDateTime - invalid date/time format: {0}", value.InnerXml);
                return defValue;
            }
        }

        public static byte[] GetByteArray(XmlNode value, byte[] defValue)
        {
            if (value == null)
                return defValue;
            // Base64 decoding is not guarded, so invalid text throws FormatException.
            return Convert.FromBase64String(value.InnerXml);
        }
    }
}
