/*
 * Joins the attendee entries of every recipient in an Outlook Recipients collection into one
 * string, disposing each recipient wrapper before the next index is read.
 */
using System.Text;
using Microsoft.Office.Interop.Outlook;
using System.Data.SqlClient;

namespace TalviVo
{
	internal class RecipientsWrapper910SP2 : ComWrapper910SP2<Recipients>
	{
		#region ILog
		private static readonly log4net.ILog logfile = log4net.LogManager.GetLogger(typeof(RecipientsWrapper910SP2));
		#endregion
		internal RecipientsWrapper910SP2( object item )
			: base( item )
		{
		}

		internal string AttendeeList
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				// Outlook collections are 1-based, so indexes run from 1 to Count inclusive.
				for( int index = 1 ; index <= Item.Count ; index++ )
				{
					using( RecipientWrapper910SP2 recipientWrapper = new RecipientWrapper910SP2( Item[ index ] ) )
					{
						sb.Append( recipientWrapper.Attendee );
					}
				}
				return sb.ToString();
			}
		}
	}
}
