/*
 * Reads and writes flat key-value settings kept as child elements of one root element in an XML
 * file. Conf resolves the file path, then at construction either loads the file and adds any
 * default keys it lacks, or writes a new file built from the defaults. Configuration is a lazily
 * created single instance derived from Conf. The grouped classes (Redis, Service, Count, Sleep,
 * Version) hold no state of their own: each property reads or writes one key through
 * Configuration.CurrentConfiguration. Set changes only the in-memory tree, and nothing reaches
 * disk until Save is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Reflection;

namespace Dorsatec.Agora.Exchange
{
    /// <summary>
    /// Класс конфигурации, хранимой в XML-файле.
    /// </summary>
    public class Conf
    {
        /// <summary>
        /// Every Get, Set and Save works on this tree's Root, so it must be assigned by Load or
        /// Create first; the constructor does this through CheckFile.
        /// </summary>
        public XDocument SrcTree;
        string fullPath;
        /// <summary>
        /// Builds a new document on every access, with root appSettings and one child per default
        /// entry; for example, countExport becomes an element countExport with text 1.
        /// </summary>
        XDocument XDocumentSettingsDefault
        {
            get 
            {
                return new XDocument(
                    new XElement("appSettings",
                        dictSettingsDefault.Select(kv => new XElement(kv.Key, kv.Value)
                        )
                    )
                );             
            }
        } 
        /// <summary>
        /// These defaults are used both to create a missing file and to fill gaps in an existing
        /// one, so a key added here appears in existing files on their next load.
        /// </summary>
        Dictionary<string, string> dictSettingsDefault = new Dictionary<string, string>()
        {
            {"serviceEndpoint", "http://subdomain.site.ru"},
            {"serviceToken", ""},
            {"exchangeDirectory", @"C:\Agora\"},
            {"countExport", "1"},
            {"countImport", "1"},
            {"sleep", "5000"},
            {"sleepUpdate", "3600000"},
            {"versionBuild", "2.0"},
            {"importRedisConnect", "1" }
        };
       
        /// <summary>
        /// When path is null, the file is Settings.xml in the directory of the executing assembly;
        /// if the assembly Location is empty, the bare relative name is used and resolves against
        /// the current directory.
        /// </summary>
        public Conf(string path = null)
        {
            if (path != null)
                fullPath = path;
            else
            {
                const string confName = "Settings.xml";
                fullPath = confName;
                var directoryPath = Assembly.GetExecutingAssembly().Location;
                if (directoryPath != "")
                {
                    directoryPath = Directory.GetParent(directoryPath).ToString();
                    fullPath = Path.Combine(directoryPath, confName);
                }
            }
            // The resolved path goes to Log.Add before the file is read or written.
            Log.Add(fullPath);
            // This runs last so that it uses the final fullPath.
            this.CheckFile();
        }
        
        private void Create()
        {
            SrcTree = XDocumentSettingsDefault;
            // The defaults are written to disk at once, so a second run finds the file and takes
            // the Load path.
            SrcTree.Save(fullPath);
        }

        private void Load()
        {
            // XDocument.Load throws if the file is missing or is not well-formed XML; in that case
            // CheckConfig does not run.
            SrcTree = XDocument.Load(fullPath);
            CheckConfig();
        }

        private void CheckConfig()
        {
            if (SrcTree != null)
            {
                foreach (var item in dictSettingsDefault)
                {
                    // Only direct children of the root are matched, by name. Keys that are not in
                    // the defaults are kept, and existing values are never overwritten.
                    if ( SrcTree.Root.Element(item.Key) == null)
                    {
                        SrcTree.Root.Add(new XElement(item.Key, item.Value));
                    }
                } 
                
                // The file is rewritten on every load, even when no key was added.
                Save();
            }
        }

        private void CheckFile()
        {
            if (File.Exists(fullPath))
            {
                Load();
            }
            else
            {
                Create();
            }

        }

        public string Get(string param)
        {
            // Returns the text of the first child of the root named param, so that element must
            // already exist.
            return SrcTree.Root.Element(param).Value;
        }

        public void Set(string Param, string Value)
        {
            // This changes only the in-memory tree; call Save to persist it. The element must
            // already exist, because Set does not create it.
            SrcTree.Root.Element(Param).Value = Value;
        }

        public void Save()
        {
            SrcTree.Save(fullPath);
        }
    }

    /// <summary>
    /// Параметры базы данных.
    /// </summary>
    public class RedisConfiguration
    {
        /// <summary>
        /// Хост.
        /// </summary>
        public string Host
        {
            get
            {
                try
                {
                    // Parses serviceEndpoint as an absolute URI and returns only its host name,
                    // without scheme, port or path; if parsing throws, for example on a value
                    // without a scheme, the raw value is returned.
                    return new Uri(Configuration.CurrentConfiguration.Get("serviceEndpoint")).Host;
                }
                catch { return Configuration.CurrentConfiguration.Get("serviceEndpoint"); }
            }
            // Writes the whole serviceEndpoint key, which it shares with
            // ServiceConfiguration.Endpoint, so assigning Host replaces the full endpoint.
            set { Configuration.CurrentConfiguration.Set("serviceEndpoint", value); }
        }
        /// <summary>
        /// Строка подключения.
        /// </summary>
        public string Connect
        {
            get { return Configuration.CurrentConfiguration.Get("importRedisConnect"); }
            set { Configuration.CurrentConfiguration.Set("importRedisConnect", value); }
        }
    }

    /// <summary>
    /// Параметры сервиса.
    /// </summary>
    public class ServiceConfiguration
    {
        /// <summary>
        /// Адрес сервиса.
        /// </summary>
        public string Endpoint
        {
            get { return Configuration.CurrentConfiguration.Get("serviceEndpoint"); }
            set { Configuration.CurrentConfiguration.Set("serviceEndpoint", value); }
        }

        /// <summary>
        /// Token сервиса.
        /// </summary>
        public string Token
        {
            get { return Configuration.CurrentConfiguration.Get("serviceToken"); }
            set { Configuration.CurrentConfiguration.Set("serviceToken", value); }
        }
    }

    /// <summary>
    /// Параметры потоков выгрузки и закгрузки.
    /// </summary>
    public class CountConfiguration
    {
        /// <summary>
        /// Количество потоков выгрузки.
        /// </summary>
        public int Export
        {
            // Convert.ToInt32 throws FormatException on non-numeric text and OverflowException
            // outside the int range; the setter stores the number as text.
            get { return Convert.ToInt32(Configuration.CurrentConfiguration.Get("countExport")); }
            set { Configuration.CurrentConfiguration.Set("countExport", value.ToString()); }
        }

        /// <summary>
        /// Количество потоков загрузки.
        /// </summary>
        public int Import
        {
            get { return Convert.ToInt32(Configuration.CurrentConfiguration.Get("countImport")); }
            set { Configuration.CurrentConfiguration.Set("countImport", value.ToString()); }
        }
    }

    /// <summary>
    /// Параметры задержек потоков.
    /// </summary>
    public class SleepConfiguration
    {
        /// <summary>
        /// Задержка для потоков.
        /// </summary>
        public int Thread
        {
            get { return Convert.ToInt32(Configuration.CurrentConfiguration.Get("sleep")); }
            set { Configuration.CurrentConfiguration.Set("sleep", value.ToString()); }
        }

        /// <summary>
        /// Задержка для обновления.
        /// </summary>
        public int Update
        {
            get { return Convert.ToInt32(Configuration.CurrentConfiguration.Get("sleepUpdate")); }
            set { Configuration.CurrentConfiguration.Set("sleepUpdate", value.ToString()); }
        }
    }

    /// <summary>
    /// Параметры версий.
    /// </summary>
    public class VersionConfiguration
    {
        public string Build
        {
            get { return Configuration.CurrentConfiguration.Get("versionBuild"); }
            set { Configuration.CurrentConfiguration.Set("versionBuild", value); }
        }
    }

    /// <summary>
    /// Класс конфигурации host-приложения.
    /// </summary>
    public class Configuration : Conf
    {
        /// <summary>
        /// Created once by CurrentConfiguration and shared by every grouped settings class.
        /// </summary>
        private static Configuration instance;

        
        private static object syncRoot = new object();

        /// <summary>
        /// Параметры БД.
        /// </summary>
        public RedisConfiguration Redis { get; set; }

        /// <summary>
        /// Параметры сервиса.
        /// </summary>
        public ServiceConfiguration Service { get; set; }

        /// <summary>
        /// Количество потоков.
        /// </summary>
        public CountConfiguration Count { get; set; }

        /// <summary>
        /// Задержки потоков.
        /// </summary>
        public SleepConfiguration Sleep { get; set; }

        /// <summary>
        /// Версия.
        /// </summary>
        public VersionConfiguration Version { get; set; }

        /// <summary>
        /// Private by default, so instances come only from CurrentConfiguration; base() loads or
        /// creates the file before the grouped objects are built.
        /// </summary>
        Configuration() : base()
        {
            Redis = new RedisConfiguration();
            Service = new ServiceConfiguration();
            Count = new CountConfiguration();
            Sleep = new SleepConfiguration();
            Version = new VersionConfiguration();
        }

        /// <summary>
        /// Текущая конфигурация host-приложения.
        /// </summary>
        public static Configuration CurrentConfiguration
        {
            get
            {
                if (instance == null)
                {
                    // Double-checked locking: the outer test skips the lock once the instance
                    // exists, and the inner test keeps two threads that both saw null from
                    // building two instances and touching the file twice.
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new Configuration();
                        }
                    }
                }

                return instance;
            }
        }
    }
}
