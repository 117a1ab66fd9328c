using System;
using System.Collections.Generic;
using BravaTec;
using MAOtoConfiguration;
using PelteVik;

namespace MAOtoCopy
{
    /// <summary>
    /// The program: one OtoWatcher for each stored configuration, until Enter is pressed.
    /// </summary>
    public class Program
    {
        private static List<OtoWatcher> watchers = new List<OtoWatcher>();

        public static void Main(string[] args)
        {
            DirToCopy.changeCurrentDir();
            start();
            Console.ReadLine();
            stop();
        }

        /// <summary>
        /// Loads the stored configurations and starts their watchers; every InfoWatcher event goes
        /// to the console and to eventlog.db.
        /// </summary>
        public static void start()
        {
            ListHistory.InfoWatcher += info;
            SaveHistory.InfoWatcher += info;
            ApplyHistory.InfoWatcher += info;
            foreach (Configuration configuration in new ConfigurationDB().getConfigurations().Values)
            {
                OtoWatcher watcher = new OtoWatcher(configuration);
                watcher.InfoHandler += info;
                try
                {
                    watcher.startConfiguration();
                    watchers.Add(watcher);
                }
                catch (Exception e)
                {
                    // A folder to watch that is gone stops that watcher only.
                    Console.WriteLine(configuration.folder_to_save + ": " + e.Message);
                }
            }
        }

        public static void stop()
        {
            foreach (OtoWatcher watcher in watchers)
            {
                watcher.stopConfiguration();
            }
            watchers.Clear();
            ListHistory.InfoWatcher -= info;
            SaveHistory.InfoWatcher -= info;
            ApplyHistory.InfoWatcher -= info;
        }

        private static void info(Object sender, InfoWatcher e)
        {
            Eventlog eventlog = new Eventlog();
            eventlog.date = DateTime.Now;
            eventlog.type = e.type;
            eventlog.file = e.file;
            eventlog.action = e.action;
            eventlog.error = e.message;
            eventlog.id_configuration = sender is OtoWatcher ? ((OtoWatcher)sender).id : ((IDconfiguration)sender).getId();
            // EventlogDB numbers its rows in memory, so the workers' events are stored one at a time.
            lock (watchers)
            {
                Console.WriteLine(e.message);
                new EventlogDB().add(eventlog);
            }
        }
    }
}
