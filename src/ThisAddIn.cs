using System;
using log4net;

namespace TalviVo
{
    /// <summary>
    /// Server versions that the add-in has a form region for; each region's factory shows its
    /// region only when the add-in runs as its version.
    /// </summary>
    public enum versions
    {
        ver910SP3,
        ver915SP1,
        ver920RU5,
    }

    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        #region Const

        /// <summary>
        /// Registry value, beside RsBaseURL, naming the server version, e.g. "920RU5".
        /// </summary>
        private const string TALVIVO_VERSION_SUBKEY = "Version";

        private static readonly ILog log = LogManager.GetLogger(typeof(ThisAddIn));

        #endregion

        #region Data members

        /// <summary>
        /// The server version the add-in runs as; read on startup.
        /// </summary>
        internal versions version = versions.ver920RU5;

        #endregion

        #region Constructor

        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            this.Startup += new System.EventHandler(this.ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(this.ThisAddIn_Shutdown);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Reads the version from the registry; a missing or unknown one is logged and the add-in
        /// runs as 920RU5.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            log.Info("ThisAddIn_Startup() enter");
            string value = TalviVoHelper920RU5.GetBRIRAVEXRegistryKeyValue(TALVIVO_VERSION_SUBKEY);
            versions parsed;
            if (Enum.TryParse("ver" + value, out parsed))
            {
                this.version = parsed;
            }
            else
            {
                log.ErrorFormat("ThisAddIn_Startup: Version '{0}' is missing or unknown, running as {1}", value, versions.ver920RU5);
                this.version = versions.ver920RU5;
            }
            log.InfoFormat("ThisAddIn_Startup() exit - version = {0}", this.version);
        }

        /// <summary>
        /// Sends the deletes still waiting in the queue before Outlook closes.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            log.Info("ThisAddIn_Shutdown() enter");
            TalviVoHelper920RU5.ProcessAllPendingDeletes();
            log.Info("ThisAddIn_Shutdown() exit");
        }

        #endregion
    }

    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        private static ThisAddIn _ThisAddIn;

        internal static ThisAddIn ThisAddIn
        {
            get { return _ThisAddIn; }
            set { _ThisAddIn = value; }
        }
    }
}
