/*
 * Shares the command's own parameter collection rather than a copy, so values added through
 * AddWithValue bind to that command when it next executes.
 */
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLParameterCollection
	{
		#region Instance variables
		internal SQLiteParameterCollection SqlParameters;
		#endregion
		
		#region constructor
		public MPrSQLParameterCollection(SQLiteCommand l_comm)
		{
			SqlParameters = l_comm.Parameters;
		}
		#endregion

		#region Methods
		public void AddWithValue(string l_parameter, object l_value)
		{SqlParameters.AddWithValue(l_parameter,l_value);}
		#endregion
	}
}
