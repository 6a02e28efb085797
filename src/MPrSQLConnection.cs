/*
 * Manages one SQLite database file for the command, adapter and transaction wrappers.
 * OpenConnection builds the path, takes a lock file for writers and opens the connection, falling
 * back to read-only when that fails. It then forwards the library's row update events as
 * MPrUpdate. Read-only users can call WatchForUpdates so that writes to the file raise DBModified.
 * The static DBConnectionLost event reports an unreachable database folder, both from here and
 * from the other wrappers after failed statements. Dispose or the finalizer releases and deletes
 * the lock file and disposes the watcher and the connection.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace System.Data.TalriVio
{
	public struct MPrUpdateEventArgs
	{public UpdateEventArgs SqlUpdateEventArgs;}

	public class MPrSQLConnection
	{
		#region events
		public event EventHandler DBModified;
		/// <summary>
		/// Static, so one handler hears from every instance. The sender is either the connection
		/// string or an error message string, and the event arguments are null.
		/// </summary>
		public static event EventHandler DBConnectionLost;
		public delegate void MPrSQLUPDateEventDelegate(MPrUpdateEventArgs l_e);
		public event MPrSQLUPDateEventDelegate MPrUpdate;
		#endregion
		#region Instance variables
		private const string MPrLockDir = "mprlks"; 
		/// <summary>
		/// Held open while this instance writes; its Delete-only share mode is what stops a second
		/// writer from opening the same lock file.
		/// </summary>
		private System.IO.Stream p_lockStream = null;
		private bool p_isReadOnly;      
		private string p_lockFile = null;
		private FileSystemWatcher p_watcher = null;
		private string p_DBFileName;
		internal SQLiteConnection SqlConnection = null;
		private bool p_ignoreDirPathError = false;
		/// <summary>
		/// True when the folder's root is a network drive or its drive type could not be read; this
		/// selects the timed check in ChkIfDriveReadyElseSendAlert.
		/// </summary>
		private bool p_isNetworkDrive = false;
		private DirectoryInfo	p_dirInfo = null;
		#endregion 

		#region Constructors
		public MPrSQLConnection()
		{	}

		/// <summary>
		/// A connection made here gets no lock file, drive info or watcher, so the drive check on
		/// it returns false at once.
		/// </summary>
		public MPrSQLConnection(string l_connectionString)
		{
			SqlConnection = new SQLiteConnection(l_connectionString);
			SqlConnection.Update += new SQLiteUpdateEventHandler(Connection_Update);
		}

		private void Connection_Update(object sender, UpdateEventArgs e)
		{
			if (MPrUpdate != null)
			{
				MPrUpdateEventArgs r_evt;
				r_evt.SqlUpdateEventArgs = e;
				MPrUpdate(r_evt);
			}
		}
		#endregion
		
		#region public methods		
			public MPrSQLTransaction BeginTransaction()
			{return new MPrSQLTransaction() {SqlTransaction = SqlConnection.BeginTransaction()};}

		~MPrSQLConnection()
		{
			deleteLocks();
			if (p_watcher != null)
			{
				p_watcher.Dispose();
				p_watcher = null;
			}
			if (SqlConnection != null)
				SqlConnection.Dispose();
		}

		public void Dispose()
		{
			deleteLocks();
			if (p_watcher != null)
			{
				p_watcher.Dispose();
				p_watcher = null;
			}
			if (SqlConnection != null) 
				SqlConnection.Dispose();
			GC.SuppressFinalize(this);
		}

		public void Open()
		{
			if (p_isReadOnly && p_watcher != null)
				p_watcher.EnableRaisingEvents = true;
			if (SqlConnection != null)
				SqlConnection.Open();
		}

		
		public void Close()
		{
			if (p_isReadOnly && p_watcher != null)
				p_watcher.EnableRaisingEvents = false;
			if (SqlConnection != null)
				SqlConnection.Close();
		}
		public ConnectionState State
		{get {return SqlConnection.State;}}
		
		public void SetPassword(string l_passwd)
		{	SqlConnection.SetPassword(l_passwd);}
		
		public void ChangePassword(string l_passwd)
		{SqlConnection.ChangePassword(l_passwd);}

		public void SetPassword(Byte[] l_passwd)
		{SqlConnection.SetPassword(l_passwd);}

		public void ChangePassword(Byte[] l_passwd)
		{SqlConnection.ChangePassword(l_passwd);}

		public MPrSQLCommand CreateCommand()
		{return new MPrSQLCommand(this);}

		public string ConnectionString
		{
			get
			{
				if (SqlConnection != null)
					return SqlConnection.ConnectionString;
				else
					return null;
			}
			set
			{
				if (SqlConnection != null)
					SqlConnection.ConnectionString = value;
			}
		}
		#endregion

		#region non-public methods
		/// <summary>
		/// Paths are joined by plain concatenation, so the folder must end with a separator. For
		/// example, folder D:\data\ with name orders and lock name site1 gives "data
		/// source=D:\data\orders.db" and the lock file D:\data\mprlks\site1.mpr_lock. The ref flag
		/// returns the mode the connection ended in.
		/// </summary>
		public void OpenConnection(string l_sourceStr_DBPATH_IPADDR, string l_dbName, string l_lockName, ref bool l_isReadOnly, Byte[] l_passwdByte)
		{
			string r_DBPath = l_sourceStr_DBPATH_IPADDR;
			initNetworkDriveInfo(r_DBPath);

			p_DBFileName = l_dbName+".db";
			SQLiteConnection r_connection;
			string r_connStr = "data source="+r_DBPath+p_DBFileName;
			try
			{
				if (l_isReadOnly)
				{
					r_connStr	+= "; READ ONLY = true";
					p_isReadOnly = true;
				}
				else
				{
					if (l_lockName != null)
					{
						p_lockFile = r_DBPath+MPrLockDir+@"\"+l_lockName+".mpr_lock";
						createHiddenDirectory(r_DBPath, MPrLockDir);
						openLockFileWithTimeOut();
					}
						
				}
				r_connection = new SQLiteConnection(r_connStr);
				try
				{
					r_connection.Open();
					if (l_passwdByte != null)
						r_connection.ChangePassword(l_passwdByte);
				}
				catch
				{
					// If the first open or key change fails, close and retry with the key set
					// before opening.
					r_connection.Close();
					if (l_passwdByte != null)
						r_connection.SetPassword(l_passwdByte);
					r_connection.Open();
				}
			}
			catch (Exception r_eOpen)
			{
				try
				{
						// Any first failure of a writer, including a held lock or a lock time-out,
						// turns this instance read-only. READ ONLY is added only when the database
						// file exists. A caller who asked for read-only goes straight to the outer
						// catch.
						if (!l_isReadOnly)
						{
							p_isReadOnly = true;
							if (File.Exists(r_DBPath+p_DBFileName))
							{r_connStr	= r_connStr	+ "; READ ONLY = true";}
						}
						else throw r_eOpen;
					r_connection = new SQLiteConnection(r_connStr);
					try
					{
						r_connection.Open();
						if (l_passwdByte != null)
							r_connection.ChangePassword(l_passwdByte);
					}
					catch
					{
						r_connection.Close();
						if (l_passwdByte != null)
							r_connection.SetPassword(l_passwdByte);
						r_connection.Open();
					}
				}
				catch (Exception r_eRetry)
				{
					// After the second failure the event carries the connection string and the
					// error text unless IgnorePathError was set. The instance then holds an
					// unopened empty connection, and no exception reaches the caller.
					if (!p_ignoreDirPathError && DBConnectionLost != null)
						DBConnectionLost("Cannot open database: " + r_connStr + "\r\n" + r_eRetry.Message, null);
					r_connection = new SQLiteConnection();
				}
			}
			l_isReadOnly = p_isReadOnly;
			SqlConnection = r_connection;
			SqlConnection.Update += new SQLiteUpdateEventHandler(Connection_Update);
		}

		private void openLockFileWithTimeOut()
		{
			// File.Open runs on a worker thread so that a stalled share cannot hold up opening for
			// more than 5 seconds. A finished worker that left a null stream means the open threw,
			// and the caller's catch turns that into a read-only retry.
			Thread r_threadObj = new Thread(new ThreadStart(openLockFile));
			r_threadObj.Start();
			if(r_threadObj.Join(TimeSpan.FromSeconds(5)))
			{
				if (p_lockStream == null)
				{
					throw new Exception("file is locked");
				}
			}
			else
			{
				throw new Exception("file read open time out");
			}
		}
		private void openLockFile()
		{
			p_lockStream = null;
			try
			{
				// Share mode Delete lets others delete this file but not open it, so a second
				// writer's open throws and the stream stays null.
				p_lockStream = File.Open(p_lockFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Delete);
			}
			catch (Exception){}
		}

		private void deleteLocks()
		{
            if (p_lockStream != null)
            {
                p_lockStream.Close();
                p_lockStream.Dispose();
                p_lockStream = null;
            }
			if (p_watcher != null)
				p_watcher.Changed -= new FileSystemEventHandler(watcher_Changed);
			// Only writer instances delete the lock file; an instance that fell back to read-only
			// leaves it in place.
			if (p_lockFile != null && !p_isReadOnly && File.Exists(p_lockFile))
				File.Delete(p_lockFile);
		}

		private bool createHiddenDirectory(string l_path, string l_dirName)
		{
			string r_fullPath = l_path+l_dirName;
			// Only the database folder's drive check may raise DBConnectionLost; a missing lock
			// folder on a reachable drive is created, and a lost drive also leads here to creation.
			if (!ChkIfDriveReadyElseSendAlert(l_path) || !Directory.Exists(r_fullPath))
			{
				//create the lock directory if it doesnt exist.
				try
				{
					DirectorySecurity r_directorySecurity = new DirectorySecurity(l_path, 
						AccessControlSections.Owner);
					FileSystemAccessRule r_directoryAccess = new FileSystemAccessRule("Everyone", FileSystemRights.Modify, AccessControlType.Allow);
					r_directorySecurity.AddAccessRule(r_directoryAccess);
					//create the directory.
					DirectoryInfo	r_dirInfoObj = Directory.CreateDirectory(r_fullPath, r_directorySecurity);
					//set the directory hidden attributes
					r_dirInfoObj.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
					return true;
				}
				catch
				{
					return false;
				}
			}
			else return true;
		}

		private bool initNetworkDriveInfo(string l_path)
		{
			p_dirInfo = new DirectoryInfo(l_path);
			DirectoryInfo	r_root = p_dirInfo.Root;
			try
			{
				DriveInfo r_driveInfoObj = new DriveInfo(r_root.ToString());
				if (r_driveInfoObj.DriveType == DriveType.Network)
				{ p_isNetworkDrive = true;}
			}
			catch
			{ p_isNetworkDrive = true; }
			return false;
		}

		/// <summary>
		///This is check if the drive is connected even in the case of network disturbance.
		///The default timeout on Directory.Exists is too high. So we are timing out on the request
		///by our target timeout.
		/// </summary>
		/// <param name="l_fullPath">Path to test</param>
		/// <returns></returns>
		internal bool ChkIfDriveReadyElseSendAlert(string l_fullPath)
		{
			bool exists = false, threadTerminated;
			Thread worker;
			// A null path means the database folder saved by OpenConnection; without one, the
			// check reports false.
			if (l_fullPath == null)
			{
				if (p_dirInfo != null)
					l_fullPath = p_dirInfo.FullName;
				else
					return false;
			}
			// On network drives Directory.Exists runs on worker threads: first with 2.5 seconds
			// allowed, then, if the folder was not found, a second try with 1.5 seconds, so a
			// missing share waits at most about 4 seconds. A time-out or a second miss raises
			// DBConnectionLost. Local paths are checked directly and raise nothing.
			if (p_isNetworkDrive)
			{
				worker = new Thread(() => {exists = Directory.Exists(l_fullPath);});
				worker.Priority = ThreadPriority.Highest;
				//let us start the thread!!!
				worker.Start();
				//let this thread wait till our target and execution time out.
				//2.5 seconds is our default timeout.
				threadTerminated = worker.Join(2500);
				//the execution has passed the target time and before the completion of the thread. Kill the thread.
				if (!(threadTerminated))
				{
					exists = false;
					worker.Abort();
					if (DBConnectionLost != null)
						DBConnectionLost(this.ConnectionString, null);
				}
				else if (!exists)
				{
					worker = new Thread(() => {exists = Directory.Exists(l_fullPath);});
					worker.Priority = ThreadPriority.Highest;
					//let us start the thread!!!
					worker.Start();
					//let this thread wait till our target and execution time out.
					//1.5 seconds is our default timeout.
					threadTerminated = worker.Join(1500);
					//the execution has passed the target time and before the completion of the thread. Kill the thread.
					if (!(threadTerminated))
					{
						exists = false;
						worker.Abort();
						if (DBConnectionLost != null)
							DBConnectionLost(this.ConnectionString, null);
					}
					else if (!exists)
					{
						if (DBConnectionLost != null)
							DBConnectionLost(this.ConnectionString, null);
					}
				}							
			}
			else
				exists = Directory.Exists(l_fullPath);
			return exists;
		}

		/// <summary>
		/// Takes effect only on an open connection. The filter is the file name saved by
		/// OpenConnection, so l_dbName is not used and OpenConnection must run first.
		/// </summary>
		public void WatchForUpdates(string l_pathConnectionStr, string l_dbName)
		{
			if (this.SqlConnection.State == ConnectionState.Open)
			{
				p_watcher = new FileSystemWatcher();
				p_watcher.Path = l_pathConnectionStr;
				p_watcher.Filter = p_DBFileName;
				p_watcher.NotifyFilter = NotifyFilters.LastWrite;
				p_watcher.Changed += new FileSystemEventHandler(watcher_Changed);
				p_watcher.EnableRaisingEvents = true;
			}
		}

		private void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			// Only read-only instances forward the change, so writers never receive DBModified.
			if (e.ChangeType == WatcherChangeTypes.Changed && DBModified != null && p_isReadOnly)
				DBModified(sender, e);
		}
		#endregion
		#region public properties
		public string DBName
		{
			get
			{return p_DBFileName;}
		}

		public bool IgnorePathError
		{
			set
			{p_ignoreDirPathError = value;}
		}
		#endregion
	}
}
