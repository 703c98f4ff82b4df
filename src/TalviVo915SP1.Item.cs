using Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    partial class TalviVo915SP1
    {
        #region Properties

        /// <summary>
        /// The region's item, wrapped once; its Write and PropertyChange events are hooked when it
        /// is first wrapped.
        /// </summary>
        private AppointmentItemWrapper920RU5 Item
        {
            get
            {
                if (this.m_Item == null)
                {
                    this.m_Item = new AppointmentItemWrapper920RU5(this.OutlookItem);
                    if (this.m_Item.IsValid)
                    {
                        this.m_Item.Item.Write += new ItemEvents_10_WriteEventHandler(this.Appointment_Write);
                        this.m_Item.Item.PropertyChange += new ItemEvents_10_PropertyChangeEventHandler(this.ApptEvents_PropertyChange);
                    }
                }
                return this.m_Item;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Unhooks the item's events and releases the wrapped item; the next use wraps it anew.
        /// </summary>
        private void ReleaseItemEvents()
        {
            if (this.m_Item != null)
            {
                if (this.m_Item.IsValid)
                {
                    this.m_Item.Item.Write -= new ItemEvents_10_WriteEventHandler(this.Appointment_Write);
                    this.m_Item.Item.PropertyChange -= new ItemEvents_10_PropertyChangeEventHandler(this.ApptEvents_PropertyChange);
                }
                this.m_Item.Dispose();
                this.m_Item = null;
            }
        }

        #endregion
    }
}
