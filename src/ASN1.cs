using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace Dalvavia
{
	/// <summary>
	/// Basic functions for parsing data encoded in ASN.1 and BER formats
	/// </summary>
	public class ASN1
	{
		/// <summary>
		/// Reads a DER/BER length and advances index past it. The indefinite form 0x80 reads as
		/// length 0. There is no bounds check, and more than four length bytes overflow int.
		/// </summary>
		public static int ReadLength(byte[] data, ref int index)
		{
			int length = 0;

			if ((data[index] & 0x80) == 0)
			{
				length = data[index++];
			}
			else
			{
				// long asn.1 representation of integer >= 128
				// First byte (0x8n) represents length of length ;-)
				// Example: 0x82 0x5f 0x73 - integer in next 2 bytes 
				int lengthOfLength = data[index++] & 0x7f;

				for (int i = 0; i < lengthOfLength; i++)
				{
					length = (length << 8) + data[index++];
				}
			}

			return length;
		}

		/// <summary>
		/// Expects index at the length byte that follows the OID tag and leaves it just after the
		/// OID content.
		/// </summary>
		public static string ReadOID(byte[] data, ref int index)
		{
			int dataLength = ReadLength(data, ref index);

			byte[] oid = new byte[dataLength];
			Array.Copy(data, index, oid, 0, dataLength);

			string oidString = OidByteArrayToString(oid);

			index += dataLength;

			return oidString;
		}

		public static byte BOOLEAN = 0x01;
		public static byte INTEGER = 0x02;
		public static byte OCTET_STRING = 0x04;
		public static byte OID = 0x06;
		public static byte ENUMERATED = 0x0A;
		public static byte PRINTABLE_STRING = 0x13;
		public static byte IA5_STRING = 0x16;
		public static byte SEQUENCE = 0x30;

		private static string OidByteArrayToString(byte[] oid)
		{
			StringBuilder objectId = new StringBuilder();

			if (oid.Length > 0)
			{
				// The first byte packs the first two arcs as 40*X+Y; for example 0x2B gives "1.3".
				// Arc 2 with Y >= 40 is not split this way.
				objectId.Append(string.Format("{0}.{1}", oid[0] / 40, oid[0] % 40));
			}

			Int32 value = 0;

			for (int i = 1; i < oid.Length; ++i)
			{
				// Base-128 digits with bit 7 as the continuation flag; for example 0x86 0x48 gives
				// 6*128+72 = 840.
				value = (value << 7) | (oid[i] & 0x7F);

				if ((oid[i] & 0x80) == 0)
				{
					objectId.Append('.');
					objectId.Append(Convert.ToString(value));
					value = 0;
				}
			}
			return objectId.ToString();
		}

		// Returns true if ASN content contain constructed sequence data (not an primitive)
		public static bool IsASN1Sequence(byte[] bytes)
		{
			if (bytes == null || bytes.Length < 2 || bytes[0] != ASN1.SEQUENCE)
				return false;

			int length;
			int index = 1;

			// Check ASN.1 BER constructed sequence first 
			// 0x30 0x80 .... 0x0000
			if (bytes[1] == 0x80) 
				return true;

			// check correct sequence length
			else if ((length = ReadLength(bytes, ref index)) > 0 && length < bytes.Length)
				return true;
			else
				return false;
		}


		// see RFC 3739
		//   0.4.0.1862.1.1 - qualified certificate
		//   0.4.0.1862.1.4 - indication that the certificate is qualified and is securely held on an SSCD
		public static string[] ParseQcStatements(X509Certificate2 cert, out bool isOnSecureDevice, out bool isQualified, out string qcType)
		{
			const string QC_STATEMENTS = "1.3.6.1.5.5.7.1.3";

			isOnSecureDevice = false;
			isQualified = false;
			qcType = "LEGACY";
			string[] qcStatements = new string[0];

			if (cert == null)
				return qcStatements;

			try
			{
				X509Extension? qcs = cert.Extensions[QC_STATEMENTS];
				byte[]? data = qcs?.RawData;

				if (qcs != null && data != null && data[0] == SEQUENCE)
				{
					int index = 1; // skip SEQUENCE byte
					// seqlen is compared with index, which already includes the tag and length
					// bytes, so the loop can stop before the last bytes of the outer sequence.
					int seqlen = ReadLength(qcs.RawData, ref index);

					string output = "";

					// while there is unparsed remaining data ...

					while (index < seqlen)
					{
						byte tag1 = data[index++];

						if (tag1 == SEQUENCE)
						{
							int statementLength = ASN1.ReadLength(qcs.RawData, ref index);
							// Captured after the statement length is read, so statementStart +
							// statementLength is the first byte after this statement.
							int statementStart = index; // Detection of unsupported part of qcstatements

							// ... followed by [object identifier]
							if (data[index++] == OID)
							{
								// Get OID
								string OID = ReadOID(data, ref index);

								// Skip [object identifier] of qcstatements
								if (OID == "0.4.0.1862.1.3")
								{
									// Skips the optional INTEGER inside the 1.3 statement; any
									// other tag byte is stepped back so it is read as the next
									// item.
									if (data[index++] == INTEGER)
									{
										int intLen = ReadLength(qcs.RawData, ref index);
										index += intLen;
									}
									else
										index--;
								}
								// Get QcStatements
								else
								{
									if (index < statementStart + statementLength)
									{
										// [object identifier] is followed by [sequence]
										if (data[index++] == SEQUENCE)
										{
											// ... explicit inner sequence
											int seq2Len = ASN1.ReadLength(data, ref index);
											int seq2Start = index; // Detection of unsupported part of qcstatements

											// Primary language and OID
											if (OID == "0.4.0.1862.1.5")
											{
												// Each entry is a SEQUENCE of language and text; the
												// language codes are appended, for example
												// "0.4.0.1862.1.5=en; cs".
												while (index < seq2Start + seq2Len)
												{
													// sequence
													if (data[index++] != SEQUENCE)
														break;

													ASN1.ReadLength(data, ref index);

													// IA5_STRING - URL of the PDS
													if (data[index++] == IA5_STRING)
													{
														int len = ASN1.ReadLength(data, ref index);
														index += len;
													}

													// PRINTABLE_STRING - two char code "cs" or "de", etc
													if (data[index++] == PRINTABLE_STRING)
													{
														int lang = ASN1.ReadLength(data, ref index);
														byte[] langBytes = new byte[lang];
														Array.Copy(data, index, langBytes, 0, lang);
														OID += OID.IndexOf('=') > 0 ? "; " : "=";
														OID += Encoding.UTF8.GetString(langBytes, 0, lang);
														index += lang;
													}
												}
											}

											// Document type		
											else if (OID == "0.4.0.1862.1.6")
											{
												if (data[index++] == ASN1.OID)
												{
													// object identifier
													string value = ReadOID(data, ref index);
													OID = OID + "=" + value;

													// Any type OID other than the 1.6.2 and 1.6.3 values
													// is reported as ESIGN; with no type statement the
													// value stays LEGACY.
													if (value == "0.4.0.1862.1.6.2")
														qcType = "ESEAL";
													else if (value == "0.4.0.1862.1.6.3")
														qcType = "WEB";
													else
														qcType = "ESIGN";
												}
												else
													index = seq2Start + seq2Len;
											}
											else
												// Jump to index of next item in QcStatements
												index = seq2Start + seq2Len;
										}
									}
								}

								if (OID == "0.4.0.1862.1.4")
									isOnSecureDevice = true;
								else if (OID == "0.4.0.1862.1.1")
									isQualified = true;

								if (OID != "1.3.6.1.5.5.7.11.2") // optional "Declaration of PDS Languages" extension - not for end user
									output += OID + "\n";
							}
							else
								// Jump to next sequence
								// Unsupported part of extension
								index = statementStart + statementLength;
						}
						else if (tag1 != BOOLEAN && tag1 != ENUMERATED) // !!! Check for possible boolean extension and ignore it
							break;
					}

					qcStatements = output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				}
				else
					Utils.Log(Utils.LogLevels.Warning, "ParseQcStatements({0}) - QcStatements extension not found", cert.Subject);
			}
			catch (Exception E)
			{
				Utils.Log(Utils.LogLevels.Error, "Error parsing QcStatemets: {0}", E.ToString());
			}

			return qcStatements;
		}

		/// <summary>
		/// Extracts content of OCTECT_STRING (0x04)
		/// </summary>
		/// <param name="octetString"></param>
		/// <returns></returns>
		public static byte[] GetOctetStringContent(byte[] octetString)
		{
			if (octetString == null || octetString.Length < 2 || octetString[0] != OCTET_STRING)
				throw new InvalidOperationException("Invalid ASN.1 OCTET STRING.");

			byte BER_Length = octetString[1];
			int index = 2;

			int length;
			if ((BER_Length & 0x80) == 0)
			{
				// short BER length
				length = BER_Length;
			}
			else
			{
				// long BER length
				int lengthBytes = BER_Length & 0x7F;
				// More than four length bytes could overflow int, so such input is rejected.
				if (lengthBytes > 4)
					throw new NotSupportedException("Too large length encoding.");

				if (index + lengthBytes > octetString.Length)
					throw new ArgumentException("ASN.1 data is too short for length.");

				length = 0;
				for (int i = 0; i < lengthBytes; i++)
				{
					length = (length << 8) | octetString[index++];
				}
			}

			// Any bytes after the declared content are ignored.
			if (index + length > octetString.Length)
				throw new InvalidOperationException("ASN.1 je příliš krátké nebo neúplné.");

			byte[] content = new byte[length];
			Buffer.BlockCopy(octetString, index, content, 0, length);

			return content;
		}

		public static byte[] RemoveTrailingEOCBytes(byte[] data)
		{
			if (data == null)
				return null;

			int endIndex = data.Length;

			// Drops 0x00 0x00 end-of-content pairs from the end two at a time; for example a
			// 7-byte array ending in 0x00 0x00 0x00 0x00 becomes 3 bytes.
			while (endIndex >= 2 && data[endIndex - 1] == 0x00 && data[endIndex - 2] == 0x00)
				endIndex -= 2;

			if (endIndex == data.Length)
				return data;

			byte[] res = new byte[endIndex];

			Array.Copy(data, res, endIndex);

			return res;
		}
	}
}
