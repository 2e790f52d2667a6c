using System;
using System.Collections.Generic;
using System.Text;

namespace Galvira.Util
{
	/// <summary>
	/// One name/value pair of a URL query.
	/// </summary>
	public class UrlQueryParam
	{
		private const string UNRESERVED = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

		public string Name;
		public string Value;

		/// <summary>
		/// Percent-encodes the UTF-8 bytes of s (RFC 3986, as OAuth signs them); null gives "".
		/// </summary>
		public static string PercentEncode(string s)
		{
			if (s == null)
				return "";

			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s))
			{
				if (UNRESERVED.IndexOf((char)b) >= 0)
					sb.Append((char)b);
				else
					sb.AppendFormat("%{0:X2}", b);
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// The parameters of a URL query (or a form-encoded response body), in their order.
	/// </summary>
	public class UrlQueryParams
	{
		private List<UrlQueryParam> m_vParams = new List<UrlQueryParam>();

		public UrlQueryParams()
		{
		}

		public UrlQueryParams(string sQuery)
		{
			foreach (string sPair in sQuery.Split('&'))
			{
				if (sPair == "")
					continue;
				int nIndex = sPair.IndexOf('=');
				string sName = nIndex < 0 ? sPair : sPair.Substring(0, nIndex);
				string sValue = nIndex < 0 ? "" : sPair.Substring(nIndex + 1);
				Add(Uri.UnescapeDataString(sName.Replace('+', ' ')), Uri.UnescapeDataString(sValue.Replace('+', ' ')));
			}
		}

		public void Add(string sName, string sValue)
		{
			m_vParams.Add(new UrlQueryParam { Name = sName, Value = sValue });
		}

		public IEnumerable<UrlQueryParam> Params
		{
			get { return m_vParams; }
		}

		public string GetValue(string sName)
		{
			UrlQueryParam aParam = m_vParams.Find(a => a.Name == sName);
			return aParam == null ? null : aParam.Value;
		}

		public override string ToString()
		{
			return string.Join("&", m_vParams.ConvertAll(a => UrlQueryParam.PercentEncode(a.Name) + "=" + UrlQueryParam.PercentEncode(a.Value)));
		}
	}
}
