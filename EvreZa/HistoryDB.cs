/*
 * Keeps a log of file changes in a SQLite table named history, stored in history.db under the
 * user's local application data folder. The constructor creates the table when the base class
 * reports it missing. Each method opens its own connection, runs one statement or batch, closes
 * it, and returns the result. Errors never propagate: the message is appended to the inherited
 * error string and written to debug output, and the method returns false, 0, -1 or whatever list
 * it had built so far. New row ids come from a static counter shared by all instances and seeded
 * from max(id) on first insert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

using Finisar.SQLite;

using SyvoZa;

namespace EvreZa
{
	/// <summary>
	/// Description of HistoryDB.
	/// </summary>
	public class HistoryDB : MADatabase
	{
		SqliteDB sqliteDB = new SqliteDB();
		Hashtable histories = new Hashtable();
		/// <summary>
		/// Static so it can be passed to the base constructor before any instance field exists.
		/// </summary>
		static string workDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MeldeRiaConfiguration\\";
		/// <summary>
		/// -1 means the counter has not been seeded yet; add checks for it before its first insert.
		/// </summary>
		static int lastId = -1;
		
		public HistoryDB() :base(HistoryDB.workDir,"history.db"){
			
			if (!isCreated()) {
				buildDB();
			}
		}
		
		public bool buildDB() {
			bool ret = false;
			try {
				this.sqliteDB.connect(databaseFile);
				// The key combines id, date and id_configuration, so id alone is not declared
				// unique.
				ret = sqliteDB.execute("CREATE TABLE history (" +
				                       "id INTEGER , "+
				                       "date DateTime NOT NULL ," +
				                       "filename text DEFAULT ''," +
				                       "oldfilename text DEFAULT ''," +
				                       "changetype text DEFAULT ''," +
				                       "id_configuration char(40) DEFAULT ''," +
				                       "filetype int DEFAULT 0," +
				                       "action varchar(10)," +
				                       "user varchar(40)," +
				                       "PRIMARY KEY (id,date,id_configuration))", 1);
				this.sqliteDB.close();
                                       
			} catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			return ret;
		}
		
		/// <summary>
		/// Sets lastId to one past the largest stored id. For example, a max of 7 gives 8. On an
		/// empty table max(id) is NULL and Convert.ToInt32 throws, so the catch leaves lastId at 1.
		/// Any other failure also leaves it at 1.
		/// </summary>
		void setLastID() {
			SqliteSelect listHistoriesSelect = null;
			try {
				lastId = 1;
				this.sqliteDB.connect(databaseFile);
				listHistoriesSelect = sqliteDB.select("select max(id) from history");
				SQLiteDataReader reader = listHistoriesSelect.reader;
				while (reader.Read()) {
					lastId = Convert.ToInt32(reader["max(id)"]);
					lastId ++;
				}
				this.sqliteDB.close();
			} 
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				if (listHistoriesSelect != null)
					listHistoriesSelect.Close();
				this.sqliteDB.close();
			}
		}
		
		/// <summary>
		/// Reads every row matching the clause. The clause is appended after a space, so "where id
		/// = 3" yields "select * from history where id = 3". Only filename and oldfilename are
		/// passed back through unFormatData.
		/// </summary>
		public List<History> getHistories(string constraint) {
			if (constraint == null || constraint.CompareTo("") == 0)
				constraint = "";
			else
				constraint = " " + constraint;
			
			List<History> _list = new List<History>();
			SqliteSelect listHistoriesSelect = null;
			try {
				this.sqliteDB.connect(databaseFile);
				listHistoriesSelect = sqliteDB.select("select * from history" + constraint);
				SQLiteDataReader reader = listHistoriesSelect.reader;
				Debug.WriteLine ("select * from history" + constraint);
				while (reader.Read()) {
					History history = new History();
					history.date = (DateTime)reader["date"];
					history.filename = SqliteDB.unFormatData((string)reader["filename"]);
					history.oldfilename = SqliteDB.unFormatData((string)reader["oldfilename"]);
					history.changetype = (string)reader["changetype"];
					history.id_configuration = (string)reader["id_configuration"];
					history.filetype = Convert.ToInt32(reader["filetype"]);
					history.action = (string)reader["action"];
					history.user = (string)reader["user"];
					history.id = Convert.ToInt32(reader["id"]);
					
					
					_list.Add(history);
				}
				this.sqliteDB.close();
			} 
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				if (listHistoriesSelect != null)
					listHistoriesSelect.Close();
				this.sqliteDB.close();
			}
			return _list;
			
		}
		
		/// <summary>
		/// Maps each int key (a row id) to a new action and sends all updates as one
		/// semicolon-joined string. The update count passed along is the number of entries. An
		/// empty table returns true without connecting. A key that is not an int throws in the
		/// foreach and makes the method return false.
		/// </summary>
		public bool setAction(Hashtable actions) {
			bool ret = false;
			try {
				if (actions.Keys.Count == 0)
					return true;
				this.sqliteDB.connect(databaseFile);
				string request = "";
				int nb = 0;
				foreach (int idHisto in actions.Keys) {
					String val = (String)actions[idHisto];
					request += "update history set action = '" + SqliteDB.formatData(val) + "' where id = " + idHisto + ";";
					nb ++;
				}
				Debug.WriteLine ("DO:" + request);
				ret = this.sqliteDB.update(request,nb);
				this.sqliteDB.close();
			}
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			return ret;
		}
		
		/// <summary>
		/// Sets the action of every row with this id, escaping the text with formatData.
		/// </summary>
		public bool setAction(int id,string action) {
			bool ret = false;
			try {
				this.sqliteDB.connect(databaseFile);
				ret = this.sqliteDB.update("update history set action = '"+SqliteDB.formatData(action)+"' where id = " + id, 1);
				this.sqliteDB.close();
			}
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			return ret;
		}
		
		
		/// <summary>
		/// Inserts the histories as multi-row inserts of at most 500 rows each. For example, 1200
		/// items give batches of 500, 500 and 200. Each batch uses its own connection. An empty
		/// list returns false. The result is true only if every batch succeeds.
		/// </summary>
		public bool add(List<History> listHistory) {
			bool ret = false;
			try {
				int j = 0;
				string query = "";
				// The row builder leaves a trailing comma after the last tuple; this pattern
				// strips it before the statement is sent.
				Regex end = new Regex(",$");
				ret = listHistory.Count > 0;
				if (lastId == -1) {
					setLastID();
				}
				foreach (History history in listHistory) {
					if (j == 0) {
						query = "insert into history (id,date,filename,oldfilename,changetype,id_configuration,filetype,action,user) Values ";
						
					}
					j ++;
					
					// The "s" format gives yyyy-MM-ddTHH:mm:ss; swapping T for a space stores
					// yyyy-MM-dd HH:mm:ss.
					string date = String.Format("{0:s}", history.date).Replace('T',' ');
					query += "("+lastId+",'"
						+ date + "','" 
						+ SqliteDB.formatData(history.filename) + "','" 
						+ SqliteDB.formatData(history.oldfilename) + "','" 
						+ SqliteDB.formatData(history.changetype) + "','" 
						+ SqliteDB.formatData(history.id_configuration) + "','" 
						+ SqliteDB.formatData(history.filetype.ToString()) + "','" 
						+ SqliteDB.formatData(history.action) + "','" 
						+ SqliteDB.formatData(history.user) + "'),";
					// The counter advances per row as the query is built, even if that batch's
					// insert later fails.
					lastId ++;
					
					if (j==500) {
						query = end.Replace(query,"");
						this.sqliteDB.connect(databaseFile);
						ret = this.sqliteDB.insert(query,j) && ret;
						this.sqliteDB.close();
						j = 0;
					}
				}
				
				if (j !=0) {
					query = end.Replace(query,"");
					this.sqliteDB.connect(databaseFile);
					ret = this.sqliteDB.insert(query,j) && ret;
					this.sqliteDB.close();
				}

			} 
			catch (Exception e) {
				ret = false;
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			return ret;
		}
		
		/// <summary>
		/// Inserts one row under the current lastId, then advances the counter. If the insert
		/// throws, the counter is not advanced.
		/// </summary>
		public bool add(History history) {
			bool ret = false;
			try {
				if (lastId == -1) {
					setLastID();
				}
				string date = String.Format("{0:s}", history.date).Replace('T',' ');
				
				this.sqliteDB.connect(databaseFile);
				ret = this.sqliteDB.insert("insert into history (id,date,filename,oldfilename,changetype,id_configuration,filetype,action,user) Values (" + lastId + ",'" 
				                           + date + "','" 
				                           + SqliteDB.formatData(history.filename) + "','" 
				                           + SqliteDB.formatData(history.oldfilename) + "','" 
				                           + SqliteDB.formatData(history.changetype) + "','" 
				                           + SqliteDB.formatData(history.id_configuration) + "','" 
				                           + SqliteDB.formatData(history.filetype.ToString()) + "','" 
				                           + SqliteDB.formatData(history.action) + "','" 
				                           + SqliteDB.formatData(history.user) + "')",1);
				lastId ++;
				this.sqliteDB.close();
			}
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			return ret;
		}
		
		/// <summary>
		/// The argument is appended raw after "delete from history ", so null or empty deletes
		/// every row. The result is true whenever no exception occurs, whatever delete returns.
		/// </summary>
		public bool deleteHistories(string request) {
			bool ret = false;
			if (request == null)
				request = "";
			try {
				this.sqliteDB.connect(databaseFile);
				
				this.sqliteDB.delete("delete from history "+request,1);
				this.sqliteDB.close();
				ret = true;
			}
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				this.sqliteDB.close();
			}
			return ret;
		}
		
		public bool vacuum() {
			bool ret = false;
			try {
				this.sqliteDB.connect(databaseFile);
				// VACUUM changes no row, so success is a count of 0.
				ret = this.sqliteDB.execute("VACUUM", 0);
				this.sqliteDB.close();
			}
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				this.sqliteDB.close();	
			}
			return ret;
			
		}
		
		/// <summary>
		/// Counts the matching rows whose filename is not NULL, since count(column) skips NULLs.
		/// Returns 0 on failure.
		/// </summary>
		public int selectCount(string constraint) {
			if (constraint == null || constraint.CompareTo("") == 0)
				constraint = "";
			else
				constraint = " " + constraint;
			
			int nbHistory = 0;
			SqliteSelect listHistoriesSelect = null;
			try {
				this.sqliteDB.connect(databaseFile);
				listHistoriesSelect = sqliteDB.select("select count(filename) from history" + constraint);
				SQLiteDataReader reader = listHistoriesSelect.reader;
				Debug.WriteLine ("select filename from history" + constraint);
				if (reader.Read()) {
					nbHistory = Convert.ToInt32(reader["count(filename)"]);
				}
				this.sqliteDB.close();
			} 
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				if (listHistoriesSelect != null)
					listHistoriesSelect.Close();
				this.sqliteDB.close();
			}
			return nbHistory;
		}
		
		/// <summary>
		/// Counts distinct filenames among the matching rows by using them as keys of a local
		/// table, so filenames a, b, a give 2. Returns -1 on failure.
		/// </summary>
		public int getNbHistory(string constraint) {
			if (constraint == null || constraint.CompareTo("") == 0)
				constraint = "";
			else
				constraint = " " + constraint;
			
			int nbHistory = -1;
			SqliteSelect listHistoriesSelect = null;
			try {
				// This local table shadows the field of the same name, so each call starts from an
				// empty set.
				Hashtable histories = new Hashtable();
				this.sqliteDB.connect(databaseFile);
				listHistoriesSelect = sqliteDB.select("select filename from history" + constraint);
				SQLiteDataReader reader = listHistoriesSelect.reader;
				Debug.WriteLine ("select filename from history" + constraint);
				while (reader.Read()) {
					String s = (String)reader["filename"];
					if (!histories.ContainsKey(s)) {
						histories.Add (s,1);
					}
				}
				this.sqliteDB.close();
				nbHistory = histories.Keys.Count;
			} 
			catch (Exception e) {
				error += e.Message;
				Debug.WriteLine("===========================================================");
				Debug.WriteLine (this.ToString() + ":" + e.Message);
			}
			finally {
				if (listHistoriesSelect != null)
					listHistoriesSelect.Close();
				this.sqliteDB.close();
			}
			return nbHistory;
		}
		
	}
}
