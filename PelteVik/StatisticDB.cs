/*
 * Stores Statistic records in a SQLite table named statistic, in a database file under the local
 * application data folder. The table is created when the base class reports the database isn't
 * created yet. Each method opens the connection, runs statements built by string concatenation and
 * closes it again. Failures append their message to the inherited error text and return false or
 * an empty list rather than throwing. Record ids come from a static counter that is seeded from
 * max(id) once per process and then advanced in memory. For each configuration, the row dated
 * 2014-01-01 00:00:00 acts as a totals row that updateField recreates once per process and then
 * overwrites field by field.
 */
using System;
using System.Collections.Generic;
using Finisar.SQLite;
using SyvoZa;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PelteVik
{
    public class StatisticDB : MADatabase
    {
        /// <summary>
        /// The folder ends in a backslash and is passed with "statistic.db" to the base
        /// constructor.
        /// </summary>
        private static String workDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MAOtoConfiguration\\";
        private SqliteDB sqliteDB = new SqliteDB();
        /// <summary>
        /// Static, so it is shared by every StatisticDB in the process. Any value up to 0 means it
        /// hasn't been seeded from the table yet; a positive value is the id most recently handed
        /// out.
        /// </summary>
        private static int lastId = -1;

        private Hashtable statistics = new Hashtable();
    
        /// <summary>
        /// The table is built only when the base class says the database doesn't exist yet, so an
        /// existing file keeps its rows.
        /// </summary>
        public StatisticDB():base(workDir,"statistic.db")
        {
            if ( ! isCreated() )
            {
                buildDB();
            }
           
        }
        /// <summary>
        /// Returns the result of the CREATE statement. If an exception is thrown, the message goes
        /// to error, the debug output and the console, and the method returns false.
        /// </summary>
        public Boolean buildDB()
        {
            Boolean ret = false;
            try
            {
                sqliteDB.connect(databaseFile);
                // The primary key combines id, date and configuration, so uniqueness doesn't rest
                // on id alone.
                ret = sqliteDB.execute("CREATE TABLE statistic ("
                    + "id INTEGER AUTO_INCREMENT DEFAULT 0, "
                    + "date DateTime NOT NULL ,"
                    // YYYY-MM-DD HH:mm:ss.SSS
                    + "id_configuration char(40) DEFAULT '',"
                    + "save_history_to_rename int DEFAULT 0,"
                    + "save_history_to_delete int DEFAULT 0,"
                    + "save_history_to_copy int DEFAULT 0,"
                    + "apply_history_to_rename int DEFAULT 0,"
                    + "apply_history_to_delete int DEFAULT 0,"
                    + "apply_history_to_copy int DEFAULT 0,"
                    + "PRIMARY KEY (id,date,id_configuration)"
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
        /// Advances lastId to the next id to use. On the first call it reads max(id): a maximum of
        /// 41 gives 42. Later calls give 43, 44 and so on with no further query, so rows inserted
        /// by other writers aren't seen after seeding.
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
                // It is set to 1 before the query, so if the maximum can't be read it stays 1 and
                // ids start there.
                lastId = 1;
                sqliteDB.connect(databaseFile);
                c = sqliteDB.select("select max(id) from statistic");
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
        /// The constraint is appended raw after a space, so "where id = 3" gives "select * from
        /// statistic where id = 3". A null or empty constraint returns every row. Rows read before
        /// an exception stay in the returned list.
        /// </summary>
        public List<Statistic> getStatistics(String constraint)
        {
            SQLiteDataReader reader = null;
           
            if (constraint == null || constraint.CompareTo("") == 0)
            {
                constraint = "";
            }
            else
            {
                constraint = " " + constraint;
            }
            List<Statistic> ret = new List<Statistic>();
            SqliteSelect c = null;
            try
            {
                sqliteDB.connect(databaseFile);
                c = sqliteDB.select("select * from statistic" + constraint);
                reader = c.reader;
                System.Diagnostics.Debug.WriteLine("select * from statistic" + constraint);
                while (reader.Read())
                {
                    Statistic statistic = new Statistic();
                    // A direct cast, so the date column must come back from the reader as a
                    // DateTime.
                    statistic.date = (DateTime)reader["date"];
                    statistic.id_configuration = (String)reader["id_configuration"];
                    statistic.save_history_to_rename = Convert.ToInt32(reader["save_history_to_rename"]);
                    statistic.save_history_to_delete = Convert.ToInt32(reader["save_history_to_delete"]);
                    statistic.save_history_to_copy = Convert.ToInt32(reader["save_history_to_copy"]);
                    statistic.apply_history_to_rename = Convert.ToInt32(reader["apply_history_to_rename"]);
                    statistic.apply_history_to_delete = Convert.ToInt32(reader["apply_history_to_delete"]);
                    statistic.apply_history_to_copy = Convert.ToInt32(reader["apply_history_to_copy"]);
                    statistic.id = Convert.ToInt32(reader["id"]);
                    ret.Add(statistic);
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
        /// Inserts in multi-row statements of up to 300 rows each. The result is true only when
        /// every batch is written, and batches already sent stay written if a later one fails. An
        /// empty list sends nothing and returns false.
        /// </summary>
        public Boolean add(List<Statistic> listStatistic)
        {
            Boolean ret = false;
            try
            {
                // count is the number of rows in the current batch and goes back to 0 after each
                // batch is sent.
                int count = 0;
                String sqlInsert = "";
                // A regular expression to remove last caracter (",")
                Regex regex = new Regex(",$");
                // This is the starting value. Each batch result is then combined with AND, so one
                // failure keeps the result false.
                ret = listStatistic.Count > 0;
                foreach (Statistic e in listStatistic)
                {
                    if (count == 0)
                    {
                        sqlInsert = "insert into statistic Values ";

                    }
                    count++;
                    // Each row takes the next value of the shared counter, so ids are consecutive
                    // within a call.
                    setLastID();
                    // The "s" format gives "2014-01-01T00:00:00", and replacing T gives
                    // "2014-01-01 00:00:00". This matches the literal date used by the 2014-01-01
                    // lookups.
                    String sdate = String.Format("{0:s}", e.date).Replace('T', ' ');
                    sqlInsert += "("
                        + lastId + ",'"
                        + sdate + "','"
                        + SqliteDB.formatData(e.id_configuration) + "','"
                        + e.save_history_to_rename + "','"
                        + e.save_history_to_delete + "','"
                        + e.save_history_to_copy + "','"
                        + e.apply_history_to_rename + "','"
                        + e.apply_history_to_delete + "','"
                        + e.apply_history_to_copy + "'"
                        + "),";
                    // Example: 650 records are sent as batches of 300, 300 and 50, and the last 50
                    // are handled after the loop.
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
                // This sends the partial batch that the loop left over.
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
                // An exception in any batch makes the result false, even after earlier batches
                // succeeded.
                ret = false;
                error += e.Message;
                Debug.WriteLine(this.ToString() + ":" + e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Inserts one record with the next id from the shared counter and the same date format as
        /// the batch insert. Returns the insert result, or false after an exception.
        /// </summary>
        public Boolean add(Statistic statistic)
        {

            try
            {
                Boolean ret = false;

                String sdate = String.Format("{0:s}", statistic.date).Replace('T', ' ');
                sqliteDB.connect(databaseFile);
                setLastID();
                ret = sqliteDB.insert("insert into statistic Values ("
                        + lastId + ",'"
                        + sdate + "','"
                        + SqliteDB.formatData(statistic.id_configuration) + "','"
                        + statistic.save_history_to_rename + "','"
                        + statistic.save_history_to_delete + "','"
                        + statistic.save_history_to_copy + "','"
                        + statistic.apply_history_to_rename + "','"
                        + statistic.apply_history_to_delete + "','"
                        + statistic.apply_history_to_copy + "'"
                        + ")", 1);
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
        /// Returns the 2014-01-01 totals row for the configuration only when exactly one such row
        /// exists. With none or with several rows it returns null.
        /// </summary>
        public Statistic getStatistic20140101(String id_configuration)
        {
            List<Statistic> l = getStatistics("where id_configuration = '" + SqliteDB.formatData(id_configuration) + "' and date = '2014-01-01 00:00:00'");
            if (l.Count == 1)
            {
                System.Diagnostics.Debug.WriteLine("getStatistic20140101:+" + l[0].apply_history_to_copy);
                return l[0];
            }
            System.Diagnostics.Debug.WriteLine("getStatistic20140101:-");
            return null;

        }

        /// <summary>
        /// Holds the configuration ids whose totals row has been recreated since the process
        /// started. It is static, so every instance shares it.
        /// </summary>
        private static Hashtable _Fields2014Created = new Hashtable();

        /// <summary>
        /// Sets one column of a configuration's 2014-01-01 totals row to value, replacing what was
        /// there rather than adding to it. Returns the update result, or false for a bad field name
        /// or an exception.
        /// </summary>
        public Boolean updateField(String id_configuration, String field_name, int value)
        {
            try
            {
                Boolean ret = false;
                // The column name is put into the SQL text directly, so only identifier-shaped
                // names are accepted.
                if (field_name == null || !Regex.IsMatch(field_name, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    return false;
                }
                // A null id_configuration makes this lookup throw, and the catch then returns
                // false.
                if (!_Fields2014Created.ContainsKey(id_configuration))
                {
                    // On the first update for a configuration in this process, the old totals row
                    // is deleted and replaced by a new Statistic whose counters are all zero.
                    // Counts from earlier runs therefore restart at zero.
                    deleteStatistics("where id_configuration = '" + SqliteDB.formatData(id_configuration) + "' and date = '2014-01-01 00:00:00'");
                    Statistic s = new Statistic();
                    // The id is recorded before the insert, so the row is not recreated again in
                    // this process even if the insert fails.
                    _Fields2014Created.Add(id_configuration, true);
                    System.Diagnostics.Debug.WriteLine(this + " Create entry 2014-01-01 for YES :" + id_configuration);
                    s.id_configuration = id_configuration;
                    add(s);
                }
                sqliteDB.connect(databaseFile);
                ret = sqliteDB.update("update statistic set "
                    + field_name
                    + " = "
                    + value
                    + "  where id_configuration = '"
                    + SqliteDB.formatData(id_configuration)
                    + "' and date = '2014-01-01 00:00:00'", 1);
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
         /// The constraint follows "delete from statistic " unchanged, so a null or empty
         /// constraint deletes every row.
         /// </summary>
         public Boolean deleteStatistics(String constraint)
        {
            Boolean ret = false;
            if (constraint == null)
            {
                constraint = "";
            }

            try
            {
                sqliteDB.connect(databaseFile);

                sqliteDB.execute("delete from statistic " + constraint);
                sqliteDB.close();
                // True means only that no exception was thrown; the result of execute is not
                // checked.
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

    }
}
