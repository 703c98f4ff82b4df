using System.Text;
using Microsoft.Office.Interop.Outlook;

namespace TalviVo {
    /// <summary>
    /// A <see cref="Recipient"/> COM-Wrapper containing SP2/9.10 specific functionality.
    /// </summary>
    internal class RecipientWrapper910SP2 : ComWrapper910SP2<Recipient> {
        #region ctor

        internal RecipientWrapper910SP2(object item)
            : base(item) {
        }

        #endregion

        #region properties

        /// <summary>
        /// Contains a string representation of this attendee suitable for storing it in a reservation.
        /// </summary>
        internal StringBuilder Attendee {
            // Returns a new builder on every read; when the recipient is the service's own
            // attendee it stays empty, so callers can append the result unchecked.
            get {
                var attendee = new StringBuilder();

                if (Item.Name != TalviVoHelper910SP3.RsAttendeeName) {
                    // If the current recipient is not TALVIVO.
                    var userName = Encoding.UTF8.GetBytes(Item.Name);
                    // The name is Base64-encoded UTF-8 so commas or semicolons in it cannot break
                    // the "name,address;" entry format; the address is written as is.
                    attendee.AppendFormat("{0},{1};", System.Convert.ToBase64String(userName), Item.Address);
                }

                return attendee;
            }
        }

        #endregion
    }
}
