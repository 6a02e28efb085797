/*
 * Each test opens its connections through the private helpers on the folder that the constructor
 * creates and Dispose deletes. It then asserts on what the library leaves behind: database and
 * lock files, connection state, raised events and query results. openFolder passes the read-only
 * flag through by ref, so a test can see which mode OpenConnection settled on; run and scalar wrap
 * one-off commands. The error-path tests expect a blocked lock to end in read-only mode, a query
 * on a missing table to give an empty reader, and a failed adapter update to give -1 instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace System.Data.TalriVio.Tests
{
	/// <summary>
	/// One test for each job of the library, then the error paths they rest on; each test works in
	/// a fresh temporary folder. xunit.runner.json runs them one at a time, since DBConnectionLost
	/// is static.
	/// </summary>
	public class JobTests : IDisposable
	{
		#region Instance variables
		/// <summary>
		/// xunit builds a new instance for each test, so the GUID gives every test its own folder;
		/// the trailing separator lets tests append file names directly, as in p_folder +
		/// "shop.db".
		/// </summary>
		private readonly string p_folder = Path.Combine(Path.GetTempPath(), "talrivio-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
		#endregion

		#region Helpers
		public JobTests()
		{Directory.CreateDirectory(p_folder);}

		/// <summary>
		/// The recursive delete removes the database files together with the mprlks lock folder and
		/// any directory a test planted at a lock path.
		/// </summary>
		public void Dispose()
		{Directory.Delete(p_folder, true);}

		/// <summary>
		/// l_isReadOnly goes both ways: the caller sets the mode it asks for, and after the call it
		/// holds the mode the connection got, which can turn false into true when the lock is
		/// blocked. A null l_key opens an unkeyed file.
		/// </summary>
		private MPrSQLConnection openFolder(string l_name, string l_lockName, ref bool l_isReadOnly, byte[] l_key = null)
		{
			MPrSQLConnection r_conn = new MPrSQLConnection();
			r_conn.OpenConnection(p_folder, l_name, l_lockName, ref l_isReadOnly, l_key);
			return r_conn;
		}

		/// <summary>
		/// Asks for a writer with no lock name and discards the returned flag, so callers assume
		/// write access.
		/// </summary>
		private MPrSQLConnection openWriter(string l_name)
		{
			bool r_isReadOnly = false;
			return openFolder(l_name, null, ref r_isReadOnly);
		}

		/// <summary>
		/// Returns the affected-row count, which Job6 expects to be 1 for each single-row insert.
		/// </summary>
		private static int run(MPrSQLConnection l_conn, string l_sql)
		{return new MPrSQLCommand(l_sql, l_conn).ExecuteNonQuery();}

		/// <summary>
		/// The result is the raw provider value, so count(*) comes back as a long, hence 1L in
		/// Job9.
		/// </summary>
		private static object scalar(MPrSQLConnection l_conn, string l_sql)
		{return new MPrSQLCommand(l_sql, l_conn).ExecuteScalar();}

		// Where Mono cannot make the mprlks folder, the lock path is one file name in the database folder.
		private string lockPath(string l_lockName)
		{return p_folder + @"mprlks\" + l_lockName + ".mpr_lock";}
		#endregion

		#region Jobs
		[Fact]
		public void Job1_OpenConnectionCreatesTheDatabaseInTheFolder()
		{
			bool r_isReadOnly = false;
			MPrSQLConnection r_conn = openFolder("shop", null, ref r_isReadOnly);
			Assert.False(r_isReadOnly);
			// DBName is the name passed in plus .db, so "shop" becomes shop.db.
			Assert.Equal("shop.db", r_conn.DBName);
			Assert.Equal(ConnectionState.Open, r_conn.State);
			run(r_conn, "create table t(a)");
			r_conn.Dispose();
			Assert.True(File.Exists(p_folder + "shop.db"));
		}

		[Fact]
		public void Job2_WriterHoldsItsLockUntilDisposeAndReadersLeaveIt()
		{
			bool r_isReadOnly = false;
			MPrSQLConnection r_writer = openFolder("shop", "till", ref r_isReadOnly);
			Assert.False(r_isReadOnly);
			Assert.True(File.Exists(lockPath("till")));
			bool r_readerReadOnly = true;
			// A connection asking for read-only mode neither takes nor removes the lock, so the
			// writer's lock file is still there after the reader is disposed.
			openFolder("shop", "till", ref r_readerReadOnly).Dispose();
			Assert.True(File.Exists(lockPath("till")));
			r_writer.Dispose();
			Assert.False(File.Exists(lockPath("till")));
			// A disposed writer's finalizer leaves the next writer's lock alone.
			new Action(() => openFolder("shop", "till", ref r_isReadOnly).Dispose())();
			MPrSQLConnection r_next = openFolder("shop", "till", ref r_isReadOnly);
			// The connection opened inside the lambda has no local holding it, so collecting and
			// waiting runs its finalizer while r_next owns the same lock file; the lock must still
			// exist afterwards.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.True(File.Exists(lockPath("till")));
			r_next.Dispose();
		}

		[Fact]
		public void Job3_ReadOnlyConnectionSeesWritesWhileOpen()
		{
			MPrSQLConnection r_writer = openWriter("shop");
			run(r_writer, "create table t(a)");
			bool r_isReadOnly = true;
			MPrSQLConnection r_reader = openFolder("shop", null, ref r_isReadOnly);
			ManualResetEventSlim r_readerSaw = new ManualResetEventSlim();
			int r_writerSaw = 0;
			// Both connections watch the same file; the writer's counter shows that its own writes
			// raise no DBModified on itself, and it stays at 0 after all three inserts.
			r_reader.WatchForUpdates(p_folder, "shop");
			r_reader.DBModified += (l_s, l_e) => r_readerSaw.Set();
			r_writer.WatchForUpdates(p_folder, "shop");
			r_writer.DBModified += (l_s, l_e) => r_writerSaw++;

			run(r_writer, "insert into t values(1)");
			Assert.True(r_readerSaw.Wait(5000));
			r_reader.Close();
			// The pause and Reset keep events from the first insert from being counted as arriving
			// while the reader is closed.
			Thread.Sleep(500);
			r_readerSaw.Reset();
			run(r_writer, "insert into t values(2)");
			// No signal within 1500 ms shows that a closed reader gets no events, and Open resumes
			// them for the third insert.
			Assert.False(r_readerSaw.Wait(1500));
			r_reader.Open();
			run(r_writer, "insert into t values(3)");
			Assert.True(r_readerSaw.Wait(5000));
			Assert.Equal(0, r_writerSaw);
			r_reader.Dispose();
			r_writer.Dispose();
		}

		[Fact]
		public void Job4_KeyedDatabaseOpensOnlyWithItsKey()
		{
			byte[] r_key = Encoding.UTF8.GetBytes("s3cret");
			bool r_isReadOnly = false;
			MPrSQLConnection r_conn = openFolder("vault", null, ref r_isReadOnly, r_key);
			run(r_conn, "create table t(a)");
			run(r_conn, "insert into t values('gold')");
			r_conn.Dispose();
			r_conn = openFolder("vault", null, ref r_isReadOnly, r_key);
			Assert.False(r_isReadOnly);
			Assert.Equal("gold", scalar(r_conn, "select a from t"));
			r_conn.Dispose();
			// A writer that can't hold its lock reopens the keyed file read-only with the key.
			Directory.CreateDirectory(lockPath("till"));
			// r_isReadOnly still holds false from the earlier opens, so its coming back true
			// proves the fallback happened, and the key still decrypts the file.
			r_conn = openFolder("vault", "till", ref r_isReadOnly, r_key);
			Assert.True(r_isReadOnly);
			Assert.Equal("gold", scalar(r_conn, "select a from t"));
			r_conn.Dispose();
			// Opening without the key succeeds; the error surfaces only at the first query, whose
			// message contains "not a database".
			MPrSQLConnection r_plain = new MPrSQLConnection("Data Source=" + p_folder + "vault.db");
			r_plain.Open();
			Exception r_e = Assert.ThrowsAny<Exception>(() => scalar(r_plain, "select a from t"));
			Assert.Contains("not a database", r_e.Message);
			r_plain.Dispose();

			string r_connStr = "Data Source=" + p_folder + "safe.db";
			r_conn = new MPrSQLConnection(r_connStr);
			// SetPassword must come before Open; ChangePassword then rekeys the open file, so the
			// data survives the reopen with "two".
			r_conn.SetPassword("one");
			r_conn.Open();
			run(r_conn, "create table t(a)");
			run(r_conn, "insert into t values('silver')");
			r_conn.ChangePassword("two");
			r_conn.Dispose();
			r_conn = new MPrSQLConnection(r_connStr);
			r_conn.SetPassword("two");
			r_conn.Open();
			Assert.Equal("silver", scalar(r_conn, "select a from t"));
			r_conn.Dispose();
		}

		[Fact]
		public void Job5_ConnectionFromAConnectionString()
		{
			string r_connStr = "Data Source=" + p_folder + "plain.db";
			MPrSQLConnection r_conn = new MPrSQLConnection(r_connStr);
			// The connection string is stored and returned unchanged, before and after Open.
			Assert.Equal(r_connStr, r_conn.ConnectionString);
			r_conn.Open();
			Assert.Equal(ConnectionState.Open, r_conn.State);
			run(r_conn, "create table t(a)");
			r_conn.Close();
			Assert.Equal(ConnectionState.Closed, r_conn.State);
			r_conn.Dispose();
			Assert.True(File.Exists(p_folder + "plain.db"));
		}

		[Fact]
		public void Job6_CommandsRunSqlWithParameters()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			run(r_conn, "create table fruit(name text, qty int)");
			MPrSQLCommand r_text = new MPrSQLCommand("insert into fruit values(@n, 1)", r_conn);
			// Each command is built a different way but keeps its own parameter collection, so the
			// shared text binds @n to a different name in each.
			MPrSQLCommand r_bare = new MPrSQLCommand(r_conn);
			MPrSQLCommand r_made = r_conn.CreateCommand();
			r_bare.CommandText = r_made.CommandText = r_text.CommandText;
			r_text.Parameters.AddWithValue("@n", "apple");
			r_bare.Parameters.AddWithValue("@n", "pear");
			r_made.Parameters.AddWithValue("@n", "lime");
			foreach (MPrSQLCommand r_comm in new[] {r_text, r_bare, r_made})
				Assert.Equal(1, r_comm.ExecuteNonQuery());
			// The expected string assumes group_concat returns rows in insert order.
			Assert.Equal("apple,pear,lime", scalar(r_conn, "select group_concat(name) from fruit"));
			// A missing table makes ExecuteNonQuery throw, unlike ExecuteReader in the error-path
			// test, which returns an empty reader.
			Assert.ThrowsAny<Exception>(() => run(r_conn, "insert into nowhere values(1)"));
			r_conn.Dispose();
		}

		[Fact]
		public void Job7_ReaderGivesEachColumnType()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			run(r_conn, "create table t(s text, i int, d real, b bool, w datetime, x blob, n text)");
			MPrSQLCommand r_comm = new MPrSQLCommand("insert into t values('pear', 7, 2.5, 1, @w, @x, null)", r_conn);
			r_comm.Parameters.AddWithValue("@w", new DateTime(2026, 12, 13, 10, 30, 0));
			r_comm.Parameters.AddWithValue("@x", new byte[] {1, 2, 3});
			r_comm.ExecuteNonQuery();
			MPrSQLDataReader r_rdr = new MPrSQLCommand("select * from t", r_conn).ExecuteReader();
			Assert.True(r_rdr.HasRows);
			Assert.True(r_rdr.Read());
			Assert.Equal(7, r_rdr.FieldCount);
			Assert.Equal("pear", r_rdr.GetString(0));
			Assert.Equal(7, r_rdr.GetInt32(1));
			Assert.Equal(2.5, r_rdr.GetDouble(2));
			Assert.True(r_rdr.GetBoolean(3));
			Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), r_rdr.GetDateTime(4));
			byte[] r_buffer = new byte[3];
			// GetBytes returns the number of bytes copied, here all 3 from offset 0.
			Assert.Equal(3, r_rdr.GetBytes(5, 0, r_buffer, 0, 3));
			Assert.Equal(new byte[] {1, 2, 3}, r_buffer);
			Assert.True(r_rdr.IsDBNull(6));
			Assert.Equal("pear", r_rdr.GetValue(0));
			object[] r_values = new object[2];
			// GetValues fills only as many slots as the array has, so a 2-slot array on the
			// 7-column row returns 2.
			Assert.Equal(2, r_rdr.GetValues(r_values));
			Assert.Equal("pear", r_values[0]);
			// The table holds one row, so a second Read returns false.
			Assert.False(r_rdr.Read());
			r_rdr.Close();
			r_rdr.Dispose();
			r_conn.Dispose();
		}

		[Fact]
		public void Job8_EachRowChangeIsReported()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			run(r_conn, "create table t(a)");
			List<string> r_seen = new List<string>();
			// The handler takes one argument whose SqlUpdateEventArgs carries the event kind,
			// table and rowid; all three changes hit rowid 1.
			r_conn.MPrUpdate += l_e => r_seen.Add(l_e.SqlUpdateEventArgs.Event + " " + l_e.SqlUpdateEventArgs.Table + " " + l_e.SqlUpdateEventArgs.RowId);
			run(r_conn, "insert into t values(1)");
			run(r_conn, "update t set a = 2");
			run(r_conn, "delete from t where a = 2");
			Assert.Equal(new[] {"Insert t 1", "Update t 1", "Delete t 1"}, r_seen);
			r_conn.Dispose();
		}

		[Fact]
		public void Job9_CommitKeepsTheWorkAndDisposeRollsItBack()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			run(r_conn, "create table t(a)");
			// The inserts go through r_conn without naming the transaction and still belong to it.
			MPrSQLTransaction r_tran = r_conn.BeginTransaction();
			run(r_conn, "insert into t values(1)");
			r_tran.Commit();
			r_tran.Dispose();
			r_tran = r_conn.BeginTransaction();
			run(r_conn, "insert into t values(2)");
			// Disposing without Commit rolls back the second insert, so count(*) is 1, not 2.
			r_tran.Dispose();
			Assert.Equal(1L, scalar(r_conn, "select count(*) from t"));
			r_conn.Dispose();
		}

		[Fact]
		public void Job10_AdapterFillsAndWritesRowsBack()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			run(r_conn, "create table part(id integer primary key, name text, qty int)");
			run(r_conn, "insert into part values(1, 'bolt', 10), (2, 'nut', 20)");
			MPrSQLDataAdapter r_da = new MPrSQLDataAdapter("select id, name, qty from part", r_conn);
			MPrSQLCommandBuilder r_builder = new MPrSQLCommandBuilder(r_da);
			r_builder.QuotePrefix = "[";
			r_builder.QuoteSuffix = "]";
			// OverwriteChanges makes the builder match rows on the key alone instead of on every
			// original value.
			r_builder.ConflictOption = ConflictOption.OverwriteChanges;
			int r_events = 0;
			r_da.RowUpdated += (l_s, l_e) => r_events++;
			DataTable r_dt = new DataTable();
			Assert.Equal(2, r_da.Fill(r_dt));
			r_dt.Rows[0]["qty"] = 11;
			r_dt.Rows[1].Delete();
			r_dt.Rows.Add(3, "washer", 30);
			// Update returns 3 for the modified, deleted and added rows, and RowUpdated fires once
			// for each; nut is gone afterwards.
			Assert.Equal(3, r_da.Update(r_dt));
			Assert.Equal(3, r_events);
			Assert.Equal("bolt 11,washer 30", scalar(r_conn, "select group_concat(name || ' ' || qty) from part"));

			MPrSQLDataAdapter r_empty = new MPrSQLDataAdapter();
			r_empty.SelectCommand = new MPrSQLCommand("select id, name, qty from part", r_conn);
			// Constructing the builder attaches it to the adapter, so the unused result still
			// supplies the update commands.
			new MPrSQLCommandBuilder(r_empty);
			DataSet r_ds = new DataSet();
			r_empty.Fill(r_ds);
			r_ds.Tables[0].Rows[0]["qty"] = 12;
			// Only the one changed row is written, so Update returns 1; the DataRow[] overload
			// below writes just the new row.
			Assert.Equal(1, r_empty.Update(r_ds));
			DataRow r_row = r_ds.Tables[0].Rows.Add(4, "pin", 40);
			Assert.Equal(1, r_empty.Update(new[] {r_row}));
			Assert.Equal("bolt 12,washer 30,pin 40", scalar(r_conn, "select group_concat(name || ' ' || qty) from part"));
			r_conn.Dispose();
		}

		[Fact]
		public void Job11_MissingFileRaisesConnectionLostUnlessIgnored()
		{
			int r_alerts = 0;
			EventHandler r_handler = (l_s, l_e) => r_alerts++;
			MPrSQLConnection.DBConnectionLost += r_handler;
			// The handler is static, so the finally block unhooks it to keep later tests from
			// being counted.
			try
			{
				bool r_isReadOnly = true;
				// Opening a missing file read-only raises DBConnectionLost once and leaves the
				// connection Closed; with IgnorePathError set, the count stays at 1.
				MPrSQLConnection r_conn = openFolder("missing", null, ref r_isReadOnly);
				Assert.Equal(1, r_alerts);
				Assert.Equal(ConnectionState.Closed, r_conn.State);
				r_conn = new MPrSQLConnection();
				r_conn.IgnorePathError = true;
				r_conn.OpenConnection(p_folder, "missing", null, ref r_isReadOnly, null);
				Assert.Equal(1, r_alerts);
			}
			finally
			{MPrSQLConnection.DBConnectionLost -= r_handler;}
		}
		#endregion

		#region Error paths
		[Fact]
		public void WriterWhoseLockCannotBeOpenedFallsBackToReadOnly()
		{
			// The file is created first so the read-only fallback has a database to open; Job11
			// shows that a missing file ends Closed.
			openWriter("shop").Dispose();
			Directory.CreateDirectory(lockPath("till"));
			bool r_isReadOnly = false;
			MPrSQLConnection r_conn = openFolder("shop", "till", ref r_isReadOnly);
			Assert.True(r_isReadOnly);
			Assert.Equal(ConnectionState.Open, r_conn.State);
			Assert.ThrowsAny<Exception>(() => run(r_conn, "create table t(a)"));
			r_conn.Dispose();
			// Disposing the read-only connection leaves the directory at the lock path in place.
			Assert.True(Directory.Exists(lockPath("till")));
		}

		[Fact]
		public void FailedQueryAndFailedUpdateAreReportedNotThrown()
		{
			MPrSQLConnection r_conn = openWriter("shop");
			// A query on a missing table yields a reader with HasRows false instead of throwing.
			Assert.False(new MPrSQLCommand("select * from nowhere", r_conn).ExecuteReader().HasRows);
			run(r_conn, "create table part(id integer primary key, name text not null)");
			MPrSQLDataAdapter r_da = new MPrSQLDataAdapter("select id, name from part", r_conn);
			new MPrSQLCommandBuilder(r_da);
			DataTable r_dt = new DataTable();
			r_da.Fill(r_dt);
			// Relaxing the DataTable's own rule lets the null reach the database, where the
			// not-null column rejects it, and Update reports -1.
			r_dt.Columns["name"].AllowDBNull = true;
			r_dt.Rows.Add(1, null);
			Assert.Equal(-1, r_da.Update(r_dt));
			r_conn.Dispose();
		}
		#endregion
	}
}
