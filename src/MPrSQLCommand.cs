/*
 * Wraps an SQLite command so that callers run SQL through the connection wrapper. It exposes the
 * command text and a parameter collection that writes straight into the command's own parameters.
 * The constructors that take a connection keep a reference to it. A failed ExecuteNonQuery or
 * ExecuteReader then asks that connection to probe its database folder, which may raise the
 * connection-lost event before the error is rethrown or the reader is returned.
 */
using System;
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLCommand : IDisposable
	{
		#region Instance variables
		/// <summary>
		/// Stays null when a connection-taking constructor receives a null connection, so any later
		/// member call on that instance throws.
		/// </summary>
		internal SQLiteCommand SqlCommand;
		internal MPrSQLParameterCollection SqlParameters;
		/// <summary>
		/// Set only by constructors given a connection; while it is null, failed executions skip
		/// the drive check.
		/// </summary>
		internal MPrSQLConnection SqlConnection = null;
		#endregion
		
		#region constructors
		public MPrSQLCommand()
		{
			SqlCommand	= new SQLiteCommand();
			SqlParameters = new MPrSQLParameterCollection(SqlCommand);
		}

		~MPrSQLCommand()
		{
			if (SqlCommand != null)
				SqlCommand.Dispose();
		}

		public void Dispose()
		{
			if (SqlCommand != null)
				SqlCommand.Dispose();
		}

		public MPrSQLCommand(string l_commandText, MPrSQLConnection l_conn)
		{
			if (l_conn != null)
			{
				SqlCommand	= new SQLiteCommand(l_commandText, l_conn.SqlConnection);
				if (SqlCommand != null)
					SqlParameters = new MPrSQLParameterCollection(SqlCommand);
				SqlConnection = l_conn;
			}
		}
		
		public MPrSQLCommand(MPrSQLConnection l_conn)
		{
			if (l_conn != null)
			{
				SqlCommand	= new SQLiteCommand(l_conn.SqlConnection);
				if (SqlCommand != null)
				{
					SqlParameters = new MPrSQLParameterCollection(SqlCommand);
					SqlConnection = l_conn;
				}
			}
		}
		
		public MPrSQLCommand(string l_commandText)
		{
			SqlCommand = new SQLiteCommand(l_commandText);
			if (SqlCommand != null)
				SqlParameters = new MPrSQLParameterCollection(SqlCommand);
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Returns rows affected.
		/// </summary>
		public int ExecuteNonQuery()
		{
			// This -1 never reaches the caller on failure, because the exception is rethrown after
			// the drive check.
			int r_result = -1;
			try
			{
				r_result = SqlCommand.ExecuteNonQuery();
			}
			catch (Exception r_e)
			{
				if (SqlConnection != null) SqlConnection.ChkIfDriveReadyElseSendAlert(null);
				throw r_e;
			}
			return r_result;
		}

		public MPrSQLDataReader ExecuteReader()
		{
			MPrSQLDataReader r_reader = new MPrSQLDataReader();
			try
			{
				r_reader.SqlDataReader = SqlCommand.ExecuteReader();
			}
			catch
			{
				// The failure is not rethrown, so the returned reader then has no inner reader and
				// its HasRows reports false.
				if (SqlConnection != null) SqlConnection.ChkIfDriveReadyElseSendAlert(null);
			}
			return r_reader;
		}

		public object ExecuteScalar()
		{return SqlCommand.ExecuteScalar();}
		#endregion
		#region Properties
		public string CommandText
		{
			get
			{return SqlCommand.CommandText;}
			set
			{SqlCommand.CommandText = value;}
		}

		public MPrSQLParameterCollection Parameters
		{
			get
			{return SqlParameters;}
			set
			{SqlParameters = value;}
		}
		#endregion
	}
}
