using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BravaTec;
using EvreZa;
using MAOtoConfiguration;
using PelteVik;
using Xunit;

namespace MAOtoCopy.Tests
{
    public class EngineTests
    {
        [Fact]
        public void DirToCopy_finds_the_copy_folder_by_its_marker()
        {
            Configuration c = Helpers.configuration("", Helpers.temp());
            DirToCopy dirToCopy = new DirToCopy(c);
            // No marker yet, so the copy folder is not found.
            Assert.Null(dirToCopy.findPath());
            Assert.True(dirToCopy.createID());
            Assert.True(dirToCopy.exist());
            Assert.Equal(c.folder_to_copy, dirToCopy.findPath());

            // The copy folder found on another drive: deleteID removes the marker there.
            c.folder_to_copy = "E:" + c.folder_to_copy;
            Assert.NotNull(dirToCopy.findPath());
            Assert.True(dirToCopy.deleteID());
            Assert.Null(dirToCopy.findPath());
        }

        [Fact]
        public void Eligible_records_changes_by_the_save_and_ignore_patterns()
        {
            string dir = Helpers.temp();
            Configuration c = Helpers.configuration(dir, "");
            // Patterns are split on ';' and matched without regard to case: *.TXT accepts a.txt.
            c.extensions_to_save = "*.doc; *.TXT";
            // ? stands for exactly one character: ~a.doc is ignored, ~ab.doc is kept.
            c.extensions_to_ignore = "~?.*";
            Eligible eligible = new Eligible(c);
            Assert.True(eligible.canBeListHistory(Helpers.history("copy", "/d/a.txt", FileType.FILE_DIRECTORY)));
            Assert.False(eligible.canBeListHistory(Helpers.history("copy", "/d/a.pdf", FileType.FILE_DIRECTORY)));
            Assert.False(eligible.canBeListHistory(Helpers.history("copy", "/d/~a.doc", FileType.FILE_DIRECTORY)));
            Assert.True(eligible.canBeListHistory(Helpers.history("copy", "/d/~ab.doc", FileType.FILE_DIRECTORY)));
            // Folders, the watched folder itself and deletions pass whatever the patterns say.
            Assert.True(eligible.canBeListHistory(Helpers.history("copy", "/d/folder", FileType.FOLDER)));
            Assert.True(eligible.canBeListHistory(Helpers.history("copy", dir, FileType.FILE_DIRECTORY)));
            Assert.True(eligible.canBeListHistory(Helpers.history("delete", "/d/a.pdf", FileType.FILE_DIRECTORY)));

            History rename = Helpers.history("rename", "/d/a.txt", FileType.FILE_DIRECTORY);
            rename.oldfilename = "/d/a.pdf";
            // A rename passes if either name passes: a.pdf→a.txt yes, a.pdf→b.pdf no, b.doc→b.pdf
            // yes.
            Assert.True(eligible.canBeListHistory(rename));
            rename.filename = "/d/b.pdf";
            Assert.False(eligible.canBeListHistory(rename));
            rename.oldfilename = "/d/b.doc";
            Assert.True(eligible.canBeListHistory(rename));

            // With no patterns set, every name passes.
            Assert.True(new Eligible(Helpers.configuration(dir, "")).canBeListHistory(Helpers.history("copy", "/d/~a.pdf", FileType.FILE)));
        }

        [Fact]
        public void Eligible_refuses_to_replay_a_copy_larger_than_max_size()
        {
            string file = Path.Combine(Helpers.temp(), "big.txt");
            // 2 * 1024 * 1024 bytes: refused with max_size 1, accepted with 2, and 0 sets no
            // limit.
            File.WriteAllBytes(file, new byte[2 * 1024 * 1024]);
            Configuration c = Helpers.configuration("", "");
            c.extensions_to_ignore = "*.tmp";
            History copy = Helpers.history("copy", file, FileType.FILE);
            c.max_size = 1;
            Assert.False(new Eligible(c).canBeApplyHistory(copy));
            Assert.True(new Eligible(c).canBeApplyHistory(Helpers.history("delete", file, FileType.FILE)));
            c.max_size = 2;
            Assert.True(new Eligible(c).canBeApplyHistory(copy));
            c.max_size = 0;
            Assert.True(new Eligible(c).canBeApplyHistory(copy));
            // The ignore pattern still applies when there is no size limit.
            Assert.False(new Eligible(c).canBeApplyHistory(Helpers.history("copy", file + ".tmp", FileType.FILE)));
        }

        [Fact]
        public void ApplyHistory_copies_eligible_rows_and_marks_the_others_no_valid()
        {
            string watched = Helpers.temp();
            Configuration c = Helpers.configuration(watched, Helpers.temp());
            c.extensions_to_ignore = "*.tmp";
            // Without the marker the copy folder could not be found.
            new DirToCopy(c).createID();
            List<History> rows = new List<History>();
            foreach (string name in new[] { "a+b.txt", "b.tmp" })
            {
                File.WriteAllText(Path.Combine(watched, name), name);
                History h = Helpers.history("copy", Path.Combine(watched, name), FileType.FILE);
                h.id_configuration = c.id;
                rows.Add(h);
            }
            HistoryDB historyDB = new HistoryDB();
            Assert.True(historyDB.add(rows));

            ApplyHistory applyHistory = new ApplyHistory(c);
            applyHistory.Start();
            // Start returns at once; the replay ends when isStarted turns false.
            Assert.True(Helpers.waitFor(() => !applyHistory.isStarted()));

            // The copy keeps the full watched path under folder_to_copy, e.g. /tmp/x + /tmp/y +
            // /a+b.txt.
            Assert.Equal("a+b.txt", File.ReadAllText(c.folder_to_copy + watched + "/a+b.txt"));
            Assert.False(File.Exists(c.folder_to_copy + watched + "/b.tmp"));
            List<History> saved = historyDB.getHistories("where id_configuration = '" + c.id + "' order by id");
            // In id order: the copied row is done, the ignored .tmp row no_valid.
            Assert.Equal(new[] { "done", "no_valid" }, saved.Select(h => h.action));
        }

        [Fact]
        public void ListHistory_add_saves_files_and_folders_into_history_db()
        {
            string watched = Helpers.temp();
            Configuration c = Helpers.configuration(watched, Helpers.temp());
            Directory.CreateDirectory(Path.Combine(watched, "sub"));
            File.WriteAllText(Path.Combine(watched, "a.txt"), "a");
            ListHistory listHistory = new ListHistory(c);
            foreach (string name in new[] { "a.txt", "sub" })
            {
                History h = Helpers.history("copy", Path.Combine(watched, name), FileType.FILE_DIRECTORY);
                h.id_configuration = c.id;
                listHistory.add(h);
            }

            HistoryDB historyDB = new HistoryDB();
            string where = "where id_configuration = '" + c.id + "' order by filename";
            Assert.True(Helpers.waitFor(() => historyDB.getHistories(where).Count == 2));
            // FILE_DIRECTORY is stored as FILE or FOLDER after what is on disk; a.txt sorts before
            // sub.
            Assert.Equal(new[] { FileType.FILE, FileType.FOLDER }, historyDB.getHistories(where).Select(h => h.filetype));
            // Saving empties the list.
            Assert.Equal(0, listHistory.getNbElements());
        }

        [Fact]
        public void ListHistory_registers_lists_built_at_once_for_one_id()
        {
            for (int round = 0; round < 200; round++)
            {
                Configuration c = Helpers.configuration("", "");
                Barrier barrier = new Barrier(4);
                // The barrier releases four constructors together for one id, 200 times;
                // LongRunning gives each task its own thread, so the barrier of 4 cannot wait
                // forever on a small pool.
                Task[] tasks = Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() => { barrier.SignalAndWait(); new ListHistory(c); }, TaskCreationOptions.LongRunning)).ToArray();
                Task.WaitAll(tasks);
                Assert.NotNull(ListHistory.get(c.id).getList());
            }
        }

        [Fact]
        public void The_program_mirrors_a_written_file_into_the_copy_folder()
        {
            string watched = Helpers.temp();
            Configuration c = Helpers.configuration(watched, Helpers.temp());
            // An empty id makes setConfiguration assign one.
            c.id = "";
            c.status = ActivateOption.ACTIVATE;
            ConfigurationDB configurationDB = new ConfigurationDB();
            Assert.True(configurationDB.setConfiguration(c));
            new DirToCopy(c).createID();

            Program.start();
            try
            {
                File.WriteAllText(Path.Combine(watched, "a.txt"), "hello");
                string copy = c.folder_to_copy + watched + "/a.txt";
                Assert.True(Helpers.waitFor(() => File.Exists(copy) && File.ReadAllText(copy) == "hello"));
                HistoryDB historyDB = new HistoryDB();
                Assert.True(Helpers.waitFor(() => historyDB.selectCount("where id_configuration = '" + c.id + "' and action = 'done'") > 0));
                // Exactly one START_WATCHER entry for this configuration.
                Assert.Equal(1, new EventlogDB().selectCount("where id_configuration = '" + c.id + "' and type = " + Messagetype.START_WATCHER));
            }
            finally
            {
                // Stopping and deleting keep this active configuration out of the other tests.
                Program.stop();
                configurationDB.delConfiguration(c);
            }
        }
    }
}
