/*
 * Collects named, possibly multi-valued parameters and turns them into URL-encoded form data. The
 * data is either handed out as a string or UTF-8 bytes, or sent by Submit. Submit builds an
 * HttpWebRequest that carries the parameters as a GET query or a POST body. It attaches cookies
 * read from the WinINet cookie store for the target URL, then returns the response body read as
 * UTF-8. Any failure during the request returns the exception message instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Collections;
using System.IO;
using System.Web;
using log4net;
using System.Runtime.InteropServices;

namespace TalviVo
{
  internal class WebSubmitter910SP2
  {
    private static readonly ILog logfile =
      LogManager.GetLogger(typeof(WebSubmitter910SP2));

    #region Public Consts
    public const string POST_CONTENT_TYPE = "application/x-www-form-urlencoded";
    #endregion

    #region Internal Enums
    public enum SubmitType
    {
      GET,
      POST
    }
    #endregion

    #region Private Members
    private string url;
    private string baseUrl;
    /// <summary>
    /// Each name maps to a list of values, and every value becomes its own name=value pair, so one
    /// name can repeat in the output.
    /// </summary>
    private Dictionary<string, List<object>> items =
      new Dictionary<string, List<object>>();
    private SubmitType type = SubmitType.POST;
    #endregion

    #region C-tors
    public WebSubmitter910SP2()
    { }

    public WebSubmitter910SP2(string url) :
      this()
    {
      this.url = url;
    }

    public WebSubmitter910SP2(string baseUrl, string url) :
      this()
    {
      this.baseUrl = baseUrl;
      this.url = baseUrl + (baseUrl.EndsWith("/") ? "" : "/") + url;
    }

    public WebSubmitter910SP2(string url, SubmitType type) :
      this(url)
    {
      this.type = type;
    }

    /// <summary>
    /// The value lists are copied, so adding items to either submitter does not change the other's
    /// parameters. The value objects themselves are shared.
    /// </summary>
    public WebSubmitter910SP2(WebSubmitter910SP2 origin)
    {
      url = origin.url;
      baseUrl = origin.baseUrl;
      type = origin.type;
      items = new Dictionary<string, List<object>>();
      foreach (var kvp in origin.items)
      {
        items.Add(kvp.Key, new List<object>(kvp.Value));
      }
    }
    #endregion

    #region Properties
    public string URL
    {
      get { return url; }
      set { url = value; }
    }

    public SubmitType Type
    {
      get { return type; }
      set { type = value; }
    }
    #endregion

    #region Public Methods
    public void ClearItems()
    {
      items.Clear();
    }

    public void AddItem(string name, object value)
    {
      // A null value is dropped without creating the name's list. A non-null empty collection
      // creates an empty list that yields no pairs.
      if (value != null)
      {
        if (!items.ContainsKey(name))
          items.Add(name, new List<object>());

        if (value is IDictionary)
        {
          // Each entry is flattened to a "key=value" string. For example, {a:1} under name m later
          // encodes to "m=a%3d1".
          IDictionary dictionary = (IDictionary)value;  // no typing
          foreach (DictionaryEntry de in dictionary)
          {
            items[name].Add(de.Key.ToString() + "=" + de.Value.ToString());
          }
        }
        else if (value is ICollection)
        {
          // A string is not an ICollection, so it is added whole rather than character by
          // character.
          ICollection collection = (ICollection)value;  // no typing
          foreach (object item in collection)
            items[name].Add(item);
        }
        else
        {
          items[name].Add(value);
        }
      }
    }

    public bool RemoveItem(string name)
    {
      return items.Remove(name);
    }

    /// <summary>
    /// Turns the data provided into POST buffer (URI escaped name-value pairs
    /// separated by '&' symbol
    /// </summary>
    /// <returns></returns>
    public Byte[] GetPostBytes()
    {
      UTF8Encoding encoding = new UTF8Encoding();
      // The bytes are exactly the UTF-8 form of GetParamData, so the body matches that string.
      return encoding.GetBytes(GetParamData());
    }

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool InternetGetCookie(
        string url, string name, StringBuilder data, ref int dataSize);

    private string RetrieveIECookiesForUrl(string url)
    {
      // Starts with a 256-character buffer. If the first call fails with a non-negative size, it
      // retries with a buffer of the size that call reported. A negative size yields an empty
      // string.
      StringBuilder data = new StringBuilder(new string(' ', 256), 256);
      int dataSize = data.Length;
      if (!InternetGetCookie(url, null, data, ref dataSize))
      {
        if (dataSize < 0)
        {
          return string.Empty;
        }

        data = new StringBuilder(dataSize);
        InternetGetCookie(url, null, data, ref dataSize);
      }

      return data.ToString();
    }

    private CookieContainer GetCookieContainerForUrl()
    {
      Uri theUrl = new Uri(url);
      CookieContainer cookies = new CookieContainer();

      // Determine the cookies for this Uri and copy them to our 
      // CookieContainer instance
      string cookieData = RetrieveIECookiesForUrl(theUrl.AbsoluteUri);
      if (cookieData.Length > 0)
      {
        // Splits a string like "a=1; b=2" into cookies a="1" and b="2". Names are trimmed but
        // values are not. Entries without '=' or starting with '=' are skipped. The per-entry try
        // means one bad cookie does not drop the rest.
        string[] values = cookieData.Split(';');
        foreach (string onevalue in values)
        {
          try
          {
            int equalityPos = onevalue.IndexOf('=');
            if (equalityPos > 0)
            {
              string name = onevalue.Substring(0, equalityPos).Trim();
              string value = onevalue.Substring(equalityPos + 1);
              // The cookie path is the path of baseUrl when it is set, otherwise "/". The domain
              // is the request host.
              cookies.Add(new Cookie(name, value, baseUrl != null ? new Uri(baseUrl).AbsolutePath : "/", theUrl.Host));
            }
          }
          catch (Exception ex)
          {
            logfile.Error("Error creating cookie container", ex);
          }
        }
      }

      return cookies;
    }

    /// <summary>
    /// creates the WebRequest to be used for submission
    /// </summary>
    /// <returns></returns>
    private HttpWebRequest GetHttpWebRequest()
    {
      HttpWebRequest submit = null;

      if (Type == SubmitType.POST)
      {
        Uri uri = new Uri(url);
        submit = (HttpWebRequest)WebRequest.Create(uri);
        submit.Method = "POST";
        submit.ContentType = POST_CONTENT_TYPE;
      }
      else
      {
        string parameters = GetParamData();
        // With no parameters, the URL still ends in "?".
        Uri uri = new Uri(url + "?" + parameters);
        submit = (HttpWebRequest)WebRequest.Create(uri);
        submit.Method = "GET";
      }

      // Must be set before GetRequestStream, because HttpWebRequest rejects property changes once
      // the request has started.
      submit.CookieContainer = GetCookieContainerForUrl();

      if (Type == SubmitType.POST)
      {
        Byte[] post_bytes = GetPostBytes();
        submit.ContentLength = post_bytes.Length;

        using (Stream request = submit.GetRequestStream())
        {
          request.Write(post_bytes, 0, post_bytes.Length);
        }
      }

      return submit;
    }

    /// <summary>
    /// Submits the request (POST or GET)
    /// </summary>
    /// <returns></returns>
    public string Submit()
    {
      string ret = string.Empty;

      try
      {
        HttpWebRequest submit = GetHttpWebRequest();
        using (HttpWebResponse response = (HttpWebResponse)submit.GetResponse())
        {
          using (Stream stream = response.GetResponseStream())
          {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
              ret = reader.ReadToEnd();
            }
          }
        }
      }
      catch (Exception ex)
      {
        logfile.Error("Error while submitting", ex);
        // The error text takes the place of the body, so the return value is always a string.
        ret = ex.Message;
      }

      return ret;
    }

    /// <summary>
    /// Returns the current parameters as URI escaped name-value pairs
    /// separated by '&' symbol
    /// </summary>
    /// <returns></returns>
    public string GetParamData()
    {
      StringBuilder sb = new StringBuilder();
      // Example: items a:[1,2], b:["x y"] give "a=1&a=2&b=x+y". No items give "".
      foreach (var kvp in items)
      {
        foreach (var v in kvp.Value)
        {
          EncodeParam(ref sb, kvp.Key, v.ToString());
        }
      }

      return sb.ToString();
    }

    private void EncodeParam(ref StringBuilder buf, string name, string value)
    {
      if (buf == null)
        buf = new StringBuilder();

      if (0 != buf.Length)
        buf.Append("&");

      // Only the value is URL-encoded. The name is appended as given. The "&" separator is added
      // only once the buffer holds a pair.
      buf.Append(name).Append('=').Append(HttpUtility.UrlEncode(value));
    }
    #endregion
  }
}
