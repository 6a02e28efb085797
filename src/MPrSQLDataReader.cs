/*
 * Thin pass-through over an SQLite data reader that the command wrapper's ExecuteReader fills in.
 * HasRows, Dispose and Close tolerate a missing inner reader, as a failed execution leaves behind;
 * every other member calls the inner reader directly.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLDataReader
	{
		internal SQLiteDataReader SqlDataReader = null;

		public bool HasRows
		{
			get
			{return (SqlDataReader != null && SqlDataReader.HasRows);}
		}

		public bool Read()
		{return SqlDataReader.Read();}

		public void Dispose()
		{if (SqlDataReader != null) SqlDataReader.Dispose();}

		public void Close()
		{if (SqlDataReader != null) SqlDataReader.Close();}

		public int FieldCount
		{get {return SqlDataReader.FieldCount;}}

		public int GetValues(object[] l_values)
		{return SqlDataReader.GetValues(l_values);}

		public object GetValue(int l_i) {return SqlDataReader.GetValue(l_i);}
		public bool GetBoolean(int l_i) {return SqlDataReader.GetBoolean(l_i);}

		public DateTime GetDateTime(int l_i) {return SqlDataReader.GetDateTime(l_i);}
		public int GetInt32(int l_i) {return SqlDataReader.GetInt32(l_i);}

		public double GetDouble(int l_i) {return SqlDataReader.GetDouble(l_i);}

		public string GetString(int l_i) {return SqlDataReader.GetString(l_i);}

		/// <summary>
		/// Follows the usual GetBytes contract: it returns the number of bytes copied into l_buffer
		/// starting at l_buffOffSet, or the field's length when l_buffer is null.
		/// </summary>
		public long GetBytes(int l_i, long l_fieldOffset, byte[] l_buffer, int l_buffOffSet, int l_length)
		{return SqlDataReader.GetBytes(l_i, l_fieldOffset, l_buffer, l_buffOffSet, l_length);}

		public bool IsDBNull(int l_i)
		{return SqlDataReader.IsDBNull(l_i);}
	}
}
