/*
 * Moves data between a local exchange folder and a remote service through client. Export first
 * resends numbered .zip archives left in export/, then packs up to 50 .xml files into a new
 * numbered archive and posts it, moving each archive the service accepts into complete/export.
 * ExportImg asks the service which image names it knows, posts those and moves them to
 * complete/img, and records unknown names in penaltyImgArr so that later passes skip them. Import
 * downloads into complete/import under a fresh number and copies the file into import/. The three
 * Run methods loop forever around these steps, with ImportRun driven by a RedisClient subscription
 * on the channel named by the serviceToken setting. The countExport and countImport settings keep
 * the numbering across restarts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Diagnostics;

namespace Dorsatec.Agora.Exchange
{
    public class Exchange
    {
        /// <summary>
        /// Read in the constructor and again on every CountExport/CountImport access, so the
        /// counters always come from the current settings.
        /// </summary>
        private Conf configuration;
        public Client client;
        /// <summary>
        /// Pause in milliseconds between ExportRun passes, taken from the "sleep" setting.
        /// </summary>
        public int timeOut;
        public String preexportFolder;
        public String exchangeFolder;
        public String exportFolder;
        public String importFolder;
        public String imgFolder;
        public String exportCompleteFolder;
        public String importCompleteFolder;
        public String imgCompleteFolder;

        /// <summary>
        /// Compared against FileInfo.Extension with an exact, case-sensitive match, so "a.JPG" is
        /// not picked up.
        /// </summary>
        public string[] mask = { ".jpg", ".jpeg", ".png", ".gif", ".tiff", ".bmp" };
        /// <summary>
        /// File names, extension included, that the image search did not recognise. They are
        /// excluded from ExportImg passes until a pass finds no eligible image, which clears the
        /// list.
        /// </summary>
        public List<string> penaltyImgArr = new List<string>();

        public Exchange()
        {
            configuration = new Conf();
            exchangeFolder = configuration.Get("exchangeDirectory");
            exportFolder = Path.Combine(exchangeFolder, "export");
            importFolder = Path.Combine(exchangeFolder, "import");
            imgFolder = Path.Combine(exchangeFolder, "img");
            preexportFolder = Path.Combine(exchangeFolder, "preexport");
            exportCompleteFolder = Path.Combine(exchangeFolder, "complete", "export");
            importCompleteFolder = Path.Combine(exchangeFolder, "complete", "import");
            imgCompleteFolder = Path.Combine(exchangeFolder, "complete", "img");
            timeOut = Convert.ToInt32(configuration.Get("sleep"));
            client = new Client(configuration.Get("serviceEndpoint"), configuration.Get("serviceToken"));
        }

        /// <summary>
        /// The folders CheckExchangeCatalog creates; a new array is built on each call.
        /// </summary>
        public string[] GetFoldersExchange { get { return new string[] { preexportFolder, exportFolder, exportCompleteFolder, importFolder, importCompleteFolder, imgFolder, imgCompleteFolder }; } }


        /// <summary>
        /// Each set writes the settings file at once, so every step of the free-name loops in
        /// Export and Import is saved. A non-numeric setting makes the getter throw.
        /// </summary>
        public int CountExport { get { return Convert.ToInt32(configuration.Get("countExport")); }
                                          set { configuration.Set("countExport", value.ToString()); configuration.Save(); } }
        public int CountImport { get { return Convert.ToInt32(configuration.Get("countImport")); }
                                          set { configuration.Set("countImport", value.ToString()); configuration.Save(); } }

        /// <summary>
        /// Derived from the counter: countExport 7 gives "7.zip", and PathFileExport becomes
        /// exchange/export/7.zip.
        /// </summary>
        public String NameArchiveExport { get { return String.Format("{0}.zip", CountExport.ToString()); } }
        public string PathFileExport { get { return Path.Combine(exportFolder, NameArchiveExport); } }
        public string PathFileExportComplete { get { return Path.Combine(exportCompleteFolder, NameArchiveExport); } }
        /// <summary>
        /// countImport 3 gives "3.xml" in both import/ and complete/import.
        /// </summary>
        public String NameArchiveImport { get { return String.Format("{0}.xml", CountImport.ToString()); } }
        public string PathFileImport { get { return Path.Combine(importFolder, NameArchiveImport); } }
        public string PathFileImportComplete { get { return Path.Combine(importCompleteFolder, NameArchiveImport); } }


        /// <summary>
        /// Runs two phases: it resends waiting archives, then builds and sends one new archive. A
        /// failed post in the first phase ends the call, so the archive order is kept.
        /// </summary>
        public void Export()
        {
            // Archives left from earlier passes whose post failed, ten at most, sorted numerically
            // so "10.zip" follows "9.zip".
            String[] files = Directory.EnumerateFiles(exportFolder, "*.zip")
                                                        .Select(file => Path.Combine(exportFolder, file))
                                                        .OrderBy(file => GetIntNameWithoutExtension(file))
                                                        .Take(10).ToArray();
            if (files.Length > 0)
            {
                foreach (string file in files)
                {
                    // Any status other than OK returns at once, leaving this and the later
                    // archives, and all the XML, for the next pass.
                    HttpStatusCode statusCode = client.Post(new string[] { file });
                    if (statusCode == HttpStatusCode.OK)
                    {
                        Console.WriteLine("Sending data to service: {0}", statusCode.ToString());
                        try
                        {
                            // If the move throws, for example because complete/export already
                            // holds that name, the sent archive is deleted so that it is not
                            // posted again.
                            File.Move(file, Path.Combine(exportCompleteFolder, Path.GetFileName(file)));
                        }
                        catch (Exception err)
                        {
                            File.Delete(file);
                            Log.Add(err.Message);
                        }
                    }
                    else return;
                }
            }
            // The second phase takes up to 50 XML files in numeric name order.
            var filesXml = Directory.EnumerateFiles(exportFolder, "*.xml")
                                                      .Select(file => Path.Combine(exportFolder, file))
                                                      .OrderBy(file => GetIntNameWithoutExtension(file))
                                                      .Take(50).ToArray();
            if (filesXml.Length > 0)
            {
                // Advances the counter until the name is free in both folders. Counter 4 with
                // 4.zip already in complete/export moves to 5.
                while (File.Exists(PathFileExport) || File.Exists(PathFileExportComplete))
                {
                    CountExport += 1;
                }
                using (FileStream f = new FileStream(PathFileExport, FileMode.OpenOrCreate))
                {
                    using (ZipArchive arch = new ZipArchive(f, ZipArchiveMode.Create))
                    {
                        foreach (string file in filesXml)
                        {
                            // Entries carry only the file name, not the folder.
                            ZipArchiveEntry entry = arch.CreateEntry(Path.GetFileName(file));
                            using (Stream stream = entry.Open())
                            {
                                byte[] fileContent = File.ReadAllBytes(file);
                                stream.Write(fileContent, 0, fileContent.Length);
                            }
                            // Each XML file is deleted right after it is copied into the archive,
                            // so from then on its data lives only in the archive.
                            File.Delete(file);
                        }
                    }
                }
                // The post comes after the using blocks have closed the archive. On a non-OK
                // status, the archive stays in export/ and the first phase of the next pass
                // resends it. The counter then moves past that name, because the file exists.
                var statusCode = client.Post(new string[] { PathFileExport });

                if (statusCode == HttpStatusCode.OK)
                {
                    File.Move(PathFileExport, PathFileExportComplete);
                }
            }
        }

        /// <summary>
        /// Sends at most five non-empty images per pass. Only names the service's search returns
        /// are posted. The others are penalised and skipped until a pass finds nothing eligible.
        /// </summary>
        public void ExportImg()
        {

            var dir = new DirectoryInfo(imgFolder);
            // The filters run before Take(5), so penalised or empty files do not use up the five
            // slots.
            FileInfo[] files = dir.EnumerateFiles()
                                .Where(file => mask.Contains(file.Extension))
                                .Where(file => !penaltyImgArr.Contains(file.Name))
                                .Where(file=> file.Length>0)
                                .Take(5)
                                .ScaleImages()
                                .ToArray();
            if (files.Length > 0)
            {
                List<string> mapImgNames = new List<string>();
                foreach (var file in files)
                {
                    Console.WriteLine($"на отправку {file.Name}");
                    // Names go to the search without an extension, so "A12.png" and "A12.jpg" both
                    // query "A12" and both match a "A12" result.
                    mapImgNames.Add(Path.GetFileNameWithoutExtension(file.Name));
                }
                List<ProductImages> listProductImages;

                HttpStatusCode statusCode = client.SearchImageJson(mapImgNames, out listProductImages);

                if (statusCode == HttpStatusCode.OK)
                {
                    // This query is deferred and is evaluated again at each later use. A file
                    // counts as known when a returned uuid equals its name without extension.
                    var filesOK = files.Where(file => listProductImages.Select(obj => obj.uuid).Contains(Path.GetFileNameWithoutExtension(file.Name)));
                    // Unknown files are penalised by their full name. If the search itself fails,
                    // nothing is penalised and the same files are tried next pass.
                    foreach (var file in files.Where(file => !listProductImages.Select(obj => obj.uuid).Contains(Path.GetFileNameWithoutExtension(file.Name))))
                    {
                        Log.Add($"на штраф {file.Name}");
                        penaltyImgArr.Add(file.Name);
                    }
                    string[] filesArr = filesOK.Select(file => file.FullName).ToArray();
                    if (filesArr.Length > 0)
                    {
                        // All known files go in one post. If the status is not OK, they stay in
                        // img/ and are not penalised.
                        statusCode = client.Post(filesArr);
                        if (statusCode == HttpStatusCode.OK)
                        {
                            foreach (var file in filesOK)
                            {
                                var path = Path.Combine(imgCompleteFolder, file.Name);
                                // When complete/img already holds that name, the source is deleted
                                // instead of overwriting it.
                                if (!File.Exists(path))
                                    File.Move(file.FullName, path);
                                else
                                    file.Delete();
                            }
                        }
                    }
                }

            }
            else
            {
                // Penalties are reset only when no eligible image remains. A lone unknown image is
                // penalised on pass 1, pass 2 finds nothing and clears the list, and pass 3 tries
                // it again.
                penaltyImgArr = new List<string>();
            }
        }

        
        /// <summary>
        /// Never returns. An exception from a pass is logged and the loop continues after timeOut
        /// milliseconds.
        /// </summary>
        public void ExportRun()
        {
            while (true)
            {
                try
                {
                    CheckExchangeCatalog();
                    Export();
                }
                catch (Exception err)
                {
                    Log.Add(err.Message);
                }
                Thread.Sleep(timeOut);
            }
        }

        /// <summary>
        /// Same loop for images, with a fixed 10-second pause instead of timeOut.
        /// </summary>
        public void ExportImgRun()
        {
            while (true)
            {
                try
                {
                    CheckExchangeCatalog();
                    ExportImg();
                }
                catch (Exception err)
                {
                    Log.Add(err.Message);
                }
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Import runs from the subscription handlers and from ImportRun's finally block. The lock
        /// makes picking a free number and downloading into it one step, so two calls cannot take
        /// the same name.
        /// </summary>
        private object importSync = new object();

        /// <summary>
        /// Picks the lowest free counter value and passes the complete/import path to client.Get.
        /// On OK with the file present, it copies the file to import/, keeping the copy in
        /// complete/ so the number stays taken. If no file appears, the counter is not advanced and
        /// the next call reuses the name.
        /// </summary>
        public void Import()
        {
            lock (importSync)
            {
                while (File.Exists(PathFileImportComplete) || File.Exists(PathFileImport))
                {
                    CountImport += 1;
                }
                var statusCode = client.Get(PathFileImportComplete);
                if (statusCode == HttpStatusCode.OK && File.Exists(PathFileImportComplete))
                {
                    File.Copy(PathFileImportComplete, PathFileImport);
                }

                // The created path is added only when the file exists.
                this.NewLog("Import status: " + statusCode.ToString() + (File.Exists(PathFileImportComplete) ? Environment.NewLine + "File created: " + PathFileImportComplete : ""));
            }
        }

        /// <summary>
        /// Appends the exception's message and stack trace when one is given. Writes to the console
        /// when the process is interactive. Otherwise it writes to the Windows event log under the
        /// source "AgoraLog", creating that EventLog on first use, as Error when an exception is
        /// given and Information otherwise.
        /// </summary>
        internal void NewLog(string message, Exception error = null)
        {
            if (error != null)
            {
                message = message + Environment.NewLine + error.Message + Environment.NewLine + error.StackTrace;
            }
            if (Environment.UserInteractive)
            {
                Console.WriteLine(message);
            }
            else
            {
                if (eventLog == null)
                {
                    eventLog = new EventLog
                    {
                        Source = "AgoraLog"
                    };
                }
                eventLog.WriteEntry(message, error != null ? EventLogEntryType.Error : EventLogEntryType.Information);
                    
            }
        }

        /// <summary>
        /// Never returns. Each round subscribes and runs until the subscription ends or throws. A
        /// timeout is logged by its message only, and other exceptions with their stack trace.
        /// </summary>
        public void ImportRun()
        {
            while (true)
            {
                try
                {
                    using (var redis = new RedisClient())
                    {
                        redis.Subscribe(configuration.Get("serviceToken"),
                            (channel, message) =>
                            {
                                this.NewLog($"Got '{message}' message from '{channel}' channel");

                                // Only the exact text "import" triggers an import; other messages
                                // are only logged.
                                if (message == "import")
                                {
                                    this.NewLog("Performing data import");
                                    Import();
                                }
                            },
                            channel =>
                            {
                                // Imports once as soon as the subscription is in place, without
                                // waiting for a message.
                                this.NewLog("Performing import after long-polling connection establishing.");
                                Import();
                            }, 10);
                    }
                }
                catch (TimeoutException toX)
                {
                    this.NewLog(toX.Message);
                }
                catch (Exception x)
                {
                    this.NewLog("Unexpected error occured:", x);
                }
                finally
                {
                    // Runs after every end of the subscription (normal, timeout or error), so one
                    // import always happens before the 10-second wait and the resubscribe. An
                    // error in it is logged, so the loop goes on.
                    this.NewLog("Performing manually-triggered import.");
                    try { Import(); }
                    catch (Exception x) { this.NewLog("Unexpected error occured:", x); }

                    this.NewLog("Sleeping for 10 seconds...");
                    Thread.Sleep(10000);
                }
            }
            
        }
        public HttpStatusCode Echo()
        {
            return client.Echo();
        }

        /// <summary>
        /// Returns false and logs if the exchange folder itself is missing, which it does not
        /// create, or if creating a subfolder fails. CreateDirectory also makes the intermediate
        /// "complete" folder.
        /// </summary>
        public bool CheckExchangeCatalog()
        {
            try
            {
                if (!Directory.Exists(exchangeFolder)) { throw new Exception("Указанная директория не существует"); }
                foreach (var subfolder in GetFoldersExchange)
                {
                    if (!Directory.Exists(subfolder))
                        Directory.CreateDirectory(subfolder);
                }
            }
            catch (Exception err)
            {
                Log.Add(err.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Created by NewLog on its first non-interactive call.
        /// </summary>
        private EventLog eventLog = null;

        /// <summary>
        /// "12.zip" gives 12. "a.zip" or "99999999999.zip" fails to convert and gives int.MaxValue,
        /// so such files sort after every numeric name.
        /// </summary>
        public static int GetIntNameWithoutExtension(string name)
        {
            try
            {
                return Convert.ToInt32(Path.GetFileNameWithoutExtension(name));
            }
            catch
            {
                return int.MaxValue;
            }
        }
    }
}
