/*
 * Unit tests for the static ASN1 helpers. They run low-level BER reads of lengths, object
 * identifiers, SEQUENCE and OCTET STRING elements on hand-built byte arrays, then
 * ParseQcStatements on PEM certificates kept in a certificates folder beside the test binaries.
 * The read helpers that take an index by ref leave it just past the bytes they consumed.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Dalvavia.Tests
{
    public class ASN1Tests
    {
        [Fact]
        public void ReadsBerElements()
        {
            int index = 0;
            // Short form: a first byte below 0x80 is the length itself, and the index moves on by
            // one byte.
            Assert.Equal(5, ASN1.ReadLength(new byte[] { 0x05 }, ref index));
            Assert.Equal(1, index);
            // Long form: 0x82 says two length bytes follow, read big-endian as 0x1234; the index
            // starts after the tag and ends after the last length byte.
            index = 1;
            Assert.Equal(0x1234, ASN1.ReadLength(new byte[] { 0x30, 0x82, 0x12, 0x34 }, ref index));
            Assert.Equal(4, index);

            index = 1;
            // The index points at the length byte 0x06. Content byte 0x2A (42) gives "1.2" as 42 /
            // 40 and 42 % 40; 0x86 0x48 gives 6*128+72 = 840; 0x86 0xF7 0x0D gives 113549. The
            // index stops at 2 + 6, leaving the extra 0x01 unread.
            Assert.Equal("1.2.840.113549", ASN1.ReadOID(new byte[] { 0x06, 0x06, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01 }, ref index));
            Assert.Equal(8, index);

            Assert.True(ASN1.IsASN1Sequence(new byte[] { 0x30, 0x02, 0x05, 0x00 }));
            // 0x80 is the indefinite length, closed by the 00 00 end-of-contents pair.
            Assert.True(ASN1.IsASN1Sequence(new byte[] { 0x30, 0x80, 0x05, 0x00, 0x00, 0x00 }));

            // The content ends at the declared length, so the trailing 0xCC is ignored; the
            // long-form length in the next case is read the same way.
            Assert.Equal(new byte[] { 0xAA, 0xBB }, ASN1.GetOctetStringContent(new byte[] { 0x04, 0x02, 0xAA, 0xBB, 0xCC }));
            Assert.Equal(new byte[] { 0xAA }, ASN1.GetOctetStringContent(new byte[] { 0x04, 0x82, 0x00, 0x01, 0xAA }));

            // Of five trailing zero bytes, four are dropped and one stays.
            Assert.Equal(new byte[] { 1, 0 }, ASN1.RemoveTrailingEOCBytes(new byte[] { 1, 0, 0, 0, 0, 0 }));
            byte[] clean = { 1, 2 };
            // Input without trailing zeros comes back as the very same array instance.
            Assert.Same(clean, ASN1.RemoveTrailingEOCBytes(clean));
        }

        [Fact]
        public void RejectsMalformedElements()
        {
            // Tag 0x31 is not a SEQUENCE, a lone tag byte has no length, and a length of 5 runs
            // past the two content bytes.
            Assert.False(ASN1.IsASN1Sequence(new byte[] { 0x31, 0x02, 0x05, 0x00 }));
            Assert.False(ASN1.IsASN1Sequence(new byte[] { 0x30 }));
            Assert.False(ASN1.IsASN1Sequence(new byte[] { 0x30, 0x05, 0x05, 0x00 }));

            // A tag other than 0x04, five length bytes, a cut-off length field and content shorter
            // than declared each raise their own exception type.
            Assert.Throws<InvalidOperationException>(() => ASN1.GetOctetStringContent(new byte[] { 0x30, 0x01, 0x00 }));
            Assert.Throws<NotSupportedException>(() => ASN1.GetOctetStringContent(new byte[] { 0x04, 0x85, 0, 0, 0, 0, 1, 0 }));
            Assert.Throws<ArgumentException>(() => ASN1.GetOctetStringContent(new byte[] { 0x04, 0x82, 0x01 }));
            Assert.Throws<InvalidOperationException>(() => ASN1.GetOctetStringContent(new byte[] { 0x04, 0x03, 0xAA }));
        }

        static X509Certificate2 Certificate(string name)
        {
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificates", name + ".pem"));
        }

        [Fact]
        public void ParsesQcStatementsOfQualifiedCertificate()
        {
            // The qualified certificate sets both flags, and its type statement value 1.6.1 maps
            // to "ESIGN".
            string[] statements = ASN1.ParseQcStatements(Certificate("qualified"), out bool isOnSecureDevice, out bool isQualified, out string qcType);

            // The retention period's INTEGER and the semantics statement (11.2) are skipped;
            // the PDS entries give their languages.
            Assert.Equal(new[]
            {
                "0.4.0.1862.1.1",
                "0.4.0.1862.1.3",
                "0.4.0.1862.1.4",
                "0.4.0.1862.1.5=en; cs",
                "0.4.0.1862.1.6=0.4.0.1862.1.6.1",
            }, statements);
            Assert.True(isOnSecureDevice);
            Assert.True(isQualified);
            Assert.Equal("ESIGN", qcType);
        }

        [Fact]
        public void QcTypeFollowsTheTypeStatement()
        {
            string[] statements = ASN1.ParseQcStatements(Certificate("seal"), out bool isOnSecureDevice, out bool isQualified, out string qcType);
            // Statements keep the certificate's order; here the type value 1.6.2 gives "ESEAL",
            // qualified but with no secure-device flag.
            Assert.Equal(new[] { "0.4.0.1862.1.3", "0.4.0.1862.1.6=0.4.0.1862.1.6.2", "0.4.0.1862.1.1" }, statements);
            Assert.Equal(("ESEAL", false, true), (qcType, isOnSecureDevice, isQualified));

            ASN1.ParseQcStatements(Certificate("web"), out isOnSecureDevice, out isQualified, out qcType);
            Assert.Equal(("WEB", false, false), (qcType, isOnSecureDevice, isQualified));

            // A certificate without QcStatements, and a null one, give an empty list and "LEGACY"
            // rather than an exception.
            Assert.Empty(ASN1.ParseQcStatements(Certificate("plain"), out isOnSecureDevice, out isQualified, out qcType));
            Assert.Equal(("LEGACY", false, false), (qcType, isOnSecureDevice, isQualified));

            Assert.Empty(ASN1.ParseQcStatements(null, out isOnSecureDevice, out isQualified, out qcType));
            Assert.Equal("LEGACY", qcType);
        }
    }
}
