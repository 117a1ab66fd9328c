using System;
using System.IO;

namespace MAOtoCopy
{
    public class ManageUI
    {
        /// <summary>
        /// Records the state ("installed", "uninstalled") in the file registration of the working
        /// folder, replacing the earlier one.
        /// </summary>
        public static void setRegistration(string state)
        {
            try
            {
                File.WriteAllText("registration", state);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error registration " + e.Message);
            }
        }
    }
}
