namespace Dorsatec.Agora.Update
{
    using System;
    using System.Net;
    using System.ServiceProcess;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.IO.Compression;

    internal class Updater
    {
        /// <summary>
        /// Location is empty for an assembly loaded from bytes. The name is then returned unchanged
        /// and resolves against the current directory, so "Settings.xml" stays "Settings.xml".
        /// </summary>
        public static string RootPathCombine(string fileName)
        {
            string filePath = fileName;
            string directoryPath = Assembly.GetExecutingAssembly().Location;
            if (directoryPath != "")
            {
                directoryPath = Directory.GetParent(directoryPath).ToString();
                filePath = Path.Combine(directoryPath, fileName);
            }
            return filePath;
        }

        public void updateRun() //обновление
        {  
            // Log.dll is loaded from bytes, so the file is not locked and a patch can overwrite
            // it. Its type is bound once, so a new Log.dll takes effect only after a restart.
            byte[] rawLogAssembly = File.ReadAllBytes(RootPathCombine("Log.dll"));
            Assembly assLog = Assembly.Load(rawLogAssembly);
            Type typeLogError = assLog.GetType("Dorsatec.Agora.Exchange.Log");
            object logError = Activator.CreateInstance(typeLogError);

            // This is 3,600,000 ms, one hour. After sleepUpdate has been read once, a pass that
            // fails keeps the last value read.
            int timeSleepUpdate = 1*60*60*1000;//время обновления параметра sleepUpdate по умолчанию в случае ошибки получения из файла конфиг

            while (true)
            {
                // Client.dll and Conf.dll are re-read from bytes on every pass, so files replaced
                // by a patch are used on the next pass.
                try
                {
                //получение службы
                    ServiceController service = MyExtensionService.GetService();
                //клиент
                WebClient webClient = new WebClient();
                //чтение клиента
                byte[] rawClientAssembly = File.ReadAllBytes(RootPathCombine("Client.dll"));
                //загрузка клиента
                Assembly assClient = Assembly.Load(rawClientAssembly);
                //чтение конфига
                byte[] rawConfigAssembly = File.ReadAllBytes(RootPathCombine("Conf.dll"));
                //загрузка конфига 
                Assembly assConfig = Assembly.Load(rawConfigAssembly);

                //определение типа файла конфиг 
                Type typeConf = assConfig.GetType("Dorsatec.Agora.Exchange.Conf");
                //определение типа клиента
                Type typeClient = assClient.GetType("Dorsatec.Agora.Exchange.Client");
                //определение типа данных обновления
                Type typeUpdateService = assClient.GetType("Dorsatec.Agora.Exchange.UpdateService");
                //объект конфига по умолчанию с параметрами 
                object conf = Activator.CreateInstance(typeConf, new object[] { RootPathCombine("Settings.xml") });
                //чтение параметра времени обновления
                timeSleepUpdate = Convert.ToInt32(typeConf.GetMethod("Get").Invoke(conf, new object[] { "sleepUpdate" }));
                //объект клиента
                object client = Activator.CreateInstance(typeClient, new object[] {
                        (string)typeConf.GetMethod("Get").Invoke(conf, new object[]{"serviceEndpoint"}),
                        (string)typeConf.GetMethod("Get").Invoke(conf, new object[]{"serviceToken"})});                
                //вызов метода клиента для проверки выполнения echo
                HttpStatusCode echo = (HttpStatusCode)typeClient.GetMethod("Echo").Invoke(client, null);
                // Any status but OK ends the pass before the search. The catch below then tries to
                // start the service.
                if (echo != HttpStatusCode.OK) throw new Exception(echo.ToString());
                //вызов метода клиента для поиска обновлений
                object update = typeClient.GetMethod("SearchUpdate").Invoke(client, null);
                //версия из файла патча
                string versionUpdate = (string)typeUpdateService.InvokeMember("version", BindingFlags.GetProperty, null, update, null);
                //файл из файла патча
                string file = (string)typeUpdateService.InvokeMember("file", BindingFlags.GetProperty, null, update, null);

                    Console.WriteLine(versionUpdate + "  " + (string)typeConf.GetMethod("Get").Invoke(conf, new object[] { "versionBuild" }));

                // Versions are compared only for inequality, so any offered version that differs
                // is installed. A non-zip file records no version and is offered again on every
                // pass.
                if (versionUpdate != (string)typeConf.GetMethod("Get").Invoke(conf, new object[] { "versionBuild" })) //проверка на наличие новой версии обновления
                {
                    //путь для скачивания патча
                    string path = RootPathCombine(Path.GetFileName(file));
                    //определяем расширение файла
                    string extension = Path.GetExtension(file);
                    //проверяем на принадлежность к формату ZIP
                    if (extension == ".zip")
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);//проверка на наличие файла патча
                        }
                       //запуск скачивания файла патча
                        webClient.DownloadFile((string)typeConf.GetMethod("Get").Invoke(conf, new object[] { "serviceEndpoint" }) + file, path);
                        // The download completes before the service is stopped, so a failed
                        // download leaves the service running.
                        Console.WriteLine("download");
                        //остановка процесса службы с ожиданием завершения
                        MyExtensionService.StopAndWaitService(service);
                        Console.WriteLine("остановка службы");
                        //открытие C# zip архива
                        using (ZipArchive archive = ZipFile.OpenRead(path))
                        {
                            Console.WriteLine("открываем архив");
                            //проход по списку файлов внутри архива
                            string basePath = Path.GetFullPath(RootPathCombine("."));
                            // The trailing separator keeps a sibling such as C:\App2 from passing
                            // the prefix check for C:\App.
                            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            {
                                basePath += Path.DirectorySeparatorChar;
                            }
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                //путь распаковки должен оставаться внутри директории приложения
                                string entryPath = Path.GetFullPath(RootPathCombine(entry.FullName));
                                // GetFullPath resolves "..", so an entry named ../x.dll ends up
                                // outside basePath and is refused.
                                if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Entries already extracted stay in place and versionBuild is
                                    // left unchanged. The catch below restarts the service.
                                    throw new IOException("недопустимый путь в архиве: " + entry.FullName);
                                }
                                //каталоги из архива создаются, а записи самих каталогов не распаковываются
                                Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                                if (entry.Name == "") continue;
                                int i = 0;
                                while (true)
                                    try
                                    {
                                        //распаковка файла в директорию
                                        entry.ExtractToFile(entryPath, true);
                                        Console.WriteLine("распаковка файла: " + entry.Name);
                                        break;
                                    }
                                    catch //в случае ошибки ожидаем распаковки 5с, что-бы дать время службам, которые могут использовать файл из архива, освободить его
                                    {
                                        i++;
                                        if (i > 24) //если попытка распаковки превышает 2 минуты - завершаем обновление с выводом в консоль, ошибка уходит в catch ниже, который снова запускает службу
                                        {
                                            Console.WriteLine("не удалось распаковать файл " + entry.Name);
                                            throw;
                                        }
                                        Thread.Sleep(5000);
                                    }
                            }
                        }
                        //запись обновленных данных в файл конфиг
                        typeConf.GetMethod("Set").Invoke(conf, new object[] { "versionBuild", versionUpdate });
                        // The version is saved before the restart, so a patch whose service then
                        // fails to start is not installed again.
                        typeConf.GetMethod("Save").Invoke(conf, null);
                        Console.WriteLine("запись в конфиг");
                        //старт службы
                        MyExtensionService.StartAndWaitService(service);
                        Console.WriteLine("запуск службы");
                        // This is reached only after a successful start. Otherwise the zip stays
                        // and is deleted before the next download.
                        File.Delete(path);
                        Console.WriteLine("удаление патча");
                    }
                }
            }
            catch (Exception ex)
            {
                  //если служба не найдена, ошибка не прерывает цикл обновления
                  try { MyExtensionService.StartAndWaitService(MyExtensionService.GetService()); } catch { }
                  // Add is static, so Invoke ignores the logError target.
                  typeLogError.GetMethod("Add").Invoke(logError, new object[] { ex.Message });
                  Console.WriteLine(ex.Message);
                }
                
             // This runs after both success and failure. sleepUpdate is in milliseconds, so 60000
             // checks once a minute.
             Thread.Sleep(timeSleepUpdate);            
            }
        }
    }
}
