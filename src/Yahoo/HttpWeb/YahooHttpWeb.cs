/*
 * Sends HTTP requests for the Yahoo provider. PostRequest sends a form-encoded body with no
 * Authorization header, while Request (reached through GetRequest, GetPost and GetPut) sends an
 * XML body signed with setAuthorization_header. Both paths write the body through WriteStream and
 * finish in GetResponse. When the error text reports an expired token or Unauthorized, GetResponse
 * asks provider to refresh, re-signs the request and sends it again through Request. Failures are
 * wrapped in Yahoo_HttpWebException tagged with the stage that failed, and the reading helpers
 * turn a response into text or an XmlDocument.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections;
using System.Xml;
using Evvinor.Plugin.SyncProviderLib.Yahoo.HttpWebException;

namespace Evvinor.Plugin.SyncProviderLib.Yahoo.HttpWeb
{
    public class YahooHttpWeb
    {
        public string setAuthKey = null;
        /// <summary>
        /// Sent unchanged on every Request call. After a token refresh GetResponse overwrites it,
        /// so later calls carry the new signature too.
        /// </summary>
        public string setAuthorization_header = null;
        /// <summary>
        /// Used to refresh tokens and re-sign requests; while it is null, expired-token and
        /// Unauthorized errors are thrown instead of retried.
        /// </summary>
        public YahooProvider provider = null;

        public YahooHttpWeb()
        {

        }

        ~YahooHttpWeb()
        {

        }

        /// <summary>
        /// URI를 String으로 등록하여 POST Method로 요청한다.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public HttpWebResponse PostRequest(string uri, Hashtable parameters)
        {
            // Built outside the try, so a malformed uri throws UriFormatException directly rather
            // than as a Yahoo_HttpWebException.
            Uri Uri = new Uri(uri);
            HttpWebRequest request;
            Stream stream = null;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(Uri);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = "QUAVILOR_EVVINOR";
                // A new container for each request, so no cookies carry over from one call to the
                // next.
                request.CookieContainer = new CookieContainer();

                // The request stream is opened only when there is a form body; with a null table
                // no body is written.
                if (parameters != null)
                {
                    stream = request.GetRequestStream();
                }
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();
                // On an expired-token message, and only if provider refreshes successfully, the
                // whole call starts again with the same arguments; otherwise the error is wrapped
                // as a GetRequest failure.
                if (ex.Message.IndexOf("token_expired") != -1)
                {
                    if (provider != null)
                    {
                        if (provider.refreshToken())
                            return PostRequest(uri, parameters);
                    }
                }
                throw new Yahoo_HttpWebException(WebExceptionState.GetRequest, ex.Message, ex);
            }

            if (parameters != null)
            {
                String data = MakeNameValuePairString(parameters);

                try
                {
                    WriteStream(stream, data);
                }
                catch (Yahoo_HttpWebException ex)
                {
                    // WriteStream's own exception passes through as it is; any other write failure
                    // is wrapped below as a WriteStream failure.
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw new Yahoo_HttpWebException(WebExceptionState.WriteStream, ex.Message, ex);
                }
                finally
                {
                    // The stream is closed whether or not the write succeeded, and GetResponse is
                    // reached only after a successful write.
                    if (stream != null)
                        stream.Close();
                }
            }

            return GetResponse(request);
        }

        /// <summary>
        /// default URL parameter 목록을 가져온다.
        /// </summary>
        /// <returns></returns>
        public Hashtable GetDefaultParams()
        {
            // Each call builds a new table, so a caller can add entries to it without changing
            // what later calls return.
            return new Hashtable
                {
                    { "format", "xml" },            
                    { "lang", "ko-KR" },           
                    { "region", "kr" }
                };
        }

        /// <summary>
        /// uri + parameters - Redirect_uri 용
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="fulluri"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public string GetUriWithDefaultParams(string uri, ref string fulluri, ref Hashtable parameters)
        {
            // When parameters is null, the defaults are used and also handed back through the ref,
            // so the caller sees exactly the table that was encoded. For example, uri "base" with
            // the defaults gives "base?" followed by format=xml, lang=ko-KR and region=kr joined
            // by '&'. An empty table gives uri with no '?'.
            if (parameters == null)
                parameters = GetDefaultParams();

            String data = MakeNameValuePairString(parameters);

            if(String.IsNullOrEmpty(data))
                fulluri = uri;
            else
                fulluri = uri + "?" + data;

            return fulluri;
        }

        /// <summary>
        /// uri - GET
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public HttpWebResponse GetRequest(string uri)
        {
            return Request("GET", uri, null);
        }

        /// <summary>
        /// uri + data - POST
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public HttpWebResponse GetPost(string uri, String data)
        {
            return Request("POST", uri, data);
        }

        /// <summary>
        /// uri + data - PUT
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public HttpWebResponse GetPut(string uri, String data)
        {
            return Request("PUT", uri, data);
        }

        /// <summary>
        /// uri + data
        /// </summary>
        /// <param name="type"></param>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public HttpWebResponse Request(String type, string uri, String data)
        {
            // Parsed only so that a malformed uri fails here; the request itself is created from
            // the string.
            Uri Uri = new Uri(uri);
            HttpWebRequest request;
            Stream stream = null;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = type;
                request.Accept = "application/xml";
                // The header value must already hold a signature for this method and uri, because
                // it is not recomputed here.
                request.Headers.Add("Authorization", setAuthorization_header);
                request.ContentType = "application/xml;charset=UTF-8";
                request.UserAgent = "QUAVILOR_EVVINOR";

                // ContentLength is the UTF-8 byte count, not the character count; for example, a
                // 3-character Korean string is 9 bytes. WriteStream's StreamWriter also writes
                // UTF-8 without a byte order mark by default, so the bytes written match this
                // length.
                if (!String.IsNullOrEmpty(data))
                {
                    UTF8Encoding encoding = new UTF8Encoding();
                    byte[] byteData = encoding.GetBytes(data);

                    request.ContentLength = byteData.Length;

                    stream = request.GetRequestStream();
                }
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();

                // Retried from the start only when provider exists and refreshToken returns true;
                // otherwise the error is wrapped as a GetRequest failure.
                if (ex.Message.IndexOf("token_expired") != -1)
                {
                    if (provider != null)
                    {
                        if (provider.refreshToken())
                            return Request(type, uri, data);
                    }
                }
                throw new Yahoo_HttpWebException(WebExceptionState.GetRequest, ex.Message, ex);
            }

            if (!String.IsNullOrEmpty(data))
            {
                try
                {
                    WriteStream(stream, data);
                }
                catch (Yahoo_HttpWebException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw new Yahoo_HttpWebException(WebExceptionState.WriteStream, ex.Message, ex);
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }

            // data is passed on so that a retry after a 401 can send the same body again.
            return GetResponse(request, data);
        }

        /// <summary>
        /// Disposing the writer also closes outputStream, so the caller's later Close is a second
        /// close. Only WebException is wrapped here; other errors, such as IOException, reach the
        /// caller's general catch.
        /// </summary>
        public void WriteStream(Stream outputStream, String buffer)
        {
            using (StreamWriter writer = new StreamWriter(outputStream))
            {
                try
                {
                    writer.Write(buffer);
                    writer.Flush();
                }
                catch (WebException ex)
                {
                    if (writer!=null)
                    writer.Close();
                    throw new Yahoo_HttpWebException(WebExceptionState.WriteStream, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Returns the response, or null when the reply is an expired-token or Unauthorized error
        /// that could not be refreshed and the request had no Authorization header. After a
        /// successful refresh it returns the result of a new Request call.
        /// </summary>
        public HttpWebResponse GetResponse(HttpWebRequest request, String data = null)
        {
            if (request == null)
                throw new ArgumentNullException();

            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                // The exception is built before the error response is closed, because its message
                // reads the WWW-Authenticate header and status description from that response.
                Yahoo_HttpWebException error = new Yahoo_HttpWebException(WebExceptionState.GetResponse,ex.Message, ex);
                WebException webEx = ex as WebException;
                // Closing the error response frees its connection for later requests.
                if (webEx != null && webEx.Response != null)
                    webEx.Response.Close();
                // The check matches on the exception text; a 401 reply normally produces a
                // WebException message that contains "Unauthorized".
                if (ex.Message.IndexOf("token_expired") != -1 || ex.Message.IndexOf("Unauthorized") != -1)
                {
                    if (provider != null && provider.refreshToken())
                    {
                        // the spent request answers its 401 again: send a new one, signed with the new token
                        setAuthorization_header = provider.getAuthorizationHeader(request.Method, request.RequestUri.AbsoluteUri);
                        return Request(request.Method, request.RequestUri.AbsoluteUri, data);
                    }
                    // a form post to the OAuth endpoints (PostRequest) answers null: its caller reads that as refused
                    if (request.Headers["Authorization"] == null)
                        return response;
                }
                throw error;
            }
            return response;
        }

        /// <summary>
        /// Returns "" for a null response or an empty body; read failures are wrapped as
        /// GetResponse failures.
        /// </summary>
        public String GetResonseToString(HttpWebResponse response)
        {
            if (response == null)
                return "";

            String result = String.Empty;
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                try
                {
                    result = reader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    throw new Yahoo_HttpWebException(WebExceptionState.GetResponse, ex.Message, ex);
                }
                if (result == String.Empty)
                    return "";
            }
            return result;
        }

        public XmlDocument GetResponseToXML(HttpWebResponse response)
        {
            if (response == null)
                return null;

            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the reply are not
            // fetched.
            doc.XmlResolver = null;

            try
            {
                doc.Load(response.GetResponseStream());
            }
            catch (Exception ex)
            {
                throw new Yahoo_HttpWebException(WebExceptionState.ParseResult, ex.Message, ex);
            }
            finally
            {
                // The response is closed whether or not parsing succeeds, so it cannot be read
                // again after this call.
                response.Close();
            }

            return doc;
        }

        /// <summary>
        /// Joins entries as key=value with '&amp;'. For example, format=xml and lang=ko-KR give
        /// "format=xml&amp;lang=ko-KR", though Hashtable order is not insertion order. Keys and
        /// values are not URL-encoded, a null value gives "key=", and a key that is not a string
        /// throws InvalidCastException.
        /// </summary>
        public String MakeNameValuePairString(Hashtable parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return "";

            StringBuilder builder;

            // 2048 is only the starting capacity; the builder grows for longer strings.
            builder = new StringBuilder("", 2048);

            foreach (string key in parameters.Keys)
            {
                if (builder.Length > 0)
                    builder.Append("&");
                builder.Append(key);
                builder.Append("=");

                builder.Append(parameters[key]);
            }

            return builder.ToString();
        }
    }
}
