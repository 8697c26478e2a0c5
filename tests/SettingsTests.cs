/*
 * Tests Conf against an XML file at a random temporary path, which is deleted after each test. The
 * tests cover three behaviours. On first start, Conf writes every default key in a fixed order.
 * When a file is missing keys, Conf adds them on disk and keeps the values already there. Set
 * followed by Save persists across new instances. Get or Set with a name Conf does not know throws
 * NullReferenceException.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dorsatec.Agora.Exchange;
using Xunit;

namespace Dorsatec.Agora.Exchange.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A random name keeps each test's file separate.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");

        public void Dispose() => File.Delete(path);

        [Fact]
        public void FirstStartWritesEveryDefault()
        {
            // The constructor alone creates the file when none exists.
            new Conf(path);

            var root = XDocument.Load(path).Root;
            Assert.Equal("appSettings", root.Name.LocalName);
            // The test requires exactly these nine keys, in this order.
            Assert.Equal(new[] { "serviceEndpoint", "serviceToken", "exchangeDirectory", "countExport", "countImport",
                                 "sleep", "sleepUpdate", "versionBuild", "importRedisConnect" },
                         root.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("5000", root.Element("sleep").Value);
            Assert.Equal("3600000", root.Element("sleepUpdate").Value);
        }

        [Fact]
        public void FileMissingKeysIsCompletedOnDiskWithItsOwnValuesKept()
        {
            // The file holds only serviceToken, so Conf has to fill in the other eight keys.
            new XDocument(new XElement("appSettings", new XElement("serviceToken", "abc"))).Save(path);

            new Conf(path);

            var root = XDocument.Load(path).Root;
            Assert.Equal("abc", root.Element("serviceToken").Value);
            // The missing countExport is written with its default of 1.
            Assert.Equal("1", root.Element("countExport").Value);
            Assert.Equal(9, root.Elements().Count());
        }

        [Fact]
        public void SetThenSavePersistsAndUnknownNamesThrow()
        {
            var conf = new Conf(path);
            conf.Set("countImport", "42");
            conf.Save();

            // A second Conf reads back the value saved to disk.
            Assert.Equal("42", new Conf(path).Get("countImport"));
            Assert.Throws<NullReferenceException>(() => conf.Get("noSuchKey"));
            Assert.Throws<NullReferenceException>(() => conf.Set("noSuchKey", "1"));
        }
    }
}
