using System;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

///////////////////////////////////////////////////////////////////////
//
// WebSubmitter
// 
// This helper SubClass submits a form to a request of our choosing.
// The Submitter supports POST and GET operations and can send
// back cookies based on the request URL.
//
// The class lets you build up parameters which are then used
// to submitt values to the server. Parameters are added with AddItem.
// Keys are the form variable names, and values are objects that are
// converted into string variables. Alternately a dictionary of key value
// pairs or a collection of values can be passed in and all of them are
// written to the buffer.
//
///////////////////////////////////////////////////////////////////////


namespace TalviVo {
	internal class WebSubmitter920RU5
	{
	
		static private readonly log4net.ILog logfile = log4net.LogManager.GetLogger(typeof(WebSubmitter920RU5));
	
		public const string POST_CONTENT_TYPE = "application/x-www-form-urlencoded";
	
		[DllImport("wininet.dll", SetLastError=true, CharSet=CharSet.Auto)]
		private static extern bool InternetGetCookie(string url, string name, StringBuilder data, ref int dataSize);
		
		private Dictionary<string, List<object>> items = new Dictionary<string, List<object>>();
		private SubmitType type = SubmitType.POST;
		private string url;
		private string baseUrl;

		/// <summary>
		/// POST or GET.
		/// </summary>
		public enum SubmitType {
			GET,
			POST 
		}


		public WebSubmitter920RU5()
		{}
		public WebSubmitter920RU5(string url)
		{
			this.url = url;
		}
		public WebSubmitter920RU5(string baseUrl, string url)
		{
			this.baseUrl = baseUrl;
			this.url = baseUrl + (baseUrl.EndsWith("/")?"":"/") + url;
		}
		
		public WebSubmitter920RU5(string url, SubmitType type)
		: this(url)
		{
			this.type = type;
		}
		public WebSubmitter920RU5(WebSubmitter920RU5 origin)
		{
			this.url = origin.url;
			this.baseUrl = origin.baseUrl;
			this.type = origin.type;
			// Each value list is copied, so adding to either submitter does not change the other.
			// The stored objects themselves are shared.
			this.items = new Dictionary<string, List<object>>();
			foreach (KeyValuePair<string, List<object>> pair in origin.items)
				this.items.Add(pair.Key, new List<object>(pair.Value));
		}

		public string URL {
			get { return this.url; }
			set { this.url = value;}
		}
		public SubmitType Type {
			get { return this.type;}
			set { this.type = value;}
		}
	
		/// <summary>
		/// Clears the post and querystring buffers
		/// </summary>
		public void ClearItems()
		{
			this.items.Clear();
		}

		/// <summary>
		/// Adds a single key and value pair to the form submission's data set.
		/// </summary>
		/// <param name="name">
		/// Name of the key or the http field.
		/// </param>
		/// <param name="value">
		/// Value to add. The system calls ToString() on the object
		/// to convert it into a string value.
		///
		/// If value is a dictionary a separate name value pair is generated for each value.
		/// If value is a collection each element is added as a value under the same name.
		/// </param>
		public void AddItem(string name, object value)
		{
			// A null value is dropped, and its name is not registered either.
			if (value == null)
				return;

			if (!this.items.ContainsKey(name))
				this.items.Add(name, new List<object>());
			
			// A dictionary is checked before ICollection because every IDictionary is also an
			// ICollection. Otherwise its DictionaryEntry items would be stored and sent as their
			// ToString text.
			var collection = value as System.Collections.IDictionary;
			if (collection != null)
			{
				foreach (System.Collections.DictionaryEntry item in collection)
					this.items[name].Add(item.Key.ToString() + "=" + item.Value.ToString());
				return;
			}
			var listCollection = value as System.Collections.ICollection;
			if (listCollection != null)
			{
				foreach (object item in listCollection)
					this.items[name].Add(item);
			}
			else
				this.items[name].Add(value);
		}
	
		/// <summary>
		/// Removes a single item
		/// </summary>
		/// <param name="name"></param>
		public bool RemoveItem(string name)
		{
			return this.items.Remove(name);
		}


		/// <summary>
		/// Returns a byte array that holds the post buffer.
		/// write this array into the Request.GetRequestStream().
		/// </summary>
		/// <returns></returns>
		public byte[] GetPostBytes()
		{	
			UTF8Encoding Enc = new UTF8Encoding();
			// The UTF8Encoding() constructor writes no byte order mark, so the body starts
			// directly with the first field.
			return Enc.GetBytes(this.GetParamData());
		}
		
        /// <summary>
        /// retrieve any cookies for the given URL from IE's cookie cache
        /// </summary>
        /// <param name="url">url of the cookies to retrieve</param>
        /// <returns></returns>
        private string RetrieveIECookiesForUrl(string url)
        {
        	StringBuilder buffer = new StringBuilder(new string(' ',256), 256);
			int outBufferLength = buffer.Length;
			
            if (!InternetGetCookie(url, null, buffer, ref outBufferLength)) 
            {
                // On failure, outBufferLength holds the size the call needs. A negative value is
                // treated as having no cookies for this address.
                if (outBufferLength < 0) 
                {
                    return string.Empty;
                }
                // The retry uses a buffer of the size reported by the failed call. Its result is
                // not checked, so a second failure returns whatever the buffer holds.
                buffer = new StringBuilder(outBufferLength);
                InternetGetCookie(url, null, buffer, ref outBufferLength);
            }
            return buffer.ToString();
        }
        
        /// <summary>
        /// read IE's cookie for the submit url and make a CookieContainer for the HttpWebReqyest
        /// </summary>
        /// <returns></returns>
        private CookieContainer GetCookieContainerForUrl()
        {
        	Uri modUri = new Uri(this.url);
            CookieContainer cookieCont = new CookieContainer();            

            string cookies = RetrieveIECookiesForUrl(modUri.AbsoluteUri);
            if (cookies.Length > 0) 
            {
            	foreach (string cookpair in cookies.Split(new char[]{';'}))
                {
                    try
                    {
	                    int pos = cookpair.IndexOf('=');
	                    // pos > 0 skips parts with no '=' and parts that start with '='. Names are
	                    // trimmed because parts after a ';' start with a space; values are left
	                    // untouched.
	                    if (pos > 0) 
	                    {
	                        string cookname = cookpair.Substring(0, pos).Trim();
	                        string cookvalue = cookpair.Substring(pos+1);
	                        
	                        // Each cookie gets the path of baseUrl, or "/" when no base was given,
	                        // and the request host as its domain. A pair that Cookie or the
	                        // container rejects is logged and skipped, so the other cookies still
	                        // go out.
	                        cookieCont.Add(new Cookie(cookname, cookvalue, this.baseUrl != null ? new Uri(this.baseUrl).AbsolutePath : "/", modUri.Host));
	                    }
                    }catch(Exception ex)
                    {
                    	logfile.Error("Error creating cookie container", ex);
                    }
                }
            }
            return  cookieCont;
        }

		/// <summary>
		/// Returns an HttpWebRequest set up with the POST buffer
		/// or the QueryString depending on the method
		/// that has been chosen.
		/// </summary>
		/// <returns></returns>
		private HttpWebRequest GetHttpWebRequest()
		{
			HttpWebRequest Http = null;
		
			// *** FORM Http POST Operation
			if (this.Type == SubmitType.POST)
			{
				Uri oUri = new Uri(this.url);
				Http = (HttpWebRequest)WebRequest.Create(oUri);
				Http.Method = "POST";
				Http.ContentType = POST_CONTENT_TYPE;
			}
			else // *** GET or FORM GET Operation
			{
				string parameters = this.GetParamData();			
				// The query string is built from the current items on every call. With no items
				// the URL ends in a bare "?".
				Uri oUri = new Uri(this.url + "?" + parameters);
				Http = (HttpWebRequest)WebRequest.Create(oUri);
				Http.Method = "GET";                
			}
            
            // send the cookies from IE along to the server
            Http.CookieContainer = this.GetCookieContainerForUrl();
            
			// *** Handle providing POST data - no data is possible and perfectly legal
			if (this.Type == SubmitType.POST)
			{
				byte[] lcPostData = this.GetPostBytes();
				
				// ContentLength must be set before GetRequestStream. Zero bytes is allowed, so a
				// POST with no items still goes out.
				Http.ContentLength = lcPostData.Length;
				using (Stream Stream = Http.GetRequestStream())
				{
					Stream.Write(lcPostData,0,lcPostData.Length);
				}
			}

			return Http;

		}

		/// <summary>
		/// Submits the posted form values to the HTTP
		/// Url specified.
		/// </summary>
		/// <returns>string</returns>
		public string Submit()
		{	
			// Failures are not thrown to the caller. The exception message is returned in place of
			// the server's reply, so callers cannot tell an error text from a response by its
			// type.
			string lcResult = string.Empty;
			
			try 
			{
				HttpWebRequest Http = this.GetHttpWebRequest();				
			
				using(HttpWebResponse HttpResponse = (HttpWebResponse) Http.GetResponse())
				using (Stream HttpResponseStream = HttpResponse.GetResponseStream())
				using (StreamReader HttpResponseReader = new StreamReader(HttpResponseStream, Encoding.UTF8))
				{
					lcResult = HttpResponseReader.ReadToEnd();
				}
			} 
			catch(Exception e) 
			{
				logfile.Error("Error while submitting", e);
				lcResult = e.Message;
			}
				
			return lcResult;

		}

		/// <summary>
		/// Returns the contents of the accumulated post and query string
		/// variables as a string to be displayed.
		/// </summary>
		/// <returns></returns>
		public string GetParamData()
		{
			var buf = new StringBuilder(); 
			foreach (var pair in this.items)
				foreach (var item in pair.Value)
					EncodeParam(ref buf,pair.Key,item.ToString());
			return buf.ToString();
		}


		private void EncodeParam(ref StringBuilder buf,string name, string value) 
		{ 
			if (buf == null)
				buf = new StringBuilder();
			
			if (buf.Length != 0) 
				buf.Append("&");
			
			// Only the value is URL-encoded; the name is appended as is, so a name holding '&',
			// '=' or spaces changes how the server splits the fields. For a dictionary passed to
			// AddItem, the whole "key=value" string is the value, so its '=' goes out as %3d.
			buf.Append(name).Append("=").Append(HttpUtility.UrlEncode(value));
		} 
        
	}
}
