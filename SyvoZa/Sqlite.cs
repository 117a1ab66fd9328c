/*
 * Sends SQL text to SQLite files through one SyvoZaExecute queue per database path.
 * SqliteDB.connect finds or creates that executor. execute and select wrap the text in a
 * SqliteRequest, queue it and call start, which runs the head of the queue on the calling thread
 * and writes the outcome back into the request. A non-select succeeds only when its affected-row
 * count equals the count the caller expects. A select returns an open reader and connection that
 * the caller frees through SqliteSelect.Close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Finisar.SQLite;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace SyvoZa
{
	/// <summary>
	/// Carries one statement in and its outcome out. cr keeps -1 unless ExecuteNonQuery returned,
	/// and reader and sql_con stay open after a select until close is called.
	/// </summary>
	public class SqliteRequest
	{
		public object objResult;
		public bool isSelect = false;
		public string request = "";
		public string errorException = "";
		public int cr = -1;

		public SQLiteDataReader reader = null;
		public SQLiteConnection sql_con;

		/// <summary>
		/// Either field may still be null when the select failed before it was set; the reader is
		/// closed before its connection.
		/// </summary>
		public void close() {
			if (reader != null) reader.Close ();

			if (sql_con != null) {
				sql_con.Close ();
			}
				
		}
	}

	/// <summary>
	/// Holds the pending requests for one database file in arrival order and runs them one at a
	/// time; addQuery and start both lock on the instance.
	/// </summary>
	internal class SyvoZaExecute
	{
		int id = 0;
		string _database = "";
		System.Collections.Generic.List<SqliteRequest> queries = new System.Collections.Generic.List<SqliteRequest>();
		string connect_str = "";

		public SyvoZaExecute(string database) {
			id++;
			_database = database;
			open ();
		}

		public void addQuery(SqliteRequest txtQuery) {
			lock(this) {
				queries.Add(txtQuery);
			}
		}

		/// <summary>
		/// When the file is missing it is created with New=True and given the one-column table
		/// toto, so later plain connections find an existing database; failures are only logged.
		/// </summary>
		public void open() {
		
			try {
				
				connect_str = "Data Source=" + _database + ";Version=3;Compress=True";
			
				if ( File.Exists(_database) == false) {
					Debug.WriteLine("Data Source=" + _database + ";New=True;Version=3;Compress=True");
										
					using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _database + ";New=True;Version=3;Compress=True")) 
					{
						using (SQLiteCommand cmd = new SQLiteCommand ("create table toto (id integer)", conn)) {
							cmd.Connection.Open();
							cmd.ExecuteNonQuery ();
							cmd.Dispose ();
						}
						conn.Close ();
					}
					
				}	
			}
			catch (Exception e)
			{
				Debug.WriteLine (Thread.CurrentThread.Name + " open() Exception :" + e.Message + " ========== ");
			}

		}



		/// <summary>
		/// Opens a new connection for each select and leaves both it and the reader open on the
		/// request; on error the reader stays null and the message goes to errorException.
		/// </summary>
		public  void execute_select(SqliteRequest request) {
			request.reader = null;

			try {
				
				string r = request.request;
				Debug.WriteLine("Select:" + r);

				SQLiteConnection conn = new SQLiteConnection (connect_str);
				conn.Open();
				request.sql_con = conn;

				SQLiteCommand cmd = new SQLiteCommand(r, conn);
				request.reader = cmd.ExecuteReader();
			}
			catch (SQLiteException sqex) {
				
				request.errorException = sqex.Message;

				Debug.WriteLine(":Exception :" +  sqex.ToString() + "\n Type: " + sqex.GetType().ToString() + "\n StackTrce: " + sqex.StackTrace + "\n Hash code is : " + sqex.GetHashCode().ToString() + "\n Message is : " + sqex.Message + "Hashcode is : " + sqex.GetHashCode().ToString() + "Source is : " + sqex.Source);
				
			}
			catch (Exception e) {
				request.errorException = e.Message;
				Debug.WriteLine("Exception:" + e.Message);
			}
		}

		/// <summary>
		/// Runs every non-select statement, opening and disposing its own connection; cr gets
		/// ExecuteNonQuery's count, e.g. an UPDATE matching 3 rows gives 3.
		/// </summary>
		private void execute_insert(SqliteRequest request) {
			try
			{
				
				using (SQLiteConnection conn = new SQLiteConnection (connect_str)) 
				{
					
					using (SQLiteCommand cmd = new SQLiteCommand (request.request, conn)) {
						cmd.Connection.Open();
						request.cr = cmd.ExecuteNonQuery ();
						Debug.WriteLine (Thread.CurrentThread.Name + " " + request.request+ " cr:" + request.cr);
						cmd.Connection.Close();
					}

					conn.Close ();
				}
			}
			catch (SQLiteException sqex) {
				request.errorException = sqex.Message;
				Debug.WriteLine("");
				Debug.WriteLine(Thread.CurrentThread.Name + " Exception :" + sqex.Message);
			}
			catch (Exception e) {
				Debug.WriteLine("");
				Debug.WriteLine(Thread.CurrentThread.Name + " Exception :" + e.Message) ;
				Debug.WriteLine("");
				request.errorException = e.Message;
			}
		}

		/// <summary>
		/// Takes the head of the queue, then removes it even if running it threw, so a failing
		/// request does not hold up the ones behind it.
		/// </summary>
		void doAction() {
			try {
				SqliteRequest r = queries.ElementAt(0);

				if (r.isSelect)
				{
					execute_select(r);
				}
				else {
					execute_insert(r);
				}
			} catch (Exception e) { 
				Debug.WriteLine("");
				Debug.WriteLine(Thread.CurrentThread.Name + " Exception :" + e.Message);
			
			}

			if (queries.Count > 0) queries.RemoveAt(0);


		}

		/// <summary>
		/// With more than one request queued, the caller waits on the monitor, which releases the
		/// lock, and after a pulse runs whatever request is then at the head; otherwise it runs the
		/// head at once.
		/// </summary>
		public void start() {
			lock (this) {
				if (queries.Count > 1)
				{
					// On attend que le thread soit libre pour le réveiller
					try
					{
						Debug.WriteLine("    " + Thread.CurrentThread.Name + " (wait for starting) ");
						Monitor.Wait(this);
						doAction();
					}
					catch (SynchronizationLockException sle)
					{
						Debug.WriteLine(Thread.CurrentThread.Name + ": " + sle);
					}
					catch (ThreadInterruptedException e)
					{
						Debug.WriteLine(Thread.CurrentThread.Name + ": " + e);
					}
				}
				else {
					Debug.WriteLine("    " + Thread.CurrentThread.Name + " Start ");
					doAction();

					// Wakes one thread blocked in the Wait above so the next queued request gets
					// run.
					if (queries.Count > 1)
					{
						Monitor.Pulse(this);
					}
				}
			}
		}
	}

	public class SqliteSelect
	{
		public string errorException = "";
		public SQLiteDataReader reader;
		private SqliteRequest _sr;
		 
		public void setSqliteRequest(SqliteRequest sr) {
			_sr = sr;
		}

		public void Close() {
			_sr.close();
		}
	}

	/// <summary>
	/// connect must come before execute or select, since both lock on and use es.
	/// </summary>
	public class SqliteDB
	{
		private string errorException = "";
		
		/// <summary>
		/// One SyvoZaExecute per database path, shared by every SqliteDB instance, so all
		/// requests for a file go through one queue.
		/// </summary>
		private static Hashtable executeSQLs = new Hashtable();

		SyvoZaExecute es;



		public static string formatData(string s)
		{
			// Single quotes are doubled, SQL's own escape in a string literal, so the text is
			// stored as it is and unFormatData has nothing to undo.
			return  s.Replace ("'", "''");
		}
	
		public static string unFormatData(string s)
		{
			return s;
		}

		/// <summary>
		/// Returns true on every path; locking the shared table makes two instances connecting to
		/// one path at once end up with the same executor.
		/// </summary>
		public bool connect(string database) {
			bool result = false;
			lock (executeSQLs) {
				if (executeSQLs.ContainsKey(database))
				{
					es = (SyvoZaExecute) executeSQLs[database];
				}
				else {
					es =new SyvoZaExecute (database);
					executeSQLs.Add (database, es);
				}
				result = true;
			}
			return result;
		}

		/// <summary>
		/// delete, update and insert all pass straight to execute; the count is the number of
		/// affected rows expected.
		/// </summary>
		public bool delete(string query, int nbRecordToDelete) {
			return execute(query, nbRecordToDelete);
		}

		public bool update(string query, int nbRecordToUpdate) {
			return execute(query, nbRecordToUpdate);
		}

		public bool insert(string query, int nbRecordToInsert)
		{
			return execute(query, nbRecordToInsert);
		}


		/// <summary>
		/// Expects exactly one affected row, so a statement touching 0 or 2 rows returns false.
		/// </summary>
		public bool execute(string query) {
			return execute(query, 1);
		}

		/// <summary>
		/// A mismatched count copies the request's message, which is empty when the statement ran
		/// but touched another number of rows; errorException is not reset on success.
		/// </summary>
		public bool execute(string query, int nbRecord) {
			
			bool result = false;
			lock (es)
			{
				Debug.WriteLine(this + " " + query);
				SqliteRequest ra = new SqliteRequest();
				ra.request = query;
				es.addQuery(ra);
				es.start();

				if (ra.cr == nbRecord)
				{
					result = true;
				}
				else
				{
					errorException = ra.errorException;
				}
				Debug.WriteLine(this + " done " + errorException);
			}
			return result;
		}


		/// <summary>
		/// The returned reader is null when the query failed; the caller reads its rows, then calls
		/// Close to free the connection.
		/// </summary>
		public SqliteSelect select(string query)
		{
			SqliteSelect result = new SqliteSelect();
			
			lock (es)
			{
				SqliteRequest ra = new SqliteRequest();
				ra.request = query;
				ra.isSelect = true;
				es.addQuery(ra);
				es.start();

				result.reader = ra.reader;
				result.setSqliteRequest(ra);
				result.errorException = ra.errorException;
			}
			return result;
		}

		/// <summary>
		/// Holds the message from the last failed execute; select errors go to the returned
		/// SqliteSelect instead.
		/// </summary>
		public string getErrorException() {
			return errorException;
		}

		public void close() {
			
		}
	}
}
