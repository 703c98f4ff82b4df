/*
 * Declares part of a helper class that acts as source, target and disposable, with one logger
 * shared by the type.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Web;
using System.DirectoryServices;
using log4net;
using TalviVo.Resources;
using System.Windows.Forms;

namespace TalviVo
{
    partial class TalviVoHelper920RU5 : ISource, ITarget, IDisposable
    {
        #region Const

        static readonly ILog log = LogManager.GetLogger(typeof(TalviVoHelper920RU5));

        #endregion
    }
}
