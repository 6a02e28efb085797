/*
 * Takes a folder from the first argument and words from the rest, opens a database named words
 * there, and creates a word table if it is absent. It inserts each word through a bound parameter,
 * prints every row's rowid and text, and closes the reader before disposing the connection.
 */
using System;
using System.Data.TalriVio;
using System.IO;

namespace Example
{
	/// <summary>
	/// Usage: Example.exe FOLDER [WORD ...]: stores each word in FOLDER/words.db, then prints every row.
	/// </summary>
	class Program
	{
		static void Main(string[] l_args)
		{
			string r_folder = Path.GetFullPath(l_args[0]) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(r_folder);
			bool r_isReadOnly = false;
			MPrSQLConnection r_conn = new MPrSQLConnection();
			// The read-only flag is passed by ref, so OpenConnection can return it as true when
			// the lock named example cannot be held, and the inserts would then throw.
			r_conn.OpenConnection(r_folder, "words", "example", ref r_isReadOnly, null);
			new MPrSQLCommand("create table if not exists word(text text)", r_conn).ExecuteNonQuery();
			for (int r_i = 1; r_i < l_args.Length; r_i++)
			{
				MPrSQLCommand r_insert = new MPrSQLCommand("insert into word values(@text)", r_conn);
				r_insert.Parameters.AddWithValue("@text", l_args[r_i]);
				r_insert.ExecuteNonQuery();
			}
			MPrSQLDataReader r_rdr = new MPrSQLCommand("select rowid, text from word", r_conn).ExecuteReader();
			while (r_rdr.HasRows && r_rdr.Read())
				Console.WriteLine(r_rdr.GetValue(0) + " " + r_rdr.GetString(1));
			r_rdr.Close();
			r_conn.Dispose();
		}
	}
}
