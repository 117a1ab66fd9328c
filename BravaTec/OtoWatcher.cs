/*
 * Watches a configuration's source folder and turns each file-system event into a History entry
 * queued through ListHistory. A static table keeps one watcher per configuration id.
 * startConfiguration registers the watcher, stops any earlier one for the id, creates the id's
 * ListHistory, SaveHistory and ApplyHistory, and arms ApplyHistory's reconnect timer. Created and
 * changed events become copy entries, deletes become delete entries and renames become rename
 * entries carrying the old path, each kept only if Eligible accepts it. stopConfiguration disables
 * the watcher, stops the id's SaveHistory and ApplyHistory, and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Threading;
using System.Timers;
using MAOtoConfiguration;
using EvreZa;
using PelteVik;

namespace BravaTec
{
    class OtoWatcher : FileSystemWatcher
    {
        /// <summary>
        /// Maps a configuration id to its active watcher.
        /// </summary>
        static private Hashtable watchers = new Hashtable();
        static readonly object _lock = new object();
       
        public delegate void InfoEventHandler(Object sender, InfoWatcher e);
        public event InfoEventHandler InfoHandler;

        public String id = "";
        public String folder_to_copy = "";
        /// <summary>
        /// The Configuration shared with the history objects created in startConfiguration.
        /// </summary>
        public Configuration c;

        public System.Timers.Timer timer;
       

        public OtoWatcher(Configuration configuration)
            : base()
        {
            this.c = configuration;
            this.timer = new System.Timers.Timer();
            
        }

        protected virtual void OnInfoHandler(InfoWatcher e)
        {
            if (InfoHandler != null)
            {
                InfoHandler(this, e);
            }
        }

        /// <summary>
        /// Returns null when no watcher is registered for id.
        /// </summary>
        static public OtoWatcher getOtoWatcher(String id)
        {
            if (OtoWatcher.watchers.ContainsKey(id))
            {
                return OtoWatcher.watchers[id] as OtoWatcher;
            }
            return null;
        }

        /// <summary>
        /// The sender is the watcher that raised the event, and the handler runs on a thread-pool
        /// thread. The event arguments do not say whether the path is a file or a folder, so
        /// FILE_DIRECTORY is recorded.
        /// </summary>
        static private void OnChangedAction(String action, Object sender, FileSystemEventArgs e)
        {
            OtoWatcher watcher = (OtoWatcher) sender;
            
            History history = new History();
            history.action = action;
            history.changetype = e.ChangeType.ToString();
            history.date = DateTime.Now;
            history.id_configuration = watcher.c.id;
            history.user = "";
            history.filetype = FileType.FILE_DIRECTORY;
            history.filename = e.FullPath;
           
            ListHistory listHistory;

            // Creates and registers a ListHistory for the id if none exists yet.
            if (ListHistory.exist(watcher.c.id))
            {
                listHistory = ListHistory.get(watcher.c.id);
            }
            else
            {
                listHistory = new ListHistory(watcher.c);
            }

            //On peut pas savoir si les fichiers traités sont forcément des éléments éligibles au droit mdp, un fichier peut de base etre pas éligible, puis vu que l'on a des pattern etre éligible.
            if(listHistory.eligible.canBeListHistory(history))
            {
                listHistory.add(history);
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            OnChangedAction(Action.DELETE, sender, e);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            OnChangedAction(Action.COPY, sender, e);
        }

        /// <summary>
        /// Unlike OnChangedAction, it leaves filetype at its default and records the old full path
        /// of the rename.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            OtoWatcher watcher = (OtoWatcher)sender;

            History history = new History();
            history.action = Action.RENAME;
            history.changetype = e.ChangeType.ToString();
            history.date = DateTime.Now;
            history.id_configuration = watcher.c.id;
            history.user = "";
            history.filename = e.FullPath;
            history.oldfilename = e.OldFullPath;
            ListHistory listHistory;

            if (ListHistory.exist(watcher.c.id))
            {
                listHistory = ListHistory.get(watcher.c.id);
            }
            else
            {
                listHistory = new ListHistory(watcher.c);
            }

            //On peut pas savoir si les fichiers traités sont forcément des éléments éligibles au droit mdp, un fichier peut de base etre pas éligible, puis vu que l'on a des pattern etre éligible.
            if (listHistory.eligible.canBeListHistory(history))
            {
                listHistory.add(history);
            }                       
        }

        /// <summary>
        /// Only a buffer overflow is reported, as RESTART_FILEWATCHER, and other errors are
        /// dropped. Nothing here restarts the watcher; the message goes to InfoHandler subscribers.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
            {
                OtoWatcher watcher = (OtoWatcher)sender;

                InfoWatcher eventargs = new InfoWatcher();
                eventargs.type = Messagetype.RESTART_FILEWATCHER;
                eventargs.message = Properties.Resources.too_much_modification.Replace("%1", watcher.c.folder_to_save);
                OnInfoHandler(eventargs);
            }
        }

        /// <summary>
        /// Does nothing unless the configuration is activated. Handlers are attached before the old
        /// watcher for the id is stopped, and events begin only when EnableRaisingEvents is set.
        /// </summary>
        public void startConfiguration()
        {
            if (c.status != ActivateOption.ACTIVATE)
            {
                return;
            }

            this.Path = c.folder_to_save;

            this.Filter = "*.*";
            if (c.recursif == ActivateOption.ACTIVATE)
            {
                this.IncludeSubdirectories = true;
            }
            else
            {
                this.IncludeSubdirectories = false;
            }

            this.id = c.id;
            this.folder_to_copy = c.folder_to_copy;
                        
            this.Changed += new FileSystemEventHandler(OnChanged);
            this.Created += new FileSystemEventHandler(OnChanged);
            this.Deleted += new FileSystemEventHandler(OnDeleted);
            this.Renamed += new RenamedEventHandler(OnRenamed);
            // Notifies on name, size, last-write and creation-time changes, so attribute-only
            // changes raise nothing.
            this.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

            this.Error += new ErrorEventHandler(OnError);

            // The previous watcher for the same id is stopped first, which also removes it from
            // the table, so Add does not throw.
            if (OtoWatcher.watchers.ContainsKey(c.id))
            {
                ((OtoWatcher)OtoWatcher.watchers[c.id]).stopConfiguration();
            }

            OtoWatcher.watchers.Add(c.id, this);
            this.EnableRaisingEvents = true;


            //Starting History Lists.
            ListHistory listHistory = new ListHistory(this.c);
            // Each constructor replaces the registered instance for the id, while ListHistory
            // keeps its pending list.
            SaveHistory saveHistory = new SaveHistory(this.c);
            ApplyHistory applyHistory = new ApplyHistory(this.c);
            // ApplyHistory is not started directly; its timer begins a run at the first 20-second
            // tick that finds the mirror folder.
            applyHistory.try_connect_volume();


            InfoWatcher eventargs = new InfoWatcher();
            eventargs.type = Messagetype.START_WATCHER;
            eventargs.message = Properties.Resources.start_watcher.Replace("%1", this.c.folder_to_save);
            OnInfoHandler(eventargs);
        }

        /// <summary>
        /// Acts on the watcher registered under this configuration's id, which may be this instance
        /// or an earlier one. ListHistory and its pending list are left in place.
        /// </summary>
        public void stopConfiguration()
        {
            OtoWatcher watcher = null;
            if (OtoWatcher.watchers.ContainsKey(c.id))
            {
                watcher = (OtoWatcher)OtoWatcher.watchers[c.id];
                watcher.EnableRaisingEvents = false;
                watcher.Changed -= new FileSystemEventHandler(OnChanged);
                watcher.Created -= new FileSystemEventHandler(OnChanged);
                watcher.Deleted -= new FileSystemEventHandler(OnDeleted);
                watcher.Renamed -= new RenamedEventHandler(OnRenamed);

                //Stop Lists
                if (SaveHistory.exist(watcher.c.id))
                {
                    SaveHistory saveHistory = SaveHistory.get(watcher.c.id);
                    saveHistory.Stop();
                }
                if (ApplyHistory.exist(watcher.c.id))
                {
                    ApplyHistory applyHistory = ApplyHistory.get(watcher.c.id);
                    applyHistory.Stop();
                }

                watcher.Dispose();
                OtoWatcher.watchers.Remove(c.id);
            }
        }

    }
}
