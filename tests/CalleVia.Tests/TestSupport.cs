using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CalleVia;
using TestConfigLoader;
using Xunit;

// The tests share the program's singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalleVia.Tests
{
    /// <summary>
    /// Joins the program's parts as MainWindow does: the configuration loaded from the working
    /// directory, and DataLinkAccess.SendEvent subscribed; the events are kept for the tests.
    /// </summary>
    internal static class TestSupport
    {
        internal static readonly List<EventArgs> Events = new List<EventArgs>();

        private static bool? loadResult;

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironment(string name, string value, int overwrite);

        internal static bool LoadConfiguration()
        {
            if (loadResult == null)
            {
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
                loadResult = ConfigLoader.GetInstance().LoadConfiguration();
                DataLinkAccess.DataLinkAccess.Instance.SendEvent += (sender, e) => Events.Add(e);
            }
            return loadResult.Value;
        }

        internal static string TestDataPath(string fileName)
        {
            return Path.Combine(AppContext.BaseDirectory, "testdata", fileName);
        }

        /// <summary>
        /// Writes the ECM that the adapter stand-in reads when a connection opens, and connects.
        /// </summary>
        internal static DataLinkAccess.DataLinkAccess Connect(params string[] ecmLines)
        {
            string ecm = Path.Combine(Path.GetTempPath(), "selvenix-ecm.txt");
            File.WriteAllLines(ecm, ecmLines);
            Assert.True(Reopen(ecm));
            return DataLinkAccess.DataLinkAccess.Instance;
        }

        /// <summary>
        /// Points the adapter stand-in at an ECM file, then closes the link, lists the adapters
        /// and opens the first, as MainWindow does; the events of the open are kept.
        /// </summary>
        internal static bool Reopen(string ecmPath)
        {
            LoadConfiguration();
            SetNativeEnvironment("SELVENIX_ECM", ecmPath, 1);
            DataLinkAccess.DataLinkAccess link = DataLinkAccess.DataLinkAccess.Instance;
            link.DisconnectDataLink();
            link.GetDeviceList();
            Events.Clear();
            return link.ConnectDataLink(0);
        }
    }
}
