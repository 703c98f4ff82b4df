/*
 * Reads and writes Outlook user properties by name, always as text. GetProperty wraps the named
 * property and, when asked, creates it as a text property. GetString converts a value with
 * ToString and gives null for a missing property or value. SetProperty writes only when the text
 * differs and reports whether it did.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    internal class PropertiesWrapper910SP3 : ComWrapper910SP3<Outlook.UserProperties>
    {
        internal PropertiesWrapper910SP3(Object item) : base(item) { }

        internal string GetString(string key)
        {
            string sValue = null;
            // Reading never creates the property.
            using (ComWrapper910SP3<Outlook.UserProperty> p = GetProperty(key, false))
            {
                sValue = GetString(p);
            }
            log.InfoFormat("UserProperty[{0}] = '{1}'", key, sValue);
            return sValue;
        }

        internal bool SetProperty(string key, object value)
        {
            bool propertyChanged = false;
            log.InfoFormat("SetProperty enter: key = '{0}', value = '{1}'",
                key, value);
            using (ComWrapper910SP3<Outlook.UserProperty> p = GetProperty(key, true))
            {
                string s = GetString(p);
                // Values are compared in their string form; for example, int 5 and a stored "5"
                // match, so nothing is written.
                string sValue = (value != null) ? value.ToString() : null;
                log.InfoFormat("Will Skip set of UserProperty[{0}] ? {1}", key, (s == sValue));
                if (s != sValue)
                {
                    p.Item.Value = sValue;
                    log.InfoFormat("UserProperty[{0}] changed '{1}' -> {2}", key, s, sValue);
                    propertyChanged = true;
                }
            }
            log.Info("SetProperty exit");

            return propertyChanged;
        }

        private string GetString(ComWrapper910SP3<Outlook.UserProperty> p)
        {
            object result = null;
            if (p != null && p.Item != null)
            {
                result = p.Item.Value;
            }
            return (result != null) ? result.ToString() : null;
        }

        private ComWrapper910SP3<Outlook.UserProperty> GetProperty(string key, bool shouldCreate)
        {
            ComWrapper910SP3<Outlook.UserProperty> p =
                new ComWrapper910SP3<Outlook.UserProperty>(Item[key]);
            // A missing property shows up as the wrapped Item being null.
            if (p == null || p.Item == null)
            {
                if (shouldCreate)
                {
                    log.InfoFormat("UserProperty[{0}] does not exist, creating.", key);
                    try
                    {
                        // Added as a text property and not added to the folder's fields
                        // (AddToFolder is false).
                        p = new ComWrapper910SP3<Outlook.UserProperty>(Item.Add(key,
                            Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText));
                    }
                    catch (Exception e)
                    {
                        // On failure the wrapper around the missing property is returned, so
                        // callers still receive a non-null wrapper.
                        log.Error("Unable to create user property.", e);
                    }
                }
            }
            return p;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PropertiesWrapper910SP3));
    }
}
