/*
 * Attaches an SQLite command builder to a data adapter wrapper's inner adapter, so the adapter can
 * derive insert, update and delete statements from its select command. The properties pass the
 * quoting and conflict settings straight through to the builder.
 */
using System.Data;
using System.Data.SQLite;

namespace System.Data.TalriVio
{
	public class MPrSQLCommandBuilder
	{
		#region Instance variables
		internal SQLiteCommandBuilder SqlCommandBuilder;
		#endregion

		#region Constructors
		public MPrSQLCommandBuilder (MPrSQLDataAdapter l_da)
		{
			SqlCommandBuilder = new SQLiteCommandBuilder(l_da.SqlDataAdapter);
		}
		#endregion
		
		#region Properties
		public string QuotePrefix
		{
			get
			{return SqlCommandBuilder.QuotePrefix;}
			set
			{SqlCommandBuilder.QuotePrefix = value;}	 		
		}
		
		public string QuoteSuffix
		{
			get
			{return SqlCommandBuilder.QuoteSuffix;}
			set
			{SqlCommandBuilder.QuoteSuffix = value;}
		}

		public ConflictOption ConflictOption
		{
			get {return SqlCommandBuilder.ConflictOption;}
			set
			{ SqlCommandBuilder.ConflictOption = value;}
		}
		#endregion
	
	}
}
