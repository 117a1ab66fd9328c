using MAOtoCopy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MAsetup
{
    class Program
    {

        /// <summary>
        /// Sets the working folder to the executable's own folder, so relative paths resolve from
        /// there.
        /// </summary>
        private static void changeCurrentDir()
        {
            string[] args = Environment.GetCommandLineArgs();
            string programName = args[0];
            string dir = ".";
            // With no backslash in the launch path, "." keeps the working folder unchanged;
            // otherwise the folder part of the path is used, e.g. "C:\App\MAsetup.exe" gives
            // "C:\App".
            if (args[0].Contains("\\")) dir = programName.Substring(0, programName.LastIndexOf("\\"));
            Console.WriteLine("programName=" + programName);
            Console.WriteLine("CurrentDirectory=" + dir);
            Environment.CurrentDirectory = dir;
        }

        private static void killProcess(string processName)
        {
            // A failure is reported and the loop goes on, so every other process is still ended.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                }
                catch(Exception e)
                {
                    Console.WriteLine("Error Kill " + e.Message);
                }
            }
        }

        private static void startProc(String s, string arguments)
        {
            try
            {
                var process = new ProcessStartInfo(s);
                Console.WriteLine("s=" + s);
                process.RedirectStandardOutput = true;
                process.Arguments = arguments;
                process.UseShellExecute = false;
                Process.Start(process);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error DLL " + e.Message);
            }
        }

        static void Main(string[] args)
        {

            changeCurrentDir();
            bool trace = false;
            List<string> listOfArgs = args.ToList();
            foreach (var a in listOfArgs)
            {
                Console.WriteLine(a);
            }
            // trace 
            if (listOfArgs.Count > 0 && listOfArgs.ElementAt(0).CompareTo("--trace") == 0)
            {
                trace = true;
                listOfArgs.RemoveAt(0);
            }

            if (listOfArgs.Count > 0 && listOfArgs.ElementAt(0).CompareTo("--install") == 0)
            {
                ManageUI.setRegistration("installed");
            }
            else if (listOfArgs.Count > 0 && listOfArgs.ElementAt(0).CompareTo("--uninstall") == 0)
            {
                ManageUI.setRegistration("uninstalled");
            }
            else if (listOfArgs.Count > 1 && listOfArgs.ElementAt(0).CompareTo("--kill") == 0)
            {   
                killProcess(listOfArgs.ElementAt(1));
            }
            // Keeps the console open until Enter is pressed.
            if (trace)
            {
                Console.ReadLine();
            }
        }
    }
}
