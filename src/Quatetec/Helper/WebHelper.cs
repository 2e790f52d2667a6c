/*
 * Static helpers for JSON conversion, query-string parsing and building, yyyy-MM-dd date strings,
 * file URL joining and simple HTTP requests. The JSON methods wrap Newtonsoft.Json and escape
 * non-ASCII characters. HttpPostRequest sends form-encoded data through HttpWebRequest and returns
 * the response body. DownloadString writes a raw HTTP/1.0 request over a TcpClient wrapped in an
 * SslStream and strips the headers from the reply. The overload that takes parameters builds a
 * query string and passes the full URI to the string overload, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using Galvira.Util;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using Galvira.AppBase;

namespace Quatetec.Helper
{
	class WebHelper
	{
        public const string METHOD_POST = "POST";
        public const string METHOD_GET = "GET";
        public const string METHOD_PUT = "PUT";
        public const string METHOD_DELETE = "DELETE"; 

        public static T FromJson<T>(string input)
        {
            return JsonConvert.DeserializeObject<T>(input);
        }

        public static DateTime FromJsonDate(string input)
        {
            // The input is wrapped in quotes so the deserializer reads it as a JSON string
            // literal, which it then converts to a DateTime.
            return JsonConvert.DeserializeObject<DateTime>("\"" + input + "\"");
        }

        public static string ToJson(object input)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            return JsonConvert.SerializeObject(input, settings);
        }

        public static string JsonEscapeString(string sInput)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            string sResult = JsonConvert.SerializeObject(sInput, settings);
            // Serializing a lone string gives a quoted literal, so dropping the first and last
            // character leaves only the escaped content; for example, a"b serializes to "a\"b" and
            // is returned as a\"b.
            return sResult.Substring(1, sResult.Length - 2); // remove string quotation
        }

        public static NameValueCollection ParseQueryString(Uri uri)
        {
            return ParseQueryString(uri.Query);
        }

        public static NameValueCollection ParseQueryString(string s)
        {
            NameValueCollection nvc = new NameValueCollection();

            // remove anything other than query string from url
            if (s.Contains("?"))
            {
                // Everything up to and including the first '?' is dropped, so both a full URL and
                // the '?'-prefixed Uri.Query work. A string without '?' is taken as the query
                // itself.
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                // A split limit of 2 keeps any further '=' in the value, so a=b=c gives key a and
                // value b=c. Only the value is unescaped, and an empty input still yields one pair
                // with an empty key.
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // Repeated keys are not lost, because NameValueCollection.Add stores every
                    // value under the same key.
                    nvc.Add(singlePair[0], Uri.UnescapeDataString(singlePair[1]));
                }
                else
                {
                    // only one key with no value specified in query string
                    nvc.Add(singlePair[0], string.Empty);
                }
            }

            return nvc;
        }

        public static Dictionary<string, string> ParseQueryStringDictionary(string s)
        {
            Dictionary<string, string> nvc = new Dictionary<string, string>();

            // remove anything other than query string from url
            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                string[] singlePair = vp.Split(new char[] { '=' }, 2);
                if (singlePair.Length == 2)
                {
                    // Indexer assignment lets a later duplicate key overwrite an earlier one,
                    // unlike the NameValueCollection version.
                    nvc[singlePair[0]] = Uri.UnescapeDataString(singlePair[1]);
                }
                else
                {
                    // only one key with no value specified in query string
                    nvc[singlePair[0]] = string.Empty;
                }
            }

            return nvc;
        }


        public static string DateTimeToString(DateTime dt)
        {
            // This is the inverse of StringToDateTime, which uses the same fixed pattern.
            return dt.ToString("yyyy-MM-dd");
        }

        public static DateTime StringToDateTime(string s)
        {
            // ParseExact throws FormatException for any text not in exactly the yyyy-MM-dd shape.
            return DateTime.ParseExact(s, "yyyy-MM-dd", null);
        }

        /// <summary>Combines a base URL and a relative URL and returns the result as a file URL.</summary>
        /// <param name="baseUrl">Base URL - this will always be trimmed</param>
        /// <param name="relativeUrl">Relative URL - this will be trimmed as needed</param>
        /// <returns>Combined URL</returns>
        public static string URLCombine(string baseUrl, string relativeUrl)
        {
            if (baseUrl.Length == 0)
                return relativeUrl;

            if (relativeUrl.Length == 0)
                return baseUrl;

            baseUrl = baseUrl.Replace('\\', '/');

            // Combine, then make sure the result starts with "file:///".
            string URI = baseUrl.TrimEnd(new[] { '/', '\\' }) + "/" + relativeUrl.TrimStart(new[] { '/', '\\' });
            if (!URI.StartsWith("file:///"))
                URI = "file:///" + URI;

            return URI;
        }

        public static string HttpPostRequest(string url, Dictionary<string, string> postParameters)
        {
            string postData = "";
            foreach (string key in postParameters.Keys)
            {
                // Each pair ends with '&', so the body carries a trailing separator. Pairs follow
                // the dictionary's enumeration order.
                postData += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(postParameters[key]) + "&";
            }

            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            myHttpWebRequest.Method = METHOD_POST;

            byte[] data = System.Text.Encoding.ASCII.GetBytes(postData);

            myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must match the bytes written to the request stream, so it is taken
            // from the encoded array.
            myHttpWebRequest.ContentLength = data.Length;

            Stream requestStream = myHttpWebRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            HttpWebResponse myHttpWebResponse;
            try
            {
                myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            }
            catch (WebException we)
            {
                // An HTTP error status raises WebException. Its Response still holds the server's
                // reply, so the error body is read and returned just like a successful one.
                myHttpWebResponse = (HttpWebResponse)we.Response;
            }

            Stream responseStream = myHttpWebResponse.GetResponseStream();

            // Encoding.Default decodes the body with the system's default code page rather than
            // with any charset the server declares.
            StreamReader myStreamReader = new StreamReader(responseStream, Encoding.Default);

            string pageContent = myStreamReader.ReadToEnd();

            myStreamReader.Close();
            responseStream.Close();

            myHttpWebResponse.Close();

            return pageContent;
        }

        public static string GetQueryString(Dictionary<string, string> parameters)
        {
            string queryString = "";
            // i counts the pairs still to come, so '&' goes between pairs but not after the last
            // one; three pairs give a=1&b=2&c=3.
            int i = parameters.Count - 1;
            foreach (string key in parameters.Keys)
            {
                queryString += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(parameters[key]);
                if (i > 0)
                {
                    queryString += "&";
                }
                i--;
            }
            return queryString;
        }

        public static string DownloadString(string sUri, Dictionary<string, string> parameters, string sRequestType = METHOD_GET)
        {
            string sQueryString = "";
            foreach (string key in parameters.Keys)
            {
                // Unlike GetQueryString, each pair keeps a trailing '&', and '?' is always
                // appended, so an empty dictionary produces a URI ending in '?'.
                sQueryString += UrlQueryParam.PercentEncode(key) + "=" + UrlQueryParam.PercentEncode(parameters[key]) + "&";
            }
            return DownloadString(sUri + "?" + sQueryString, sRequestType);
        }

        public static string DownloadString(string sUri, string sRequestType = METHOD_GET)
        {
            Uri requestUri = new Uri(sUri);


            WebHeaderCollection requestHeaders = new WebHeaderCollection();
            // The headers are collected in a WebHeaderCollection so that its ToString renders them
            // as "Name: value" lines, ending with the blank line that closes the request head
            // appended below.
            requestHeaders[HttpRequestHeader.Host] = requestUri.Host + ":" + requestUri.Port;
            requestHeaders[HttpRequestHeader.Connection] = "close";
            requestHeaders[HttpRequestHeader.AcceptEncoding] = "deflate";
            requestHeaders[HttpRequestHeader.CacheControl] = "max-age=0";
            requestHeaders[HttpRequestHeader.UserAgent] = App.Singleton.Manifest.AppBaseName + "/" + App.Singleton.AppBuild;


            string responseXml = null;

            string sRequest = null;
           
            // The connection goes straight to the URI's host and port. The 10-second timeouts
            // bound each send and receive on the socket.
            using (TcpClient client = new TcpClient(requestUri.Host, requestUri.Port))
            {
                client.SendTimeout = 10000;
                client.ReceiveTimeout = 10000;
                // With leaveInnerStreamOpen set to true, closing the SslStream leaves the network
                // stream to the enclosing TcpClient, which disposes it.
                using (SslStream sslStream = new SslStream(client.GetStream(),
                                               true))
                {
                    
                    // The URI host is passed as the target name for the TLS handshake, and
                    // SslProtocols.None leaves the protocol version to the operating system.
                    sslStream.AuthenticateAsClient(requestUri.Host, null,
                                                    SslProtocols.None,false);

                    // HTTP/1.0 together with Connection: close makes the server end the stream
                    // after its reply, which is what ends the read loop below.
                    sRequest = sRequestType + " " + requestUri.PathAndQuery + " HTTP/1.0\r\n" + requestHeaders;
                    
                    byte[] requestInBuffer = System.Text.Encoding.ASCII.GetBytes(sRequest);
                    sslStream.Write(requestInBuffer, 0, requestInBuffer.Length);
                    sslStream.Flush();

                    byte[] inBuffer = new byte[2048];
                    StringBuilder responseBuffer = new StringBuilder();

                    int bytesRead = -1;
                    // One Decoder is reused across reads, so a UTF-8 character split between two
                    // 2048-byte chunks is still decoded correctly.
                    System.Text.Decoder decoderUTF8 = System.Text.Encoding.UTF8.GetDecoder();
                    do
                    {
                        // The loop stops when a read returns zero bytes or when the text <EOF>
                        // appears anywhere in the accumulated response.
                        bytesRead = sslStream.Read(inBuffer, 0, inBuffer.Length);
                        char[] chars = new char[decoderUTF8.GetCharCount(inBuffer, 0, bytesRead)];
                        decoderUTF8.GetChars(inBuffer, 0, bytesRead, chars, 0);
                        responseBuffer.Append(chars);
                    } while (responseBuffer.ToString().IndexOf("<EOF>") == -1 && bytesRead != 0);

                    
                   responseXml = responseBuffer.ToString();
                    
                   sslStream.Close();
                   client.Close();

                } // end using
            } // end using

            // The headers end at the first blank line, so skipping the four CRLFCRLF characters
            // returns only the body. If no blank line is found, IndexOf returns -1 and
            // Substring(3) drops only the first three characters.
            int startPosition = responseXml.IndexOf("\r\n\r\n");
            return responseXml.Substring(startPosition + 4);
        }
    } // end class
} // end namespace
