/*
 * Holds a transaction started by the connection wrapper's BeginTransaction. Commit and Dispose act
 * only while it is set, and Dispose clears it so that a second call does nothing. The finalizer
 * also disposes it and swallows any error.
 */
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLTransaction
	{
		#region Instance variables
		internal SQLiteTransaction SqlTransaction = null;
		#endregion

		#region Methods
		public void Commit()
		{
			if (SqlTransaction != null)
			{
				SqlTransaction.Commit();
			}
		}

		~MPrSQLTransaction()
		{
			if (SqlTransaction != null)
			{
				try
				{
					SqlTransaction.Dispose();
				}
				catch
				{
				}
				SqlTransaction = null;
			}
		}

		public void Dispose()
		{
			if (SqlTransaction != null)
			{
				SqlTransaction.Dispose();
				SqlTransaction = null;
			}
		}
		#endregion
	}
}
