/*
 * Formats one Outlook recipient as a "name,address;" entry, with the name UTF-8 encoded and then
 * Base64 encoded, and skips the recipient whose name equals TalviVoHelper920RU5.RsAttendeeName.
 */
using System;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using System.Data.SqlClient;
using System.Data;

namespace TalviVo
{
	internal class RecipientWrapper920 : ComWrapper920<Recipient>
	{
		internal RecipientWrapper920( object item )
			: base( item )
		{
		}

		internal StringBuilder Attendee
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				// That recipient yields an empty builder.
				if( Item.Name != TalviVoHelper920RU5.RsAttendeeName )
				{
					byte[] ba = Encoding.UTF8.GetBytes( Item.Name );
					sb.AppendFormat( "{0},{1};", Convert.ToBase64String( ba ), Item.Address );
				}

				return sb;
			}
		}
	}
}
