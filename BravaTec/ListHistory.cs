/*
 * Keeps, for each configuration id, the in-memory list of changes waiting to be saved, and hands
 * new entries to that id's SaveHistory. Two static tables are keyed by id: one holds the latest
 * ListHistory instance, the other the shared List<History>, which survives when the instance is
 * replaced. add appends an entry, then pauses and resumes or starts the SaveHistory. The index
 * accessors read and remove entries under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using MAOtoConfiguration;
using EvreZa;

namespace BravaTec
{
    public class ListHistory : IDconfiguration
    {
        public delegate void ListHistoryEventHandler(Object sender, InfoWatcher e);
        public static event ListHistoryEventHandler InfoWatcher;

        /// <summary>
        /// Maps a configuration id to its List&lt;History&gt;; an entry is created once per id and
        /// the constructor never replaces it.
        /// </summary>
        private static Hashtable lists = new Hashtable();
        private static Hashtable listHistory = new Hashtable();
        public static int call = 0;

        public Eligible eligible;

        /// <summary>
        /// Leaves _configuration and eligible unset.
        /// </summary>
        public ListHistory() 
        {
        }

        /// <summary>
        /// Replaces the registered instance while holding the instance table's lock, so exist and
        /// get see either the old or the new one. The pending list for the id is created only if
        /// missing, so queued entries carry over.
        /// </summary>
        public ListHistory(Configuration configuration)
        {
            lock (ListHistory.listHistory)
            {
                call++;
                this._configuration = configuration;
                eligible = new Eligible(_configuration);

                if (listHistory.ContainsKey(_configuration.id))
                {
                    listHistory.Remove(_configuration.id);
                }

                listHistory.Add(_configuration.id, this);

                if (!ListHistory.lists.ContainsKey(_configuration.id))
                {
                    List<History> list = new List<History>();
                    ListHistory.lists.Add(_configuration.id, list);
                }
            }
        }

        protected virtual void OnInfoWatcher(InfoWatcher e)
        {
            if (InfoWatcher != null)
            {
                InfoWatcher(this, e);
            }
        }

        /// <summary>
        /// Appends without starting or pausing a SaveHistory and without taking a lock.
        /// </summary>
        public void add_withoutSave(History h)
        {
            List<History> list = ListHistory.lists[_configuration.id] as List<History>;
            list.Add(h);
        }

        /// <summary>
        /// Reuses the registered SaveHistory or constructs a new one. When it is running, the
        /// append happens between Pause and Resume; otherwise the entry is appended first and Start
        /// launches it.
        /// </summary>
        public void add(History h)
        {
            SaveHistory saveHistory = null;
            if (SaveHistory.exist(_configuration.id))
            {
                saveHistory = SaveHistory.get(_configuration.id);
            }
            else
            {
                saveHistory = new SaveHistory(_configuration);
            }

            //Si le mode copie est actif Pause sinon non
            if (saveHistory.isStarted)
            {
                saveHistory.Pause();
                List<History> list = ListHistory.lists[_configuration.id] as List<History>;
                list.Add(h);
                saveHistory.Resume();
            }
            else
            {
                List<History> list = ListHistory.lists[_configuration.id] as List<History>;
                list.Add(h);
                saveHistory.Start();
            }
        }

        /// <summary>
        /// The lock is on this instance, while the list is shared by every instance for the same
        /// id.
        /// </summary>
        public int getNbElements()
        {
            lock (this)
            {
                return (ListHistory.lists[this._configuration.id] as List<History>).Count;
            }
        }

        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException for an index outside the list.
        /// </summary>
        public History getElementAt(int index)
        {
            lock (this)
            {
                return (ListHistory.lists[this._configuration.id] as List<History>).ElementAt(index);
            }
        }

        public void RemoveElementAt(int index)
        {
            lock (this)
            {
                (ListHistory.lists[this._configuration.id] as List<History>).RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns null when no instance is registered for id.
        /// </summary>
        public static ListHistory get(String id)
        {
            lock (ListHistory.listHistory)
            {
                return ListHistory.listHistory[id] as ListHistory;
            }
        }

        public static bool exist(String id)
        {
            lock (ListHistory.listHistory)
            {
                return ListHistory.listHistory.ContainsKey(id);
            }
        }

        /// <summary>
        /// Returns the shared list itself, so changes made by the caller are seen by every user of
        /// that id; it returns null if no list exists yet.
        /// </summary>
        public List<History> getList()
        {
            if (ListHistory.lists.ContainsKey(_configuration.id))
            {
                return ListHistory.lists[_configuration.id] as List<History>;
            }
            return null;
        }

    }
}
