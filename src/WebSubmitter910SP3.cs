/*
 * Gathers named parameters, where each name can hold several values, and turns them into a
 * URL-encoded string. Submit sends that string in the URL for GET or as a UTF-8 form body for
 * POST. Cookies that WinINet holds for the URL are added to the request. It returns the response
 * body, or the exception's message if anything fails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using System.Web;

namespace TalviVo
{
    /// <summary>
    /// Encapsulates HttpWebRequest class and provides simple methods to construct a query string
    /// and submit the request to an HTTP server.
    /// </summary>
    class WebSubmitter910SP3
    {
        #region Extern declerations
        /// <summary>
        /// WinINet call that reads the cookies stored for a URL into a caller-supplied buffer;
        /// dataSize passes the buffer's size in and returns a size out.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private extern static bool InternetGetCookie(
             string url,
             string name,
             StringBuilder data,
             ref int dataSize);
        #endregion
        private static readonly ILog logfile =
            LogManager.GetLogger(typeof(WebSubmitter910SP3));

        #region POST flag
        /// <summary>
        /// POST content type.
        /// </summary>
        public const string POST_CONTENT_TYPE = "application/x-www-form-urlencoded";

        /// <summary>
        /// Indicates which web method to use.
        /// </summary>
        public enum SubmitType { GET, POST };
        #endregion

        #region members
        private string url;
        private string baseUrl;
        /// <summary>
        /// Each name maps to every value added under it, and GetParamData writes one name=value
        /// pair for each value.
        /// </summary>
        private Dictionary<string, List<object>> items = new Dictionary<string, List<object>>();
        /// <summary>
        /// POST is the default unless a constructor or the Type property sets GET.
        /// </summary>
        private SubmitType type = SubmitType.POST;
        #endregion

        #region ctor
        public WebSubmitter910SP3()
        {
        }

        public WebSubmitter910SP3(string url) : this()
        {
            this.url = url;
        }

        /// <summary>
        /// A single slash is inserted only when baseUrl lacks one, so "app" with "page" gives
        /// "app/page". baseUrl is kept as well, for the cookie path.
        /// </summary>
        public WebSubmitter910SP3(string baseUrl, string url) : this()
        {
            this.baseUrl = baseUrl;
            this.url = baseUrl + (baseUrl.EndsWith("/") ? "" : "/") + url;
        }

        public WebSubmitter910SP3(string url, SubmitType type) : this(url)
        {
            this.type = type;
        }

        /// <summary>
        /// Each value list is copied, so adding to or removing from the copy leaves the origin's
        /// lists unchanged.
        /// </summary>
        public WebSubmitter910SP3(WebSubmitter910SP3 origin)
        {
            this.url = origin.url;
            this.baseUrl = origin.baseUrl;
            this.type = origin.type;
            this.items = new Dictionary<string, List<object>>();
            foreach (KeyValuePair<string, List<object>> pair in origin.items)
            {
                this.items.Add(pair.Key, new List<object>(pair.Value));
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// The remote HTTP server URL.
        /// </summary>
        public string URL
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// Returns or sets the HTTP request method.
        /// </summary>
        public SubmitType Type
        {
            get { return type; }
            set { type = value; }
        }

        #endregion

        #region Manipulate members        
        /// <summary>
        /// Removes all items
        /// </summary>
        public void ClearItems()
        {
            this.items.Clear();
        }

        /// <summary>
        /// Adds(appends if item already exists) an item into the query string.
        /// </summary>
        /// <param name="name">Item name/key.</param>
        /// <param name="value">Item content/value.</param>
        public void AddItem(string name, object value)
        {
            // Null values are ignored and no key is created for them. Strings are added whole,
            // since they are not ICollection.
            if (value != null)
            {
                if (!items.ContainsKey(name))
                {
                    items.Add(name, new List<object>());
                }
                if (value is System.Collections.IDictionary)
                {
                    foreach (System.Collections.DictionaryEntry entry in value as System.Collections.IDictionary)
                    {
                        // A dictionary entry becomes one "key=value" string; when encoded, its '='
                        // is escaped, so it stays a single parameter value.
                        items[name].Add(entry.Key.ToString() + "=" + entry.Value.ToString());
                    }
                }
                else if (value is System.Collections.ICollection)
                {
                    // A collection is spread out into separate values, so AddItem("a", new[] {1,
                    // 2}) later gives "a=1&a=2".
                    foreach (object entry in value as System.Collections.ICollection)
                    {
                        items[name].Add(entry);
                    }
                }
                else
                {
                    items[name].Add(value);
                }
            }
        }

        /// <summary>
        /// Removes a specific item with name 'name'.
        /// </summary>
        /// <param name="name">Item name/key.</param>
        /// <returns>Remove operation result.</returns>
        public bool RemoveItem(string name)
        {
            return items.Remove(name);
        }
        #endregion

        #region Post writing helpers
        public byte[] GetPostBytes()
        {
            // GetBytes writes no byte-order mark, so the body holds only the encoded parameter
            // string.
            UTF8Encoding utf8 = new UTF8Encoding();
            return utf8.GetBytes(GetParamData());
        }

        private string RetrieveIECookiesForUrl(string url)
        {
            // The first try uses a buffer of 256 characters.
            StringBuilder sb = new StringBuilder(new string(' ', 256), 256);
            int buflen = sb.Length;

            // When the first call fails, buflen holds the size the call reported, and the call is
            // repeated with a buffer of that size; a negative size gives an empty string.
            if (!InternetGetCookie(url, null, sb, ref buflen))
            {
                if (buflen < 0)
                {
                    return string.Empty;
                }

                sb = new StringBuilder(buflen);
                InternetGetCookie(url, null, sb, ref buflen);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Copies the browser's saved cookies for the URL into the request, scoped to the host and
        /// to the path of baseUrl or "/".
        /// </summary>
        private CookieContainer GetCookieContainerForUrl()
        {
            Uri uri = new Uri(url);
            CookieContainer cookies = new CookieContainer();

            //retrieve current IE cookies for the url
            string cookieString = RetrieveIECookiesForUrl(uri.AbsoluteUri);

            // Pairs are split on ';'. An entry with no '=', or with '=' as its first character, is
            // skipped. The name is trimmed and the value kept as it is, so " sid=abc" becomes name
            // "sid" and value "abc". If a cookie cannot be created, the error is logged and only
            // that cookie is skipped.
            if (cookieString.Length > 0)
            {
                //separate the multiple cookieX=cookieValueX elements
                string[] setCookies = cookieString.Split(';');

                foreach (string value in setCookies)
                {
                    try
                    {
                        int index = value.IndexOf('=');
                        if (index > 0)
                        {
                            string cookieName = value.Substring(0, index).Trim();
                            string cookieValue = value.Substring(index + 1);
                            Cookie cookie = new Cookie(cookieName, cookieValue,
                                baseUrl != null ? new Uri(baseUrl).AbsolutePath : "/", uri.Host);
                            cookies.Add(cookie);
                        }
                    }
                    catch (Exception e)
                    {
                        WebSubmitter910SP3.logfile.Error("Error creating cookie container", e);
                    }
                }
            }

            return cookies;
        }
        #endregion

        #region Request functions
        private HttpWebRequest GetHttpWebRequest()
        {
            HttpWebRequest request = null;
            if (Type == SubmitType.POST)
            {
                Uri uri = new Uri(url);
                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = POST_CONTENT_TYPE;
            }
            else
            {
                string parameters = GetParamData();
                // For GET the parameters go after '?', which is added even when there are no
                // parameters.
                Uri uri = new Uri(url + "?" + parameters);
                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
            }

            // Cookies and ContentLength are set before GetRequestStream, because the request's
            // headers can no longer be changed once its stream is open.
            request.CookieContainer = GetCookieContainerForUrl();
            if (Type == SubmitType.POST)
            {
                byte[] bytes = GetPostBytes();
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// The response body is read as UTF-8. Any failure while building, sending or reading the
        /// request is logged, and the exception's message is returned in place of a body.
        /// </summary>
        public string Submit()
        {
            string result = string.Empty;
            try
            {
                HttpWebRequest request = GetHttpWebRequest();

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logfile.Error("Error while submitting", e);
                result = e.Message;
            }
            return result;
        }
        #endregion
   
        /// <summary>
        /// Writes one pair for each stored value, joined with '&amp;'; names are written as they
        /// are and values are URL-encoded. For example, Recur = [1] and Desc = ["a b"] give
        /// "Recur=1&amp;Desc=a+b".
        /// </summary>
        public string GetParamData()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, List<object>> pair in items)
            {
                foreach (object item in pair.Value)
                {
                    EncodeParam(ref sb, pair.Key, item.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The ref parameter lets a null buffer be replaced with a new one; '&amp;' goes before
        /// every pair except the first.
        /// </summary>
        private void EncodeParam(ref StringBuilder buf, string name, string value)
        {
            if (buf == null)
            {
                buf = new StringBuilder();
            }
            if (buf.Length != 0)
            {
                buf.Append("&");
            }
            buf.Append(name).Append("=").Append(HttpUtility.UrlEncode(value));
        }
    }
}
