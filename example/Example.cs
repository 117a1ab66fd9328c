using System;
using BravaTec;
using MAOtoConfiguration;

namespace MAOtoCopy
{
    /// <summary>
    /// Sets the program up: Example NAME FOLDER_TO_WATCH FOLDER_TO_COPY stores an active
    /// configuration, marks the copy folder and prints the stored configurations.
    /// </summary>
    public class Example
    {
        public static void Main(string[] args)
        {
            Configuration configuration = new Configuration();
            configuration.name = args[0];
            configuration.folder_to_save = args[1];
            configuration.folder_to_copy = args[2];
            configuration.status = ActivateOption.ACTIVATE;

            ConfigurationDB configurationDB = new ConfigurationDB();
            configurationDB.getConfigurations();
            if (!configurationDB.setConfiguration(configuration) || !new DirToCopy(configuration).createID())
            {
                Console.WriteLine("Not stored: " + configurationDB.getLastErrors());
                return;
            }
            foreach (Configuration c in configurationDB.getConfigurations().Values)
            {
                Console.WriteLine(c.id + " " + c.name + ": " + c.folder_to_save + " -> " + c.folder_to_copy);
            }
        }
    }
}
