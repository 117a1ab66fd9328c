using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.IO;
using MAOtoConfiguration;
using EvreZa;

namespace BravaTec
{
    /// <summary>
    /// Worker that takes the changes out of the configuration's ListHistory, saves them in
    /// history.db and hands on to ApplyHistory.
    /// </summary>
    public class SaveHistory : IDconfiguration
    {
        public delegate void SaveHistoryEventHandler(Object sender, InfoWatcher e);
        public static event SaveHistoryEventHandler InfoWatcher;

        private static Hashtable saveHistory = new Hashtable();

        private Thread _thread;
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private ManualResetEvent _pauseEvent = new ManualResetEvent(true);

        public static int call = 0;

        private bool _isStarted = false;

        /// <summary>
        /// Registers this instance under the configuration id, replacing any earlier one.
        /// </summary>
        public SaveHistory(Configuration configuration)
        {
            this._configuration = configuration;
            lock (SaveHistory.saveHistory)
            {
                call++;
                SaveHistory.saveHistory.Remove(_configuration.id);
                SaveHistory.saveHistory.Add(_configuration.id, this);
            }
        }

        protected virtual void OnInfoWatcher(InfoWatcher e)
        {
            if (InfoWatcher != null)
            {
                InfoWatcher(this, e);
            }
        }

        public static bool exist(String id)
        {
            lock (SaveHistory.saveHistory)
            {
                return SaveHistory.saveHistory.ContainsKey(id);
            }
        }

        public static SaveHistory get(String id)
        {
            lock (SaveHistory.saveHistory)
            {
                return SaveHistory.saveHistory[id] as SaveHistory;
            }
        }

        /// <summary>
        /// True while the worker thread runs.
        /// </summary>
        public bool isStarted
        {
            get { lock (this) { return _isStarted; } }
        }

        /// <summary>
        /// Taken under the worker's lock, so the worker is held between two steps when it returns.
        /// </summary>
        public void Pause()
        {
            lock (this) { _pauseEvent.Reset(); }
        }

        /// <summary>
        /// Starts the worker again when it ended while the caller appended, so no entry is left.
        /// </summary>
        public void Resume()
        {
            _pauseEvent.Set();
            Start();
        }

        /// <summary>
        /// Does nothing while the worker already runs.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (_isStarted) return;
                _isStarted = true;
                _shutdownEvent.Reset();
                _pauseEvent.Set();
                _thread = new Thread(saveHistories);
                _thread.Name = "    SaveHistory" + call; _thread.Start();
            }
        }

        public void Stop()
        {
            _shutdownEvent.Set();
            _pauseEvent.Set();
            if (_thread != null)
            {
                _thread.Join();
            }
        }

        /// <summary>
        /// Loops until the list is empty or a save fails; the entries of a failed save go back in
        /// the list and are saved with the next ones.
        /// </summary>
        private void saveHistories()
        {
            ListHistory listHistory = ListHistory.get(getId());
            HistoryDB historyDB = new HistoryDB();
            while (true)
            {
                _pauseEvent.WaitOne(Timeout.Infinite);
                List<History> histories = new List<History>();
                lock (this)
                {
                    if (!_pauseEvent.WaitOne(0)) continue;
                    // Ends under the lock that Start takes, so an entry appended after this has a
                    // new run.
                    if (_shutdownEvent.WaitOne(0) || listHistory.getNbElements() == 0)
                    {
                        _isStarted = false;
                        return;
                    }
                    while (listHistory.getNbElements() > 0)
                    {
                        histories.Add(listHistory.getElementAt(0));
                        listHistory.RemoveElementAt(0);
                    }
                }

                // The watcher does not know the kind of what changed; what is on the disk tells.
                foreach (History history in histories)
                {
                    if (history.filetype == FileType.FILE_DIRECTORY && history.action.CompareTo(Action.DELETE) != 0)
                    {
                        if (Directory.Exists(history.filename)) history.filetype = FileType.FOLDER;
                        else if (File.Exists(history.filename)) history.filetype = FileType.FILE;
                    }
                }

                if (!historyDB.add(histories))
                {
                    lock (this)
                    {
                        foreach (History history in histories) listHistory.add_withoutSave(history);
                        _isStarted = false;
                    }
                    InfoWatcher eventargs = new InfoWatcher();
                    eventargs.type = Messagetype.FLUSH_SAVE_HISTORY_ERROR;
                    eventargs.message = Properties.Resources.execution_trace_bad_save.Replace("%1", histories.Count.ToString());
                    OnInfoWatcher(eventargs);
                    return;
                }

                // isStarted() waits for a run in progress, so the new rows get a run of their own.
                ApplyHistory applyHistory = ApplyHistory.exist(getId()) ? ApplyHistory.get(getId()) : new ApplyHistory(_configuration);
                if (!applyHistory.isStarted()) applyHistory.Start();
            }
        }
    }
}
