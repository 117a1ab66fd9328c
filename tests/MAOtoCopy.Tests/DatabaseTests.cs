using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using EvreZa;
using MAOtoConfiguration;
using PelteVik;
using SyvoZa;
using Xunit;

namespace MAOtoCopy.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void SqliteDB_execute_is_true_only_for_the_expected_row_count_and_select_reads_back()
        {
            SqliteDB db = new SqliteDB();
            db.connect(Path.Combine(Helpers.temp(), "t.db"));
            // The second argument is the expected row count; creating a table changes 0 rows.
            db.execute("create table t (id integer)", 0);
            Assert.True(db.insert("insert into t values (1),(2)", 2));
            // The update changes both rows, not 1, so it gives false, yet stays applied: the
            // select reads 11 and 12.
            Assert.False(db.update("update t set id = id + 10", 1));
            // With no expected count, only the failure of the statement gives false; its error
            // text is kept for getErrorException.
            Assert.False(db.execute("insert into missing values (1)"));
            Assert.Contains("missing", db.getErrorException());

            SqliteSelect select = db.select("select id from t order by id");
            List<long> ids = new List<long>();
            while (select.reader.Read()) ids.Add((long)select.reader["id"]);
            select.Close();
            Assert.Equal(new List<long> { 11, 12 }, ids);
        }

        [Fact]
        public void MADatabase_removes_a_file_under_10_bytes()
        {
            string dir = Helpers.temp();
            // 3 bytes, under the 10 bytes the test is about.
            File.WriteAllText(Path.Combine(dir, "bad.db"), "bad");
            MADatabase db = new MADatabase(dir, "bad.db");
            Assert.False(db.isCreated());
            Assert.False(File.Exists(Path.Combine(dir, "bad.db")));
        }

        [Fact]
        public void ConfigurationDB_inserts_updates_reloads_with_apostrophes_and_deletes()
        {
            ConfigurationDB db = new ConfigurationDB();
            // Apostrophes, quotes and accents check that the values survive being written into
            // SQL.
            Configuration c = Helpers.configuration(@"C:\Users\O'Brien\Documents", @"E:\O'Brien");
            // An empty id makes setConfiguration insert and assign an id; the second call keeps
            // that id.
            c.id = "";
            c.name = "l'été \"£\"";
            c.extensions_to_ignore = "*.tmp";
            Assert.True(db.setConfiguration(c));
            string id = c.id;
            Assert.NotEqual("", id);
            c.max_size = 5;
            Assert.True(db.setConfiguration(c));
            Assert.Equal(id, c.id);

            // A new ConfigurationDB, so the values come back through a fresh load.
            Configuration loaded = (Configuration)new ConfigurationDB().getConfigurations()[id];
            Assert.True(loaded.CompareTo(c));

            Assert.True(db.delConfiguration(c));
            Assert.Equal("", db.getLastErrors());
            Assert.False(new ConfigurationDB().getConfigurations().ContainsKey(id));
        }

        [Fact]
        public void HistoryDB_adds_reads_marks_and_counts()
        {
            string id = Guid.NewGuid().ToString("N");
            List<History> list = new List<History>();
            // The last two rows share a filename; getNbHistory then counts 2 of the 3 rows.
            foreach (string name in new[] { @"C:\a\l'été.txt", @"C:\a\b.txt", @"C:\a\b.txt" })
            {
                History h = Helpers.history("copy", name, 1);
                h.id_configuration = id;
                list.Add(h);
            }
            HistoryDB db = new HistoryDB();
            Assert.True(db.add(list.GetRange(0, 2)));
            Assert.True(db.add(list[2]));

            List<History> rows = db.getHistories("where id_configuration = '" + id + "' order by id");
            Assert.Equal(3, rows.Count);
            Assert.Equal(@"C:\a\l'été.txt", rows[0].filename);

            Hashtable actions = new Hashtable();
            actions.Add(rows[0].id, "done");
            actions.Add(rows[1].id, "done");
            Assert.True(db.setAction(actions));
            Assert.Equal(2, db.selectCount("where id_configuration = '" + id + "' and action = 'done'"));
            Assert.Equal(2, db.getNbHistory("where id_configuration = '" + id + "'"));
        }

        [Fact]
        public void StatisticDB_updateField_sets_the_counter_and_refuses_an_invalid_field()
        {
            string id = Guid.NewGuid().ToString("N");
            StatisticDB db = new StatisticDB();
            Assert.True(db.updateField(id, "apply_history_to_copy", 7));
            Assert.Equal(7, db.getStatistic20140101(id).apply_history_to_copy);
            // A field name carrying more SQL is refused, and the counter stays 7.
            Assert.False(db.updateField(id, "apply_history_to_copy = 9, save_history_to_copy", 1));
            Assert.Equal(7, db.getStatistic20140101(id).apply_history_to_copy);
        }

        [Fact]
        public void EventlogDB_adds_reads_counts_and_deletes()
        {
            string id = Guid.NewGuid().ToString("N");
            List<Eventlog> logs = new List<Eventlog>();
            for (int i = 0; i < 2; i++)
            {
                Eventlog e = new Eventlog();
                e.date = DateTime.Now;
                e.id_configuration = id;
                e.error = "can't copy";
                logs.Add(e);
            }
            EventlogDB db = new EventlogDB();
            Assert.True(db.add(logs));
            string where = "where id_configuration = '" + id + "'";
            List<Eventlog> read = db.getEventlogs(where);
            Assert.Equal(2, read.Count);
            Assert.Equal("can't copy", read[0].error);
            Assert.Equal(2, db.selectCount(where));
            Assert.True(db.deleteEventlogs(where));
            Assert.Equal(0, db.selectCount(where));
        }
    }
}
