/*
 * Builds one recipient's attendee entry: the display name as UTF-8 Base64, a comma, the address
 * and a trailing semicolon, or nothing for the recipient named RsAttendeeName.
 */
using System;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Web;
using TalviVo.Resources;

namespace TalviVo
{
    class RecipientWrapper910SP3 : ComWrapper910SP3<Outlook.Recipient>
    {
        #region Constructor

        internal RecipientWrapper910SP3(object item)
            : base(item)
        {
        }

        #endregion

        internal StringBuilder Attendee
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // The recipient whose name matches RsAttendeeName gives an empty builder, so it is
                // left out of any list built by appending entries.
                if (this.Item.Name != TalviVoHelper910SP3.RsAttendeeName)
                {
                    // Base64 keeps commas or semicolons in a name from breaking the entry format;
                    // the name "Ann" becomes "QW5u,address;".
                    byte[] encodbytes = System.Text.Encoding.UTF8.GetBytes(this.Item.Name);
                    sb.AppendFormat("{0},{1};",
                        Convert.ToBase64String(encodbytes),
                        this.Item.Address);
                }

                return sb;
            }
        }
    }
}
