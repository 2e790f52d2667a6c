using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Galvira.Util
{
	// A JSON value, which can be a JSON object, array, string, number, true, false, or null.
	//
	public class JsonValue
	{
		public JsonValue( JsonType nType, object aValue )
		{
			m_nType = nType;
			m_aValue = aValue;
		}

		public JsonValue( DateTime dt )
			: this( JsonType.String, JsonParser.DateTimeToString( dt, true ) )
		{
		}

		public JsonValue( JsonType nType )
		{
			m_nType = nType;
			switch ( nType )
			{
				case JsonType.Object:
					m_aValue = new Dictionary<string, JsonValue>();
					break;

				case JsonType.Array:
					m_aValue = new JsonValue[0];
					break;

				case JsonType.String:
					m_aValue = string.Empty;
					break;

				case JsonType.Number:
					m_aValue = double.NaN;
					break;

				case JsonType.Boolean:
					m_aValue = false;
					break;

				case JsonType.Null:
					// Do nothing
					break;
			}
		}

		public JsonType Type
		{
			get { return m_nType; }
		}

		public object Value
		{
			get { return m_aValue; }
		}

		public JsonValue this[string sName]
		{
			// A JSON Object uses Name/Value pairs to store values.
			get
			{
				JsonValue aValue = null;
				IDictionary<string, JsonValue> aObject;
				if ( ( aObject = ValueAsObject ) != null )
					aObject.TryGetValue( sName, out aValue );
				return aValue;
			}
			set
			{
				IDictionary<string, JsonValue> aObject;
				if ( ( aObject = ValueAsObject ) != null )
					aObject[ sName ] = value;
			}
		}

		public JsonValue this[int nIndex]
		{
			// A JSON Array is an ordered collection of JsonValues.
			get
			{
				JsonValue aValue = null;
				JsonValue[] aArray;
				if ( ( aArray = ValueAsArray ) != null && ( nIndex >= 0 ) && ( nIndex < aArray.Length ) )
					aValue = aArray[ nIndex ];
				return aValue;
			}
			set
			{
				JsonValue[] aArray;
				if ( ( aArray = ValueAsArray ) != null && ( nIndex >= 0 ) && ( nIndex < aArray.Length ) )
					aArray[ nIndex ] = value;
			}
		}

		public IDictionary<string, JsonValue> ValueAsObject
		{
			get { return ( m_nType == JsonType.Object ) ? (IDictionary<string, JsonValue>) m_aValue : null; }
		}

		public JsonValue[] ValueAsArray
		{
			get { return ( m_nType == JsonType.Array ) ? (JsonValue[]) m_aValue : null; }
		}

		public string ValueAsString
		{
			// Strings store atomic char data, e.g. "Hello, world!"
			get { return m_aValue.ToString(); }
		}

		public DateTime ValueAsDateTime
		{
			get { return JsonParser.StringToDateTime( m_aValue.ToString() ); }
		}

		public double ValueAsNumber
		{
			// Numbers store a double.
			get { return ( m_nType == JsonType.Number ) ? (double) m_aValue : double.NaN; }
		}

		public bool ValueAsBoolean
		{
			// Booleans store a Boolean value in the range of true and false.
			get { return ( m_nType == JsonType.Boolean ) ? (bool) m_aValue : false; }
		}

		public static JsonValue Parse( string sJson )
		{
			JsonParser aParser = new JsonParser( sJson );
			JsonValue aValue = aParser.Parse();
			aParser.SkipWhitespace();
			return aValue;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			string sString = null;
			string sSep = null;

			switch ( m_nType )
			{
				case JsonType.Null:
					sString = "null";
					break;

				case JsonType.Object:
					IDictionary<string, JsonValue> aObject = ValueAsObject;
					sSep = "";
					sb.Append( "{ " );
					foreach ( KeyValuePair<string, JsonValue> aEntry in aObject )
					{
						sb.Append( sSep );
						sb.Append( JsonConvert.ToString( aEntry.Key ) );
						sb.Append( ": " );
						sb.Append( aEntry.Value.ToString() );
						sSep = ", ";
					}
					sb.Append( " }" );
					sString = sb.ToString();
					break;

				case JsonType.Array:
					JsonValue[] aArray = ValueAsArray;
					sSep = "";
					sb.Append( "[ " );
					for ( int i = 0; i < aArray.Length; i++ )
					{
						sb.Append( sSep );
						sb.Append( aArray[ i ].ToString() );
						sSep = ", ";
					}
					sb.Append( " ]" );
					sString = sb.ToString();
					break;

				case JsonType.String:
					sString = JsonConvert.ToString( ValueAsString );
					break;

				case JsonType.Number:
					sString = ValueAsNumber.ToString( System.Globalization.CultureInfo.InvariantCulture );
					break;

				case JsonType.Boolean:
					sString = ValueAsBoolean ? "true" : "false";
					break;
			}

			return sString;
		}

		JsonType m_nType;
		object m_aValue;
	}
}
