/*
 * Loads the Log, Client and Conf assemblies as raw bytes from the bin folder that holds
 * DorsatecAgoraUpdate.exe. It then reaches their types and members purely by name through
 * reflection, so any rename in those assemblies breaks this test. Through those types it reads
 * sleepUpdate from the Agora settings and asks Client.SearchUpdate for the patch Agora offers. The
 * version and file path of that patch are checked against the zip placed in the updates folder.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Dorsatec.Agora.Exchange.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Joins the parts as Updater.updateRun does: by file name from the folder of
        /// DorsatecAgoraUpdate.exe, and by type and member names.
        /// </summary>
        [Fact]
        public void UpdaterFindsItsPartsAndReadsTheOfferedPatch()
        {
            using (var agora = new Agora())
            {
                Directory.CreateDirectory(Path.Combine(agora.Data, "updates"));
                // An empty zip named 3.1.zip is enough; the version 3.1 and the path
                // /updates/3.1.zip are expected from its name.
                File.WriteAllText(Path.Combine(agora.Data, "updates", "3.1.zip"), "");
                // The bin folder is taken two levels above the folder of the test assembly.
                string folder = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "..", "..", "bin");
                Assert.True(File.Exists(Path.Combine(folder, "DorsatecAgoraUpdate.exe")));
                // Passing true to GetType makes a missing Log type throw and fail the test.
                Assembly.Load(File.ReadAllBytes(Path.Combine(folder, "Log.dll"))).GetType("Dorsatec.Agora.Exchange.Log", true);
                Assembly assClient = Assembly.Load(File.ReadAllBytes(Path.Combine(folder, "Client.dll")));
                Assembly assConfig = Assembly.Load(File.ReadAllBytes(Path.Combine(folder, "Conf.dll")));

                Type typeConf = assConfig.GetType("Dorsatec.Agora.Exchange.Conf");
                Type typeClient = assClient.GetType("Dorsatec.Agora.Exchange.Client");
                Type typeUpdateService = assClient.GetType("Dorsatec.Agora.Exchange.UpdateService");
                object conf = Activator.CreateInstance(typeConf, new object[] { Agora.SettingsPath });
                // The expected value is the same sleepUpdate default that SettingsTests checks on
                // first start.
                Assert.Equal(3600000, Convert.ToInt32(typeConf.GetMethod("Get").Invoke(conf, new object[] { "sleepUpdate" })));
                object client = Activator.CreateInstance(typeClient, new object[] { agora.Endpoint, Agora.Token });
                object update = typeClient.GetMethod("SearchUpdate").Invoke(client, null);

                // InvokeMember with GetProperty reads properties named exactly version and file,
                // in lower case.
                Assert.Equal("3.1", typeUpdateService.InvokeMember("version", BindingFlags.GetProperty, null, update, null));
                Assert.Equal("/updates/3.1.zip", typeUpdateService.InvokeMember("file", BindingFlags.GetProperty, null, update, null));
            }
        }
    }
}
