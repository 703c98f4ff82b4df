// Stand-in for the Office add-in runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook):
// the add-in base with its Startup and Shutdown events, and the form region types that a region
// and its factory use. The host (Outlook, here the example) raises the events through the
// On... methods.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public void OnStartup() { if (Startup != null) Startup(this, EventArgs.Empty); }
        public void OnShutdown() { if (Shutdown != null) Shutdown(this, EventArgs.Empty); }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion
    {
    }

    public interface IFormRegionFactory
    {
        FormRegionManifest Manifest { get; }
        IFormRegion CreateFormRegion(OutlookInterop.FormRegion formRegion);
        byte[] GetFormRegionStorage(object outlookItem, OutlookInterop.OlFormRegionMode formRegionMode, OutlookInterop.OlFormRegionSize formRegionSize);
        bool IsDisplayedForItem(object outlookItem, OutlookInterop.OlFormRegionMode formRegionMode, OutlookInterop.OlFormRegionSize formRegionSize);
        string Kind { get; }
    }

    public class FormRegionControl : UserControl, IFormRegion
    {
        public FormRegionControl() { }
        public FormRegionControl(OutlookInterop.FormRegion formRegion) { OutlookFormRegion = formRegion; }

        public event EventHandler FormRegionShowing;
        public event EventHandler FormRegionClosed;

        public OutlookInterop.FormRegion OutlookFormRegion { get; private set; }
        public IFormRegionFactory Factory { get; set; }
        public object OutlookItem { get { return OutlookFormRegion == null ? null : OutlookFormRegion.Item; } }

        public void OnFormRegionShowing() { if (FormRegionShowing != null) FormRegionShowing(this, EventArgs.Empty); }
        public void OnFormRegionClosed() { if (FormRegionClosed != null) FormRegionClosed(this, EventArgs.Empty); }
    }

    public class FormRegionManifest
    {
        public FormRegionManifest() { Icons = new FormRegionManifestIcons(); }
        public string Description { get; set; }
        public string FormRegionName { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public FormRegionManifestIcons Icons { get; private set; }
    }

    public class FormRegionManifestIcons
    {
        public Image Page { get; set; }
    }

    public class FormRegionInitializingEventArgs : CancelEventArgs
    {
        /// <summary>
        /// The mode and size are dropped in this stub. The Office tools class also exposes them as
        /// FormRegionMode and FormRegionSize.
        /// </summary>
        public FormRegionInitializingEventArgs(object outlookItem, OutlookInterop.OlFormRegionMode formRegionMode, OutlookInterop.OlFormRegionSize formRegionSize, bool cancel)
            : base(cancel)
        {
            OutlookItem = outlookItem;
        }
        public object OutlookItem { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FormRegionMessageClassAttribute : Attribute
    {
        public const string Appointment = "IPM.Appointment";
        /// <summary>
        /// The message class is ignored here, so the attribute records nothing, while the Office
        /// tools attribute keeps it.
        /// </summary>
        public FormRegionMessageClassAttribute(string messageClass) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FormRegionNameAttribute : Attribute
    {
        public FormRegionNameAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
