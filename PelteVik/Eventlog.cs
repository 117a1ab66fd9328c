using System;
using System.Collections.Generic;
using Finisar.SQLite;
using SyvoZa;
using System.Diagnostics;
using System.Collections;
using System.Text.RegularExpressions;

namespace PelteVik
{
    /// <summary>
    /// One log entry. The defaults match the column defaults, except date, which stays
    /// DateTime.MinValue unless it is set.
    /// </summary>
    public class Eventlog
    {
        public int id =0;
        public DateTime date;
        public int type = 0;
        public String id_configuration = "";
        public String file = "";
        public String error = "";
        public String action = "";
    }
    /// <summary>
    /// Stores event log entries in eventlog.db under the same folder and with the same error
    /// handling as StatisticDB.
    /// </summary>
    public class EventlogDB : MADatabase
    {

        private static String workDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MAOtoConfiguration\\";
        private SqliteDB sqliteDB = new SqliteDB();
        /// <summary>
        /// This has its own static sequence, kept apart from the statistic table's.
        /// </summary>
        private static int lastId = -1;
        
        private Hashtable eventlogs = new Hashtable();
    
        /// <summary>
        /// The table is created only when the file does not exist yet.
        /// </summary>
        public EventlogDB():base(workDir,"eventlog.db")
        {
            if ( ! isCreated() )
            {
                buildDB();
            }
           
        }
        public Boolean buildDB()
        {
            Boolean ret = false;
            try
            {
                sqliteDB.connect(databaseFile);
                // Rows with equal ids but a different date, type or configuration still satisfy
                // this composite key.
                ret = sqliteDB.execute("CREATE TABLE " +
                        "eventlog (id INTEGER AUTO_INCREMENT DEFAULT 0, "
                        + "date DateTime NOT NULL ,"
                        // YYYY-MM-DD HH:mm:ss.SSS
                        + "file text DEFAULT '',"
                        + "action char(10) DEFAULT '',"
                        + "error text DEFAULT '',"
                        + "id_configuration char(40) DEFAULT '',"
                        + "type int DEFAULT 0,"
                        + "PRIMARY KEY (id,date,type,id_configuration)"
                        + ")", 1);
                sqliteDB.close();
            }
            catch (Exception e)
            {
                error+=e.Message;
                Debug.WriteLine(this.ToString()+":"+e.Message);
                Console.WriteLine(this.ToString()+":"+e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Seeds from max(id) + 1 on the first call only, then adds 1 in memory. On an empty table
        /// the NULL max fails to convert, and ids start at 1.
        /// </summary>
        private void setLastID()
        {
            if (lastId > 0)
            {
                lastId++;
                return;
            }
            SqliteSelect c = null;
            try
            {
                lastId = 1;
                sqliteDB.connect(databaseFile);
                c = sqliteDB.select("select max(id) from eventlog");
                SQLiteDataReader reader = c.reader;
                while (reader.Read())
                {
                    lastId = Convert.ToInt32(reader["max(id)"]);
                    lastId++;
                }
                sqliteDB.close();
            }
            catch (Exception e)
            {
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            finally
            {
                if (c != null)
                {
                    c.Close();
                }
                sqliteDB.close();
            }

        }

        /// <summary>
        /// The constraint is raw SQL appended after the table name. Null or empty returns every
        /// row. Rows read before an error are still returned.
        /// </summary>
        public List<Eventlog> getEventlogs(String constraint)
        {

            if (constraint == null || constraint.CompareTo("") == 0)
            {
                constraint = "";
            }
            else
            {
                constraint = " " + constraint;
            }
            List<Eventlog> ret = new List<Eventlog>();
            SqliteSelect c = null;
            try
            {
                sqliteDB.connect(databaseFile);
                c = sqliteDB.select("select * from eventlog" + constraint);
                System.Diagnostics.Debug.WriteLine("select * from eventlog" + constraint);
                SQLiteDataReader reader = c.reader;
                while (reader.Read())
                {
                    Eventlog eventlog = new Eventlog();
                    eventlog.date = (DateTime)reader["date"];
                    eventlog.file = (String)reader["file"];
                    eventlog.action = (String)reader["action"];
                    // Only the error column goes through unFormatData. The file, action and
                    // configuration text come back as they are stored.
                    eventlog.error = SqliteDB.unFormatData((String)reader["error"]);
                    eventlog.id_configuration = (String)reader["id_configuration"];
                    eventlog.type = Convert.ToInt32(reader["type"]);
                    eventlog.id = Convert.ToInt32(reader["id"]);
                    ret.Add(eventlog);
                }
                sqliteDB.close();
            }
            catch (Exception e)
            {
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            finally
            {
                if (c != null)
                {
                    c.Close();
                }
                sqliteDB.close();
            }
            return ret;
        }

        /// <summary>
        /// Sends rows in multi-row inserts of at most 300. Returns true only when every batch is
        /// written, and earlier batches remain if a later one fails. An empty list returns false.
        /// </summary>
        public Boolean add(List<Eventlog> listEventlog)
        {
            Boolean ret = false;
            try
            {
                int count = 0;
                String sqlInsert = "";
                // A regular expression to remove last caracter (",")
                Regex regex = new Regex(",$");
                ret = listEventlog.Count > 0;
                foreach (Eventlog e in listEventlog)
                {
                    if (count == 0)
                    {
                        // The columns are named here, unlike the statistic insert, so the values
                        // follow this order rather than the table's.
                        sqlInsert = "insert into eventlog (id,date,file,action,error,id_configuration,type) Values ";
                     
                    }
                    count++;
                    setLastID();
                    // Gives "yyyy-MM-dd HH:mm:ss" with the T replaced; sub-second parts are lost.
                    String sdate = String.Format("{0:s}", e.date).Replace('T', ' ');
                    sqlInsert += "("
                        + lastId + ",'"
                        + sdate + "','"
                        + SqliteDB.formatData(e.file) + "','"
                        + SqliteDB.formatData(e.action) + "','"
                        + SqliteDB.formatData(e.error) + "','"
                        + SqliteDB.formatData(e.id_configuration) + "','"
                        + SqliteDB.formatData(e.type.ToString()) + "'"
                        + "),";
                    if (count == 300)
                    {
                        // remove last caractere ","
                        sqlInsert = regex.Replace(sqlInsert, "");

                        sqliteDB.connect(databaseFile);
                        ret = sqliteDB.insert(sqlInsert, count) && ret;
                        sqliteDB.close();
                        count = 0;
                    }
                }
                if (count != 0)
                {
                    // remove last caractere ","
                    sqlInsert = regex.Replace(sqlInsert, "");

                    sqliteDB.connect(databaseFile);
                    ret = sqliteDB.insert(sqlInsert, count) && ret;
                    sqliteDB.close();
                }

            }
            catch (Exception e)
            {
                ret = false;
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            return ret;
        }

        public Boolean add(Eventlog eventlog)
        {

            try
            {
                Boolean ret = false;

                String sdate = String.Format("{0:s}", eventlog.date).Replace('T', ' ');
                sqliteDB.connect(databaseFile);
                // setLastID's close does not end this insert: SqliteDB opens a connection per request.
                setLastID();
                ret = sqliteDB.insert("insert into eventlog (id,date,file,action,error,id_configuration,type) Values ("
                        + lastId + ",'"
                        + sdate + "','"
                        + SqliteDB.formatData(eventlog.file) + "','"
                        + SqliteDB.formatData(eventlog.action) + "','"
                        + SqliteDB.formatData(eventlog.error) + "','"
                        + SqliteDB.formatData(eventlog.id_configuration) + "','"
                        + SqliteDB.formatData(eventlog.type.ToString()) + "'"
                        + ")",1);
                sqliteDB.close();
                return ret;

            }
            catch (Exception e)
            {
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            return false;
        }

         /// <summary>
         /// Null deletes all entries. Returns true unless an exception is thrown, whether or not
         /// rows matched.
         /// </summary>
         public Boolean deleteEventlogs(String constraint)
        {
            Boolean ret = false;
            if (constraint == null)
            {
                constraint = "";
            }

            try
            {
                sqliteDB.connect(databaseFile);
                Debug.WriteLine(this.ToString()+":delete from eventlog " + constraint);
                sqliteDB.delete("delete from eventlog " + constraint,1);
                sqliteDB.close();
                ret = true;
            }
            catch (Exception e)
            {
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            finally
            {
                sqliteDB.close();
            }
            return ret;
        }

         /// <summary>
         /// Counts rows whose error column is not NULL, since count(column) skips NULLs. Returns 0
         /// on error or on no match.
         /// </summary>
         public int selectCount(String constraint)
        {
            if (constraint == null || constraint.CompareTo("") == 0)
            {
                constraint = "";
            }
            else
            {
                constraint = " " + constraint;
            }
            int count = 0;
            SqliteSelect c = null;
            try
            {
                sqliteDB.connect(databaseFile);
                c = sqliteDB.select("select count(error) from eventlog" + constraint);
                System.Diagnostics.Debug.WriteLine("select count(error) from eventlog" + constraint);
                SQLiteDataReader reader = c.reader;
                if (reader.Read())
                {
                    System.Diagnostics.Debug.WriteLine("NB");
                    count = Convert.ToInt32(reader["count(error)"]);
                }
                sqliteDB.close();
            }
            catch (Exception e)
            {
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            finally
            {
                if (c != null)
                {
                    c.Close();
                }
                sqliteDB.close();
            }
            return count;
        }

    }
}
