/*
 * Tests of the XmlUtils readers, which turn an element's text into a typed value and fall back to
 * the caller's default when the node is missing or its text can't be read.
 */
using System;
using System.Xml;
using Xunit;

namespace Dalvavia.Tests
{
    public class XmlUtilsTests
    {
        /// <summary>
        /// Wraps the fragment in a root element and returns its first child, the element under
        /// test.
        /// </summary>
        static XmlNode Node(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r>" + xml + "</r>");
            return doc.DocumentElement.FirstChild;
        }

        [Fact]
        public void ReadsTypedValues()
        {
            Assert.Equal(DayOfWeek.Friday, XmlUtils.GetEnumValue(Node("<e>Friday</e>"), typeof(DayOfWeek), DayOfWeek.Monday));
            Assert.Equal("text", XmlUtils.GetStringValue(Node("<s>text</s>"), "x"));
            Assert.True(XmlUtils.GetBoolValue(Node("<b>TRUE</b>"), false));
            // Only "true", in any case, gives true: "yes" is false even with a default of true.
            Assert.False(XmlUtils.GetBoolValue(Node("<b>yes</b>"), true));
            Assert.Equal(42, XmlUtils.GetIntValue(Node("<i>42</i>"), 0));
            Assert.Equal(new DateTime(2024, 5, 17), XmlUtils.GetDateTime(Node("<d>2024-05-17</d>"), DateTime.MinValue));
            Assert.Equal(new DateTime(2024, 5, 17), XmlUtils.GetDateTime2(Node("<d>2024-05-17</d>"), null));
            // The text is Base64, decoded to the three bytes 1, 2 and 3.
            Assert.Equal(new byte[] { 1, 2, 3 }, XmlUtils.GetByteArray(Node("<a>AQID</a>"), null));
        }

        [Fact]
        public void MissingNodeGivesDefault()
        {
            Assert.Equal(DayOfWeek.Monday, XmlUtils.GetEnumValue(null, typeof(DayOfWeek), DayOfWeek.Monday));
            Assert.Equal("x", XmlUtils.GetStringValue(null, "x"));
            Assert.True(XmlUtils.GetBoolValue(null, true));
            Assert.Equal(7, XmlUtils.GetIntValue(null, 7));
            Assert.Equal(DateTime.MaxValue, XmlUtils.GetDateTime(null, DateTime.MaxValue));
            // An empty element counts as missing here and gives the null default.
            Assert.Null(XmlUtils.GetDateTime2(Node("<d></d>"), null));
            Assert.Null(XmlUtils.GetByteArray(null, null));
        }

        [Fact]
        public void UnreadableTextGivesDefault()
        {
            // An unknown enum name or an unparsable date also gives the default.
            Assert.Equal(DayOfWeek.Monday, XmlUtils.GetEnumValue(Node("<e>Someday</e>"), typeof(DayOfWeek), DayOfWeek.Monday));
            Assert.Equal(DateTime.MaxValue, XmlUtils.GetDateTime(Node("<d>not a date</d>"), DateTime.MaxValue));
            Assert.Null(XmlUtils.GetDateTime2(Node("<d>not a date</d>"), null));
        }
    }
}
