namespace TalviVo
{
  using Microsoft.Office.Interop.Outlook;

  partial class TalviVo910SP3
  {
    #region Properties
    /// <summary>
    /// The region's item, wrapped once; its Write and PropertyChange events are hooked when it is
    /// first wrapped.
    /// </summary>
    private AppointmentItemWrapper910SP3 Item
    {
      get
      {
        if (m_Item == null)
        {
          m_Item = new AppointmentItemWrapper910SP3(OutlookItem);
          if (m_Item.IsValid)
          {
            m_Item.Item.Write += new ItemEvents_10_WriteEventHandler(Appointment_Write);
            m_Item.Item.PropertyChange += new ItemEvents_10_PropertyChangeEventHandler(ApptEvents_PropertyChange);
          }
        }
        return m_Item;
      }
    }
    #endregion

    #region Item Events
    /// <summary>
    /// Unhooks the item's events and releases the wrapped item; the next use wraps it anew.
    /// </summary>
    private void ReleaseItemEvents()
    {
      if (m_Item != null)
      {
        if (m_Item.IsValid)
        {
          m_Item.Item.Write -= new ItemEvents_10_WriteEventHandler(Appointment_Write);
          m_Item.Item.PropertyChange -= new ItemEvents_10_PropertyChangeEventHandler(ApptEvents_PropertyChange);
        }
        m_Item.Dispose();
        m_Item = null;
      }
    }
    #endregion
  }
}
