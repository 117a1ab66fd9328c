/*
 * Replays recorded file-system changes for one configuration onto its mirror folder, on a
 * background thread. A static table holds one instance per configuration id, and a static event
 * reports progress and errors. Start spawns a helper thread, which spawns the worker
 * synchronizeFiles. Pause, Resume, Suspend and Stop steer the worker through two ManualResetEvents
 * that it checks between history entries. The worker reads pending histories newest first, maps
 * folder renames, and applies the newest copy, delete or rename for each path. It then writes each
 * entry's outcome back through HistoryDB, and a 20-second timer retries while the mirror folder is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Timers;
using System.IO;
using MAOtoConfiguration;
using EvreZa;
using PelteVik;
using System.Text.RegularExpressions;

namespace BravaTec
{
    /// <summary>
    /// Inherits _configuration from IDconfiguration; the constructor sets it, and the registry is
    /// keyed on its id.
    /// </summary>
    public class ApplyHistory : IDconfiguration
    {
        public delegate void ApplyHistoryEventHandler(Object sender, InfoWatcher e);
        /// <summary>
        /// Static, so each subscriber receives messages from every configuration's instance; the
        /// sender argument tells them apart.
        /// </summary>
        public static event ApplyHistoryEventHandler InfoWatcher;

        /// <summary>
        /// Holds the latest instance for each configuration id; every access locks the table
        /// itself.
        /// </summary>
        private static Hashtable applyHistory = new Hashtable();
        /// <summary>
        /// Records whether the mirror folder was found on the previous run, so FOLDER_NOT_FOUND is
        /// raised only when it goes from found to missing. It starts true, so the first miss is
        /// reported.
        /// </summary>
        private bool isConnected = true;

        /// <summary>
        /// Runs synchronizeFiles; Stop joins it.
        /// </summary>
        private Thread _thread;
        private System.Timers.Timer timer;
        /// <summary>
        /// Set to ask the worker to leave at its next entry; it is polled with WaitOne(0), so the
        /// worker never blocks on it.
        /// </summary>
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signalled means running. Reset makes the worker block before its next entry until Set is
        /// called; it starts signalled.
        /// </summary>
        private ManualResetEvent _pauseEvent = new ManualResetEvent(true);

        public Eligible eligible;
        /// <summary>
        /// Maps a drive-less old folder path to its newest drive-less name. It is rebuilt at the
        /// start of each run and read by getLast and getNewFullPath.
        /// </summary>
        private Hashtable lastDirectories;

        /// <summary>
        /// Greedy, so it strips everything up to the last colon; for D:\data\a.txt it leaves
        /// \data\a.txt.
        /// </summary>
        private Regex regex_drive = new Regex("^.+:");
        /// <summary>
        /// Collapses runs of backslashes to one, so joining folder_to_copy, a separator and a path
        /// that already starts with a backslash gives a single separator.
        /// </summary>
        private Regex regex_slash = new Regex(@"\\+");

        /// <summary>
        /// Counts constructions; Start and startSynchronizeFiles append it to thread names.
        /// </summary>
        public static int call = 0;

        /// <summary>
        /// True from Start until the worker ends a run or Stop runs; connect_volume checks it
        /// before starting a run.
        /// </summary>
        private bool _isStarted = false;
        /// <summary>
        /// Holds the message of the last CopyFile failure; it is read right after the call that set
        /// it.
        /// </summary>
        private String errorCopy = "";
        

        /// <summary>
        /// Registers this instance under the configuration id, replacing any earlier one, so get
        /// returns the newest.
        /// </summary>
        public ApplyHistory(Configuration configuration)
        {
            this._configuration = configuration;
            this.eligible = new Eligible(configuration);
            call++;
            lock (ApplyHistory.applyHistory)
            {
                if (ApplyHistory.applyHistory.ContainsKey(_configuration.id))
                {
                    ApplyHistory.applyHistory.Remove(_configuration.id);
                }
                ApplyHistory.applyHistory.Add(configuration.id, this);
            }
        }

        /// <summary>
        /// Raises the shared static event on whichever thread calls it, which is the worker or a
        /// timer thread.
        /// </summary>
        protected virtual void OnInfoWatcher(InfoWatcher e)
        {
            if (InfoWatcher != null)
            {
                InfoWatcher(this, e);
            }
        }

        public static bool exist(String id)
        {
            lock (ApplyHistory.applyHistory)
            {
                return ApplyHistory.applyHistory.ContainsKey(id);
            }
        }

        /// <summary>
        /// Returns null when no instance is registered for id, because the Hashtable indexer yields
        /// null for a missing key.
        /// </summary>
        public static ApplyHistory get(String id)
        {
            lock (ApplyHistory.applyHistory)
            {
                return ApplyHistory.applyHistory[id] as ApplyHistory;
            }
        }

        /// <summary>
        /// Takes effect only between history entries, where the worker waits on _pauseEvent; an
        /// entry already in progress finishes first.
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();
        }

        public void Resume()
        {
            _pauseEvent.Set();
        }

        /// <summary>
        /// Leaves _isStarted false, so a later Start can begin a new run.
        /// </summary>
        public void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// Locks this, which synchronizeFiles holds for its whole run, so the call waits until any
        /// running pass ends.
        /// </summary>
        public bool isStarted()
        {
            lock (this)
            {
                return this._isStarted;
            }
        }

        /// <summary>
        /// The steps run in order. The retry timer is disabled first so it cannot start a new run,
        /// and then shutdown is set. Pause is set next, so a paused worker wakes and sees the
        /// shutdown, and Join waits for the worker to return before the flag is written.
        /// </summary>
        private void Stop(bool isSuspend)
        {
            close_try_connect_volume();
            _shutdownEvent.Set();
            _pauseEvent.Set();
            if (_thread != null)
            {
                _thread.Join();
            }
            this._isStarted = isSuspend;
        }

        /// <summary>
        /// Runs on the helper thread from Start. It resets shutdown and signals pause before
        /// creating the worker, so a previous Stop or Pause does not end or freeze the new run.
        /// </summary>
        private void startSynchronizeFiles()
        {
            _shutdownEvent.Reset();
            _pauseEvent.Set();
            _thread = new Thread(synchronizeFiles);
            _thread.Name = "    ApplyHistory(c)" + call; _thread.Start();
        }

        /// <summary>
        /// Sets _isStarted before any thread runs, so a connect_volume tick in between sees the run
        /// as begun. The helper thread returns as soon as the worker is launched.
        /// </summary>
        public void Start()
        {           
            _isStarted = true;
            Thread t = new Thread(startSynchronizeFiles);
            t.Name = "    ApplyHistory(m)" + call; t.Start();
        }


        /// <summary>
        /// Drops the drive part via regex_drive; the result is used for dones keys and for
        /// destination paths.
        /// </summary>
        private string cleanDrive(string folder)
        {
            return regex_drive.Replace(folder, "");
        }

        /// <summary>
        /// Rebuilds the source path used for a copy from three parts. The root comes from the
        /// original path, and the directory comes from the drive-less path after a lookup in
        /// lastDirectories. The original file name is appended last, and the lookup matches only
        /// the whole drive-less path.
        /// </summary>
        private string getNewFullPath(String file)
        {
            String drive = Path.GetPathRoot(file);
            String f = regex_drive.Replace(file, "");
            if(lastDirectories.ContainsKey(f))
                f = (String)lastDirectories[f];

            String p = Path.GetDirectoryName(f);
            return drive + p + "\\" + Path.GetFileName(file);
        }

        /// <summary>
        /// Marks the run as over; each normal return of synchronizeFiles calls it.
        /// </summary>
        private void closeSynchronizeFiles()
        {
            this._isStarted = false;
        }

        /// <summary>
        /// Timer callback on a pool thread every 20 seconds. Once DirToCopy finds the mirror path
        /// and no run is active, it disables the timer, announces the start and begins a run.
        /// </summary>
        private void connect_volume(object sender, ElapsedEventArgs e)
        {
            DirToCopy dirToCopy = new DirToCopy(this._configuration);
            string path = dirToCopy.findPath();
            if (path != null && ! _isStarted)
            {
                close_try_connect_volume();
                InfoWatcher eventargs = new InfoWatcher();
                eventargs.type = Messagetype.START_WATCHER_AFTER;
                eventargs.message = Properties.Resources.start_watcher.Replace("%1", this._configuration.folder_to_save);
                OnInfoWatcher(eventargs);
                this.Start();
            }
        }

        /// <summary>
        /// Disables, detaches and drops the retry timer, so try_connect_volume builds a fresh one
        /// next time. It does nothing when no timer exists.
        /// </summary>
        private void close_try_connect_volume()
        {
            if (this.timer != null)
            {
                this.timer.Enabled = false;            
                this.timer.Elapsed -= new System.Timers.ElapsedEventHandler(this.connect_volume);              
                this.timer = null;
            }
        }

        /// <summary>
        /// Arms the auto-repeating 20-second retry; the timer keeps firing until
        /// close_try_connect_volume runs.
        /// </summary>
        public void try_connect_volume()
        {
            if(timer == null)
                this.timer = new System.Timers.Timer(20*1000);

            this.timer.AutoReset = true;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.connect_volume);
            this.timer.Enabled = true;
        }

        private void resumeAfterSuspend(object sender, ElapsedEventArgs e)
        {
            Resume();
        }

        /// <summary>
        /// Pauses the worker now and resumes it after a one-shot 10-second timer. A Resume or Stop
        /// in between still applies; the timer's Resume then only sets an event that is already
        /// set.
        /// </summary>
        public void Suspend()
        {
            //sleep mode 10
            System.Timers.Timer resumeTimer = new System.Timers.Timer(10 * 1000);
            resumeTimer.AutoReset = false;
            resumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(resumeAfterSuspend);
            resumeTimer.Enabled = true;
            this.Pause();
        }
        

        /// <summary>
        /// Runs one pass under lock(this). The statistic field holds the pending count at start, a
        /// sampled remaining count during the loop and 0 at the end.
        /// </summary>
        private void synchronizeFiles()
        {
            lock (this)
            {
                HistoryDB historyDB = new HistoryDB();
                // Pending entries are those not yet marked error, done or no_valid, for this
                // configuration only; quotes in the id are doubled to fit the SQL literal. Entries
                // come newest first, so the first entry seen for a path is its latest change.
                List<History> histories = historyDB.getHistories("where action != 'error' and action != 'done' and action != 'no_valid' and id_configuration = '" + (this._configuration.id ?? "").Replace("'", "''") + "' order by id desc");

                /* Stat */
                StatisticDB statisticDB = new StatisticDB();
                statisticDB.updateField(this._configuration.id, "apply_history_to_copy", histories.Count);

                DirToCopy dirToCopy = new DirToCopy(this._configuration);
                // Null means the mirror folder could not be located. Otherwise the found path
                // replaces folder_to_copy in the shared Configuration, and every destination path
                // below is built from it.
                string path = dirToCopy.findPath();
         

                // Returns without marking any entry, so the next run's query picks them up again.
                if(path == null)
                {
                    if(isConnected)
                    {
                        InfoWatcher eventargs = new InfoWatcher();
                        eventargs.type = Messagetype.FOLDER_NOT_FOUND;
                        eventargs.action = "connect";
                        eventargs.message = Properties.Resources.folder_not_found.Replace("%1", _configuration.folder_to_copy).Replace("%2", _configuration.volume_name);
                        OnInfoWatcher(eventargs);
                    }
                    isConnected = false;
                    closeSynchronizeFiles(); //fermeture de la lecture
                    return;
                }
                else
                {
                    isConnected = true;
                    _configuration.folder_to_copy = path;
                }

                // First pass, which builds the folder rename map. Walking newest first, a rename
                // whose new name was renamed again later points at that later name, so chains
                // collapse. For example, with renames A to B (id 1) and then B to C (id 2), id 2
                // adds B→C; id 1 then finds B mapped to C and adds A→C. Only the first mapping
                // kept for an old name survives.
                lastDirectories = new Hashtable();
                foreach (History history in histories)
                {
                    // Leaving here writes nothing to the database, because no entry has been
                    // applied yet.
                    if (_shutdownEvent.WaitOne(0))
                    {
                        closeSynchronizeFiles(); //fermeture de la lecture
                        return;
                    }
                    _pauseEvent.WaitOne(Timeout.Infinite);

                    //Si un renom ya on met le nom, a jour.
                    if (history.filetype == FileType.FOLDER && history.action.CompareTo(Action.RENAME) == 0)
                    {
                        String filename = regex_drive.Replace(history.filename, "");
                        String oldfilename = regex_drive.Replace(history.oldfilename, "");

                        if (lastDirectories.ContainsKey(filename))
                            filename = (String)lastDirectories[filename];

                        if (!lastDirectories.ContainsKey(oldfilename))
                        {
                            lastDirectories.Add(oldfilename, filename);
                        }
                    }
                }

                // Holds each drive-less path plus type already handled this run. Since entries
                // arrive newest first, older entries for the same key are skipped but still marked
                // done.
                Hashtable dones = new Hashtable();

                int nb_copy = 0;
                int nb_delete = 0;
                int nb_rename = 0;
                int notValid = 0;

                // Maps history.id to its outcome string; it is written to the database after the
                // loop or on shutdown.
                Hashtable actions = new Hashtable();
                // Counts delete and rename failures as well as copy failures; any nonzero value
                // raises one ERRORS summary at the end.
                int nb_copy_error = 0;

                // Sampling step for progress updates: step = round(count/50)+1, so the remaining
                // count is written about 50 times per run. Example: 200 histories gives step = 5.
                Decimal step = (Math.Round(histories.Count / ((Decimal) 50)) + 1);
                // Offset within each sample window. Decimal Math.Round rounds halves to even, so
                // step = 5 gives round(2.5)+1 = 3, and updates fire at n = 198, 193, and so on.
                // When step = 1, n % 1 is always 0 and never equals offset, so no intermediate
                // updates are written.
                Decimal offset = (Math.Round(step/2)+1);
                int n = histories.Count;
                foreach (History history in histories)
                {
                    if (n % step == offset)
                    {
                        statisticDB.updateField(this._configuration.id, "apply_history_to_copy", n);
                    }
                    n--;    
                    
                    // Saves the outcomes gathered so far before leaving, so entries already
                    // applied are not read as pending next run.
                    if (_shutdownEvent.WaitOne(0))
                    {
                        //Flush history
                        historyDB.setAction(actions);

                        closeSynchronizeFiles(); //fermeture de la lecture
                        return;
                    }
                    _pauseEvent.WaitOne(Timeout.Infinite);

                    String filename = cleanDrive(history.filename);
                    String oldfilename = cleanDrive(history.oldfilename);
                    String fullFilename = getNewFullPath(history.filename);

                    // path_filename uses the remapped new name, and path_oldfilename uses the
                    // remapped old name for file renames. path_normal_old_filename keeps the
                    // unmapped old name. For a folder rename, getLast(old) already returns the new
                    // name, which would make the move source equal the target.
                    String path_filename = regex_slash.Replace(this._configuration.folder_to_copy+"\\"+getLast(filename), "\\");
                    String path_oldfilename = regex_slash.Replace(this._configuration.folder_to_copy + "\\" + getLast(oldfilename), "\\");
                    String path_normal_old_filename = regex_slash.Replace(this._configuration.folder_to_copy+"\\"+oldfilename, "\\");

                    // Entries that Eligible rejects are marked no_valid and never touched on disk.
                    if(eligible.canBeApplyHistory(history))
                    {
                        // Stays true when an entry is skipped as already handled or its action
                        // matches none of the three below, so such entries are stored as done.
                        bool done = true;
                        if (history.action.CompareTo(Action.COPY) == 0)
                        {
                            // Only FILE copies do disk work; a folder copy just claims the key,
                            // which blocks older entries with that path and type.
                            if (!dones.ContainsKey(filename + "@" + history.filetype))
                            {
                                dones.Remove(filename + "@" + history.filetype);
                                dones.Add(filename + "@" + history.filetype, Action.COPY);

                                if (history.filetype == FileType.FILE)
                                {
                                    done = CopyFile(fullFilename, Path.GetDirectoryName(path_filename), path_filename);
                                    if (!done)
                                    {
                                        InfoWatcher eventargs = new InfoWatcher();
                                        eventargs.type = Messagetype.ERROR_COPY;
                                        eventargs.file = fullFilename;
                                        eventargs.message = errorCopy;
                                        eventargs.action = "copy";
                                        OnInfoWatcher(eventargs);
                                        nb_copy_error++;
                                    }
                                    else
                                    {
                                        nb_copy++;
                                    }
                                }
                            }
                        }

                        // The key always uses FileType.FILE whatever the entry's type, so a newer
                        // delete hides older FILE copies and renames of that path.
                        if (history.action.CompareTo(Action.DELETE) == 0)
                        {
                            if (!dones.ContainsKey(filename + "@" + FileType.FILE))
                            {
                                dones.Remove(filename + "@" + FileType.FILE);
                                dones.Add(filename + "@" + FileType.FILE, Action.DELETE);
                                try
                                {
                                    //On sait que l'on peut pas avoir un fichier et un dossier
                                    if (File.Exists(path_filename))
                                    {
                                        File.Delete(path_filename);
                                    }
                                    else if (Directory.Exists(path_filename))
                                    {
                                        Directory.Delete(path_filename, true);                                       
                                    }
                                    // Counted even when neither a file nor a folder exists at the
                                    // destination.
                                    nb_delete++;
                                }
                                catch (UnauthorizedAccessException error)
                                {
                                    done = false;
                                    InfoWatcher eventargs = new InfoWatcher();
                                    eventargs.type = Messagetype.ERROR_DELETE;
                                    eventargs.file = path_filename;
                                    eventargs.action = "delete";
                                    eventargs.message = error.Message;
                                    OnInfoWatcher(eventargs);
                                    nb_copy_error++;
                                }
                                catch (IOException error)
                                {
                                    done = false;
                                    InfoWatcher eventargs = new InfoWatcher();
                                    eventargs.type = Messagetype.ERROR_IOEXCEPTION;
                                    eventargs.file = path_filename;
                                    eventargs.action = "delete";
                                    eventargs.message = error.Message;
                                    OnInfoWatcher(eventargs);
                                    nb_copy_error++;
                                }
                                catch (Exception error)
                                {
                                    done = false;
                                    InfoWatcher eventargs = new InfoWatcher();
                                    eventargs.type = Messagetype.ERROR_UNKNOW;
                                    eventargs.file = path_filename;
                                    eventargs.action = "delete";
                                    eventargs.message = error.Message;
                                    OnInfoWatcher(eventargs);
                                    nb_copy_error++;
                                }
                            }
                        }

                        if (history.action.CompareTo(Action.RENAME) == 0)
                        {
                            if (!dones.ContainsKey(filename + "@" + history.filetype))
                            {
                                dones.Remove(filename + "@" + history.filetype);
                                dones.Add(filename + "@" + history.filetype, Action.RENAME);
                                // Names the source path being moved in error messages. It stays
                                // empty if the failure happens while creating the target's parent
                                // folder.
                                String pathRenameError = "";
                                try
                                {
                                     // Creates the target's parent first, so Move does not fail
                                     // for a missing destination folder.
                                     Directory.CreateDirectory(Path.GetDirectoryName(path_filename));
                                     // Folders move from the unmapped old path and files from the
                                     // remapped one.
                                     if(history.filetype == FileType.FOLDER)
                                     {
                                         pathRenameError = path_normal_old_filename;
                                         Directory.Move(path_normal_old_filename, path_filename);                                         
                                     }
                                     else
                                     {
                                         pathRenameError = path_oldfilename;
                                         File.Move(path_oldfilename, path_filename);
                                     }
                                     nb_rename++;
                                }
                                catch (UnauthorizedAccessException error)
                                {
                                    done = false;
                                    InfoWatcher eventargs = new InfoWatcher();
                                    eventargs.type = Messagetype.ERROR_RENAME;
                                    eventargs.file = path_filename;
                                    eventargs.oldfile = pathRenameError;
                                    eventargs.action = "rename";
                                    eventargs.message = error.Message;
                                    OnInfoWatcher(eventargs);
                                    nb_copy_error++;
                                }
                                catch (IOException error)
                                {
                                    // A failed move falls back to copying the current source file
                                    // to the new name, so a file rename still lands when the old
                                    // mirror copy is missing or locked. Folders have no fallback
                                    // and stay failed. errorCopy is cleared so the message carries
                                    // only this copy's error.
                                    done = false;
                                    errorCopy = "";
                                    if (history.filetype == FileType.FILE)
                                    {
                                        done = CopyFile(fullFilename, Path.GetDirectoryName(path_filename), path_filename);
                                    }

                                    if(done)
                                    {
                                        nb_rename++;
                                    }
                                    else
                                    {
                                        InfoWatcher eventargs = new InfoWatcher();
                                        eventargs.type = Messagetype.ERROR_RENAME_IOEXCEPTION;
                                        eventargs.file = path_filename;
                                        eventargs.oldfile = pathRenameError;
                                        eventargs.action = "rename";
                                        eventargs.message = error.Message + errorCopy;
                                        OnInfoWatcher(eventargs);
                                        nb_copy_error++;
                                    }
                                }
                                catch (Exception error)
                                {
                                    done = false;
                                    InfoWatcher eventargs = new InfoWatcher();
                                    eventargs.type = Messagetype.ERROR_RENAME_UNKNOW;
                                    eventargs.file = path_filename;
                                    eventargs.oldfile = pathRenameError;
                                    eventargs.action = "rename";
                                    eventargs.message = error.Message;
                                    OnInfoWatcher(eventargs);
                                    nb_copy_error++;
                                }
                            }
                        }
                        if (done)
                        {
                            actions.Add(history.id, "done");
                        }
                        else
                        {
                            actions.Add(history.id, "error");
                        }
                    }
                    else
                    {
                        notValid++;
                        actions.Add(history.id, "no_valid");
                    }
                   
                }
                // Clears the progress counter, then writes all outcomes in one call.
                statisticDB.updateField(this._configuration.id, "apply_history_to_copy", 0);
                actions = FlushHistory(actions, historyDB);

                if (nb_copy_error > 0)
                {
                    InfoWatcher eventargs = new InfoWatcher();
                    eventargs.type = Messagetype.ERRORS;
                    eventargs.message = Properties.Resources.error_copy.Replace("%1", nb_copy_error.ToString());
                    OnInfoWatcher(eventargs);
                }

                closeSynchronizeFiles(); //fermeture de la lecture
            }
        }

        /// <summary>
        /// Writes outcomes through setAction. On failure it raises FLUSH_APPLY_HISTORY_ERROR with
        /// the entry count and returns the same table; on success it returns a new empty table.
        /// </summary>
        private Hashtable FlushHistory(Hashtable actions, HistoryDB historyDB)
        {
            bool flush = historyDB.setAction(actions);
            if (!flush)
            {
                InfoWatcher eventargs = new InfoWatcher();
                eventargs.type = Messagetype.FLUSH_APPLY_HISTORY_ERROR;
                eventargs.message = Properties.Resources.execution_trace_bad_apply_save.Replace("%1", actions.Keys.Count.ToString());
                OnInfoWatcher(eventargs);
            } else {
                actions = new Hashtable();
            }

            return actions;
        }

        /// <summary>
        /// Strips the drive and returns the newest folder name when the whole path was a renamed
        /// folder, otherwise the drive-less path. Lookup is by exact key, so only the renamed
        /// folder's own path changes.
        /// </summary>
        private String getLast(String folder)
        {  
           folder = regex_drive.Replace(folder, "");
           if(lastDirectories.ContainsKey(folder))
                return (String) lastDirectories[folder];
            
            return folder;
        }

        /// <summary>
        /// Creates destDir and overwrites destFile. It returns true on success; on any exception it
        /// returns false and leaves the message in errorCopy, which is cleared at entry so a
        /// success leaves it empty.
        /// </summary>
        public bool CopyFile(string sourceFile, string destDir, string destFile)
        {
            this.errorCopy = "";
            bool copy = false;
            try
            {
                Directory.CreateDirectory(destDir);
                File.Copy(sourceFile, destFile, true);
                copy = true;
            }
            catch (UnauthorizedAccessException error)
            {
                this.errorCopy = error.Message;
            }
            catch (FileNotFoundException error)
            {
                this.errorCopy = error.Message;
            }
            catch (IOException error)
            {
                this.errorCopy = error.Message;
            }
            catch (Exception error)
            {
                this.errorCopy = error.Message;
            }
            return copy;
        }
    }
}
