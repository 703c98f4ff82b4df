/*
 * Wraps an Outlook Exceptions collection to count its deleted entries and to pass each entry, with
 * its 1-based index, through ExceptionWrapper910SP3.GetQuery, whose returned submitter is handed
 * to the next entry.
 */
using Microsoft.Office.Interop.Outlook;
using System.Data.SqlClient;

namespace TalviVo
{
	internal class ExceptionsWrapper910SP3 : ComWrapper910SP3<Exceptions>
	{
		#region ILog
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger( typeof( ExceptionsWrapper910SP3 ) );
		#endregion

		/// <summary>
		/// -1 marks the count as not yet computed; the first DeletedCount read caches it, so
		/// deletions made after that read are not reflected.
		/// </summary>
		private int m_DeletedCount = -1;

		internal ExceptionsWrapper910SP3( object item )
			: base( item )
		{
		}

		internal int Count
		{
			get
			{
				// A null Item gives 0, so both loops below run no iterations.
				if( Item == null ) 
					return 0;
				else
					return Item.Count;
			}
		}

		internal int DeletedCount
		{
			get
			{
				if( m_DeletedCount == -1 )
				{
					m_DeletedCount = 0;
					for( int index = 1 ; index <= Count ; index++ )
					{
						using( ExceptionWrapper910SP3 exceptionWrapper = new ExceptionWrapper910SP3( Item[ index ] ) )
						{
							if( exceptionWrapper.Item.Deleted )
								m_DeletedCount++;
						}
					}
				}
				return m_DeletedCount;
			}
		}

		internal WebSubmitter910SP3 GetQuery( WebSubmitter910SP3 submitter )
		{
			for( int index = 1 ; index <= Count ; index++ )
			{
				using( ExceptionWrapper910SP3 exceptionWrapper = new ExceptionWrapper910SP3( Item[ index ] ) )
				{
					log.Info("GetQuery enter");
					submitter = exceptionWrapper.GetQuery( submitter, index );
					log.Info("GetQuery exit");
				}
			}
			return submitter;
		}
	}
}
