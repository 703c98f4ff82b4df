// Stand-in for a browser engine. Mono's WebBrowser control loads it (assembly mono-webkit, class
// Mono.WebKit.WebBrowser) when MONO_BROWSER_ENGINE=webkit. Navigation.Go fetches the page with a
// GET on a worker thread (Mono's control hands on no POST body), following redirects and keeping
// cookies as a browser does, then raises the load events on the control's own thread. The
// document answers its Url and its body's InnerHTML; the control shows the body as plain text.
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        static readonly CookieContainer Cookies = new CookieContainer();

        IntPtr m_Handle;
        string m_Url;
        string m_Body;
        Label m_View;
        int m_Navigation;

        public bool Load(IntPtr handle, int width, int height)
        {
            m_Handle = handle;
            m_View = new Label { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };
            Control.FromHandle(handle).Controls.Add(m_View);
            return true;
        }

        string Body
        {
            get { return m_Body; }
            set
            {
                m_Body = value;
                m_View.Text = WebUtility.HtmlDecode(Regex.Replace(value ?? "", "<[^>]+>", " "));
            }
        }
        /// <summary>
        /// These do nothing in this stub, whereas a browser engine would shut down, take or give
        /// focus, activate or resize its view.
        /// </summary>
        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        /// <summary>
        /// Render and ExecuteScript ignore their arguments here, unlike a browser engine, which
        /// displays the given content or runs the script.
        /// </summary>
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }
        public bool Initialized { get { return true; } }
        /// <summary>
        /// Window is always null in this stub, whereas a browser engine gives the page's window
        /// object.
        /// </summary>
        public IWindow Window { get { return null; } }
        public IDocument Document { get { return m_Url == null ? null : (IDocument)new Dom(this, typeof(IDocument)).GetTransparentProxy(); } }
        public bool Offline { get; set; }
        public INavigation Navigation { get { return (INavigation)new Dom(this, typeof(INavigation)).GetTransparentProxy(); } }

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;

        /// <summary>
        /// A later navigation supersedes one still loading, as in a browser; the blank page loads
        /// at once.
        /// </summary>
        void Go(string url)
        {
            int navigation = Interlocked.Increment(ref m_Navigation);
            Control control = Control.FromHandle(m_Handle);
            if (LoadStarted != null) LoadStarted(this, new LoadStartedEventArgs(url, ""));
            if (url == "about:blank")
            {
                Loaded(url, "");
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                string finalUrl = url;
                string page = Fetch(ref finalUrl);
                if (control.IsDisposed || !control.IsHandleCreated) return;
                control.BeginInvoke((MethodInvoker)delegate
                {
                    if (navigation == m_Navigation) Loaded(finalUrl, page);
                });
            });
        }

        void Loaded(string url, string page)
        {
            m_Url = url;
            Match body = Regex.Match(page, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Body = body.Success ? body.Groups[1].Value : page;
            if (LoadCommited != null) LoadCommited(this, new LoadCommitedEventArgs(url));
            if (LoadFinished != null) LoadFinished(this, new LoadFinishedEventArgs(url));
        }

        /// <summary>The page's text, or the error's; url becomes the address after redirects.</summary>
        static string Fetch(ref string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = Cookies;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    url = response.ResponseUri.ToString();
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                return "<html><body>" + e.Message + "</body></html>";
            }
        }

        /// <summary>Serves the document, its body and the navigation by member name.</summary>
        class Dom : RealProxy
        {
            readonly WebBrowser m_Browser;

            public Dom(WebBrowser browser, Type type) : base(type) { m_Browser = browser; }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                Type returns = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                // Members other than those named below return their type's default (null, zero or
                // false) and do nothing, whereas a browser engine's DOM gives real values.
                object result = returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
                switch (call.MethodName)
                {
                    case "get_Url": result = m_Browser.m_Url; break;
                    case "get_Body": result = new Dom(m_Browser, typeof(IElement)).GetTransparentProxy(); break;
                    case "get_InnerHTML": result = m_Browser.Body; break;
                    case "set_InnerHTML": m_Browser.Body = (string)call.Args[0]; break;
                    case "Go":
                        if (call.Args[0] is string) m_Browser.Go((string)call.Args[0]);
                        break;
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
