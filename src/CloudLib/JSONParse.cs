/*
 * Reads JSON text with a recursive-descent parser that keeps a single cursor, m_nOffset, into the
 * input string. Parse looks at the first non-whitespace character to choose ParseObject,
 * ParseArray, ParseString, ParseNumber or a literal token. The object and array readers call Parse
 * again for each member, and all of them advance the same cursor. The structural errors it detects
 * throw ApplicationException with no message. Two static helpers convert between DateTime and
 * ISO-style timestamp strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galvira.Util
{
	public class JsonParser
	{
		private string		m_sJson;
		/// <summary>
		/// Index of the next unread character; it only moves forward, and a value at or past Length
		/// means all input is consumed.
		/// </summary>
		private int			m_nOffset = 0;

		public JsonParser(string sJson)
		{
			m_sJson = sJson;
		}

		public JsonValue Parse()
		{
			JsonType type = JsonType.Null;
			object oValue = null;

			SkipWhitespace();

			// At end of input Peek yields character 0, which falls to the default branch;
			// ParseToken then returns an empty string and the parse throws.
			char ch = Peek;

			{
				switch (ch)
				{
					case '{':
						type = JsonType.Object;
						oValue = ParseObject();
						break;

					case '[':
						type = JsonType.Array;
						oValue = ParseArray();
						break;

					case '\"':
						type = JsonType.String;
						oValue = ParseString();
						break;

					case '-':
					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
						type = JsonType.Number;
						oValue = ParseNumber();
						break;

					default:
						// Only lowercase letters are gathered, so "True" yields an empty token and
						// throws, and "trueish" is read whole and rejected.
						string strToken = ParseToken("abcdefghijklmnopqrstuvwxyz");

						switch (strToken)
						{
							case "true":
								type = JsonType.Boolean;
								oValue = true;
								break;

							case "false":
								type = JsonType.Boolean;
								oValue = false;
								break;

							case "null":
								type = JsonType.Null;
								oValue = null;
								break;

							default:
								throw new ApplicationException();
						}
						break;
				}
			}

			// Text after the value is left unread; EndOfInput tells a caller whether anything
			// remains.
			return new JsonValue(type, oValue);
		}

		internal IDictionary<String, JsonValue> ParseObject()
		{
			// Upon entry, current char is '{'

			IDictionary<String, JsonValue> oDictionary = new Dictionary<string,JsonValue>();

			SkipWhitespace();

			char ch = GetChar();
			if (ch != '{')
				throw new ApplicationException();

			while (true)
			{
				SkipWhitespace();

				ch = Peek;

				if (ch == '}')
				{
					// End of object
					GetChar();
					break;
				}

				// Keys must be quoted strings; ParseString throws otherwise.
				String sName = ParseString();

				SkipWhitespace();

				ch = GetChar();
				if (ch != ':')
					throw new ApplicationException();

				JsonValue oChild = Parse();

				// Dictionary.Add throws ArgumentException if a key repeats within one object.
				oDictionary.Add(sName, oChild);

				SkipWhitespace();

				ch = GetChar();
				if (ch == '}')
					break;

				if (ch != ',')
					throw new ApplicationException();
			}

			return oDictionary;
		}

		internal JsonValue[] ParseArray()
		{
			List<JsonValue> oList = new List<JsonValue>();

			SkipWhitespace();

			char ch = GetChar();
			if (ch != '[')
				throw new ApplicationException();

			while (true)
			{
				SkipWhitespace();

				ch = Peek;

				if (ch == ']')
				{
					// End of array
					GetChar();
					break;
				}

				JsonValue oChild = Parse();

				oList.Add(oChild);

				SkipWhitespace();

				ch = GetChar();
				if (ch == ']')
					break;

				if (ch != ',')
					throw new ApplicationException();
			}

			return oList.ToArray();
		}

		internal String ParseString()
		{
			StringBuilder oSb = new StringBuilder();

			SkipWhitespace();

			// First char is "

			char ch = GetChar();
			if (ch != '\"')
				throw new ApplicationException();

			while (true)
			{
				// GetChar throws at end of input, so an unterminated string throws.
				ch = GetChar();
				if (ch == '\"')
					// End of string
					break;

				if (ch == '\\')
				{
					ch = GetChar();

					switch (ch)
					{
						// For these escapes ch already holds the intended character, so it is
						// appended unchanged.
						case '\"':
						case '/':
						case '\\':
							break;

						case 'b':
							ch = '\b';
							break;

						case 'f':
							ch = '\f';
							break;

						case 'n':
							ch = '\n';
							break;

						case 'r':
							ch = '\r';
							break;

						case 't':
							ch = '\t';
							break;

						case 'u':
							// Reads exactly four characters and parses them as hexadecimal into
							// one UTF-16 code unit.
							ch = (char)Int32.Parse(GetString(4), NumberStyles.HexNumber);
							break;
					}
				}

				oSb.Append(ch);
			}

			return oSb.ToString();
		}

		internal double ParseNumber()
		{
			// Gathers every consecutive sign, digit, dot and exponent character, then parses them
			// with the invariant culture so the dot is always the decimal point; "-1.5e3" gives
			// -1500.
			string sToken = ParseToken("+-.0123456789eE");

			return Double.Parse(sToken, NumberStyles.AllowLeadingSign 
					| NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
		}

		internal String ParseToken(string sTokenChars)
		{
			StringBuilder oSb = new StringBuilder();

			SkipWhitespace();

			while (true)
			{
				char ch = Peek;

				// Peek returns character 0 at end of input, which is in neither character set
				// passed here, so the loop stops there.
				if (sTokenChars.IndexOf(ch) < 0)
					break;

				oSb.Append(GetChar());
			}

			return oSb.ToString();
		}

		public bool EndOfInput
		{
			get { return m_nOffset >= m_sJson.Length; }
		}

		public void SkipWhitespace()
		{
			while (m_nOffset < m_sJson.Length && Char.IsWhiteSpace(m_sJson, m_nOffset))
				m_nOffset++;
		}

		public char GetChar()
		{
			if (m_nOffset >= m_sJson.Length)
				throw new ApplicationException();

			return m_sJson[m_nOffset++];
		}

		public string GetString(int nLength)
		{
			if (m_nOffset + nLength > m_sJson.Length)
				throw new ApplicationException();

			string sRet = m_sJson.Substring(m_nOffset, nLength);
			m_nOffset += nLength;

			return sRet;
		}

		public char Peek
		{
			get
			{
				if (m_nOffset >= m_sJson.Length)
					return (char)0;

				return m_sJson[m_nOffset];
			}
		}

		public static DateTime StringToDateTime(string s)
		{
			// Use format "yyyy-MM-ddTHH:mm:ss.fffZ" ("mutually compatible with XML schema")
			// ("T" is just a literal character, Z means UTC time zone)
			// Example: "2009-04-26T19:05:40.571Z"

			if (s.Length == 20)
				return DateTime.ParseExact(s, "yyyy-MM-ddTHH:mm:ssZ", null).ToUniversalTime();

			// A 20-character string was parsed without milliseconds above; any other length must
			// match the millisecond form exactly, or ParseExact throws FormatException.
			return DateTime.ParseExact(s, "yyyy-MM-ddTHH:mm:ss.fffZ", null).ToUniversalTime();
		}

		public static string DateTimeToString(DateTime dt, bool bAddMilliseconds = true)
		{
			// Formats dt as given and does not convert it to UTC first.
			return bAddMilliseconds ? dt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : dt.ToString("yyyy-MM-ddTHH:mm:ssZ");
		}
	}
}
