using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MAOtoConfiguration;
using Xunit;

namespace MAOtoCopy.Tests
{
    public class ProgramsTests
    {
        [Fact]
        public void MAsetup_records_install_then_uninstall()
        {
            string dir = Helpers.temp();
            string current = Environment.CurrentDirectory;
            // Main is private and static, hence NonPublic | Static.
            MethodInfo main = Assembly.Load("MAsetup").GetType("MAsetup.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // MAsetup writes registration into the current directory; it is process-wide, so
                // it is restored in finally.
                Environment.CurrentDirectory = dir;
                main.Invoke(null, new object[] { new[] { "--install" } });
                Assert.Equal("installed", File.ReadAllText(Path.Combine(dir, "registration")));
                main.Invoke(null, new object[] { new[] { "--uninstall" } });
                Assert.Equal("uninstalled", File.ReadAllText(Path.Combine(dir, "registration")));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void DetectDrive_raises_plug_and_unplug_events()
        {
            string root = Helpers.temp();
            // Set before DetectDrive is built; the variable is process-wide.
            Environment.SetEnvironmentVariable("WMI_STANDIN_ROOT", root);
            string device = Path.Combine(root, "Test_USBHub", "USB1");
            ManualResetEvent plugged = new ManualResetEvent(false);
            ManualResetEvent unplugged = new ManualResetEvent(false);
            DetectDrive detectDrive = new DetectDrive("Test_USBHub");
            detectDrive.PlugEvent += (sender, e) => plugged.Set();
            detectDrive.UnPlugEvent += (sender, e) => unplugged.Set();

            Directory.CreateDirectory(device);
            // The stub sees changes only at its polling interval, hence waits of 6 s.
            Assert.True(plugged.WaitOne(6000));
            // Plugging must not raise the unplug event.
            Assert.False(unplugged.WaitOne(0));
            Directory.Delete(device);
            Assert.True(unplugged.WaitOne(6000));
            detectDrive.Close();
        }
    }
}
