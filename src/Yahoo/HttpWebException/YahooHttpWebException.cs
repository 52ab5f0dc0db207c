/*
 * Exception types for the Yahoo HTTP layer and for Flickr API errors. Yahoo_HttpWebException
 * records the stage that failed and builds its message from the inner WebException's HTTP response
 * when there is one, otherwise from a prefix for that stage. ResponseError is an XML-serializable
 * pair of code and message, and FlickrApiException copies it into its Code and Verbose properties.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO;


namespace Evvinor.Plugin.SyncProviderLib.Yahoo.HttpWebException
{
    /// <summary>
    /// FileStream, GetRequest and TokenExpired have no case in GetMessage, so they keep the
    /// auxiliary message unchanged.
    /// </summary>
    internal enum WebExceptionState
    {
        WriteStream,
        FileStream,
        GetRequest,
        GetResponse,
        ParseResult,
        TokenExpired,
        Etc,
    }
    
    internal class Yahoo_HttpWebException : Exception
    {
        /// <summary>
        /// The message is computed in the base-constructor call, before State is assigned, which is
        /// why GetMessage is static and takes state as an argument.
        /// </summary>
        public Yahoo_HttpWebException(WebExceptionState state, string auxMessage, Exception inner)
                   : base(Yahoo_HttpWebException.GetMessage(state, auxMessage, inner), inner)
        {
            this.State = state;
        }

        public WebExceptionState State { get; set; }

        private static string GetMessage(WebExceptionState state, string auxMessage, Exception ex)
        {
            String message = String.Empty;

            // An HTTP error response takes priority over the stage, and the message always uses
            // the GetResponse prefix. It prefers the first WWW-Authenticate value over the status
            // description, so even a WriteStream failure carrying a 401 with that header reads
            // "ToWeb GetResponse Fail : ...".
            WebException webex = ex as WebException;
            if (webex != null)
            {
                HttpWebResponse httpResponse = (HttpWebResponse)webex.Response;
                 if (httpResponse != null)
                 {
                     String[] errorHeaderArray = webex.Response.Headers.GetValues("WWW-Authenticate");
                     if (errorHeaderArray != null && !String.IsNullOrEmpty(errorHeaderArray[0]))
                     {
                        message = String.Format("ToWeb GetResponse Fail : {0}, detailed : {1}", auxMessage, errorHeaderArray[0]);
                        return message;
                     }
                     message = String.Format("ToWeb GetResponse Fail : {0}, detailed : {1}", auxMessage, httpResponse.StatusDescription);
                     return message;
                 }
            }

            switch (state)
            {
                case WebExceptionState.WriteStream:
                    message = String.Format("ToWeb WriteStream Fail : {0}", auxMessage);
                    break;
                case WebExceptionState.GetResponse:
                    message = String.Format("ToWeb GetResponse Fail : {0}", auxMessage);
                    break;
                case WebExceptionState.ParseResult:
                    message = String.Format("ToWeb ParseResult Fail : {0}", auxMessage);
                    break;
                case WebExceptionState.Etc:
                    message = String.Format("ToWeb Fail : {0}", auxMessage);
                    break;
                default:
                    message = auxMessage;
                    break;
            }

            return message;
        }
    }

    /// <summary>
    /// XmlSerializer binds Code and Message to the unqualified "code" and "msg" attributes, and it
    /// needs the parameterless constructor.
    /// </summary>
    [Serializable]
    public class ResponseError
    {

        [XmlAttribute("code", Form = XmlSchemaForm.Unqualified)]
        public int Code;

        [XmlAttribute("msg", Form = XmlSchemaForm.Unqualified)]
        public string Message;

        public ResponseError()
        {
        }

        public ResponseError(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }

    /// <summary>
    /// The constructors are internal, so only this assembly can create it directly.
    /// </summary>
    [Serializable()]
    public class FlickrException : System.Exception
    {
        internal FlickrException()
            : base()
        {
        }

        internal FlickrException(string message)
            : base(message)
        {
        }

        internal FlickrException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class FlickrApiException : FlickrException
    {
        private int _code;
        private string _message = String.Empty;

        public FlickrApiException(int code, string message)
            : base()
        {
            _code = code;
            _message = message;
        }

        internal FlickrApiException(ResponseError error)
            : base()
        {
            _code = error.Code;
            _message = error.Message;
        }

        public int Code
        {
            get { return _code; }
        }

        public string Verbose
        {
            get { return _message; }
        }

        /// <summary>
        /// Combines the text and the code; for example, code 5 with "bad" gives "bad (5)", while
        /// Verbose returns only the text.
        /// </summary>
        public override string Message
        {
            get { return _message + " (" + _code + ")"; }
        }
    }
}
