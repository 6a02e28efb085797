/*
 * Wraps an SQLite data adapter for filling and updating tables, and relays the library's
 * RowUpdated events under its own event. When built from a connection wrapper, it keeps that
 * connection. A failed Update(DataTable) then runs the drive check, which may raise the
 * connection-lost event, and returns -1 instead of throwing. The other Update and Fill overloads
 * pass exceptions through.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLDataAdapter
	{

		#region Instance variables
		internal SQLiteDataAdapter SqlDataAdapter;
		internal MPrSQLCommand SqlCommand;
		internal MPrSQLConnection SqlConnection = null;
		#endregion

		#region Events
		public event EventHandler<System.Data.Common.RowUpdatedEventArgs> RowUpdated;			
		#endregion
		
		#region Constructors
		public MPrSQLDataAdapter()
		{
			SqlDataAdapter	=	new SQLiteDataAdapter();
			SqlDataAdapter.RowUpdated += new EventHandler<System.Data.Common.RowUpdatedEventArgs>(SqlDataAdapter_RowUpdated);
		}

		void SqlDataAdapter_RowUpdated(object sender, System.Data.Common.RowUpdatedEventArgs e)
		{
			if (RowUpdated != null)
				RowUpdated(sender, e);			
		}

		public MPrSQLDataAdapter(string l_commandText, MPrSQLConnection l_conn)
		{
			SqlConnection = l_conn;
			// l_conn must not be null, because its inner connection is read here.
			SqlDataAdapter	= new SQLiteDataAdapter(l_commandText, l_conn.SqlConnection);
			SqlDataAdapter.RowUpdated += new EventHandler<System.Data.Common.RowUpdatedEventArgs>(SqlDataAdapter_RowUpdated);
		}
		#endregion

		#region Public methods
		public int Fill(DataTable l_dt)
		{
			return SqlDataAdapter.Fill(l_dt);
		}

		public int Fill(DataSet l_ds)
		{
			return SqlDataAdapter.Fill(l_ds);
		}

		public void Dispose()
		{
			SqlDataAdapter.Dispose();
		}
		#endregion
		
		#region Public properties
		public LoadOption FillLoadOption
		{
			get
			{ return SqlDataAdapter.FillLoadOption;}
			set
			{SqlDataAdapter.FillLoadOption = value;}
		}
		/// <summary>
		/// Returns rows affected, or -1 if the update failed.
		/// </summary>
		public int Update(DataTable l_dt)
		{
			int r_result = -1;
			try
			{
				r_result = SqlDataAdapter.Update(l_dt);
			}
			catch (Exception)
			{
				if (SqlConnection != null) SqlConnection.ChkIfDriveReadyElseSendAlert(null);
			}
			return r_result;
		}
		
		public int Update(DataRow[] l_dtrws)
		{
			return SqlDataAdapter.Update(l_dtrws);
		}
		
		public int Update(DataSet l_ds)
		{
			return SqlDataAdapter.Update(l_ds);
		}
		
		public MPrSQLCommand SelectCommand
		{
			get
			{return SqlCommand;}
			set
			{
				SqlCommand = value;
				// The library adapter receives the inner command, so Fill runs the wrapper's SQL
				// and parameters.
				SqlDataAdapter.SelectCommand = value.SqlCommand;
			}
		}
	 	
		#endregion
	}
}
