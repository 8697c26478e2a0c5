/*
 * Tests Exchange against a fresh Agora fixture. xUnit creates a new test-class instance for each
 * test, so each test gets its own Agora, its own Exchange and its own folders. The tests cover
 * five areas: sending zips and packing XML, sending scaled product images, the size threshold for
 * import, the Redis-driven import loop surviving failures, and folder setup and numeric name
 * ordering. Files are written into the Exchange folders and the Agora data area, one Exchange
 * method is called, and the test checks what Agora received and what was moved to the complete
 * folders.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Dorsatec.Agora.Exchange;
using Xunit;

namespace Dorsatec.Agora.Exchange.Tests
{
    /// <summary>
    /// Each test builds Exchange as Service.OnStart does, from the Settings.xml that Agora writes.
    /// </summary>
    public class ExchangeTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Agora exists before Exchange is
        /// built from its settings.
        /// </summary>
        private readonly Agora agora = new Agora();
        private readonly Exchange exchange;

        public ExchangeTests()
        {
            exchange = new Exchange();
            // Each test starts only once CheckExchangeCatalog has succeeded, so the subfolders the
            // tests write into already exist.
            Assert.True(exchange.CheckExchangeCatalog());
        }

        /// <summary>
        /// xUnit calls this after every test, so no Agora state carries over.
        /// </summary>
        public void Dispose() => agora.Dispose();

        [Fact]
        public void EchoAnswersOkWithTheTokenAndForbiddenWithAnother()
        {
            Assert.Equal(HttpStatusCode.OK, exchange.Echo());

            // Only an Exchange built after the rewrite sees the token "another", hence the new
            // instance on the next line.
            agora.WriteSettings("another");
            Assert.Equal(HttpStatusCode.Forbidden, new Exchange().Echo());
        }

        [Fact]
        public void ExportSendsLeftoverZipsThenPacksXmlUnderAnUnusedNumber()
        {
            File.WriteAllText(Path.Combine(exchange.exportFolder, "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(exchange.exportFolder, "b.xml"), "<b/>");
            // An empty but valid archive stands as a zip left over in the export folder before the
            // run.
            using (var leftover = ZipFile.Open(Path.Combine(exchange.exportFolder, "7.zip"), ZipArchiveMode.Create)) { }
            // A 1.zip already in the complete folder takes number 1, so the freshly packed XML is
            // expected as 2.zip.
            File.WriteAllText(Path.Combine(exchange.exportCompleteFolder, "1.zip"), "");

            exchange.Export();

            // The leftover is sent under its own name, 7.zip, and then moved to the complete
            // folder.
            Assert.True(File.Exists(agora.Received("7.zip")));
            Assert.True(File.Exists(Path.Combine(exchange.exportCompleteFolder, "7.zip")));
            Assert.Equal(2, exchange.CountExport);
            // Entry order is not checked, so the names are sorted before comparing.
            using (var zip = ZipFile.OpenRead(agora.Received("2.zip")))
                Assert.Equal(new[] { "a.xml", "b.xml" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(exchange.exportCompleteFolder, "2.zip")));
            // After the run, no XML or zip remains in the export folder.
            Assert.Empty(Directory.GetFiles(exchange.exportFolder));
        }

        [Fact]
        public void ExportImgSendsScaledProductsAndSkipsTheRest()
        {
            // other.png is left out of this list, and broken.jpg is listed but unreadable.
            File.WriteAllLines(Path.Combine(agora.Data, "products.txt"), new[] { "p1", "broken" });
            // This 200x100 image is expected to arrive as 1000x1000.
            using (var image = new Bitmap(200, 100)) image.Save(Path.Combine(exchange.imgFolder, "p1.png"));
            using (var image = new Bitmap(50, 50)) image.Save(Path.Combine(exchange.imgFolder, "other.png"));
            File.WriteAllText(Path.Combine(exchange.imgFolder, "broken.jpg"), "not an image");

            exchange.ExportImg();

            using (var sent = Image.FromFile(agora.Received("p1.png")))
                Assert.Equal(new Size(1000, 1000), sent.Size);
            Assert.True(File.Exists(Path.Combine(exchange.imgCompleteFolder, "p1.png")));
            Assert.False(File.Exists(agora.Received("broken.jpg")));
            // The image that is not in the product list is recorded in penaltyImgArr instead of
            // being sent.
            Assert.Equal(new[] { "other.png" }, exchange.penaltyImgArr);

            // On the second run, other.png stays in the image folder and is still not sent.
            exchange.ExportImg();

            Assert.True(File.Exists(Path.Combine(exchange.imgFolder, "other.png")));
            Assert.False(File.Exists(agora.Received("other.png")));
        }

        [Fact]
        public void ImportKeepsOnlyABodyOverTwoHundredCharacters()
        {
            // At 201 characters, one over the threshold, the file is imported as 1.xml into both
            // the complete folder and the import folder.
            File.WriteAllText(Path.Combine(agora.Data, "outbox", "long.xml"), new string('x', 201));
            exchange.Import();
            Assert.Equal(201, File.ReadAllText(Path.Combine(exchange.importCompleteFolder, "1.xml")).Length);
            Assert.True(File.Exists(Path.Combine(exchange.importFolder, "1.xml")));

            // At exactly 200 characters the file is not over the threshold, so the complete folder
            // still holds only 1.xml.
            File.WriteAllText(Path.Combine(agora.Data, "outbox", "short.xml"), new string('x', 200));
            exchange.Import();
            Assert.Equal(new[] { "1.xml" }, Directory.GetFiles(exchange.importCompleteFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void ImportRunImportsWhenImportIsPublishedOnTheTokenChannel()
        {
            // A background thread cannot keep the test process alive, and the finally block aborts
            // it.
            var run = new Thread(exchange.ImportRun) { IsBackground = true };
            run.Start();
            try
            {
                using (var publisher = StackExchange.Redis.ConnectionMultiplexer.Connect("localhost"))
                {
                    // The channel name is the Agora token.
                    var channel = StackExchange.Redis.RedisChannel.Literal(Agora.Token);
                    // Publishing a keepalive tells how many subscribe; the import made on
                    // subscribing finds the outbox empty.
                    SpinWait.SpinUntil(() => publisher.GetSubscriber().Publish(channel, "keepalive") > 0, 10000);
                    // The pause lets the import made on subscribing finish, so queued.xml can
                    // arrive only through the published "import".
                    Thread.Sleep(1000);
                    File.WriteAllText(Path.Combine(agora.Data, "outbox", "queued.xml"), new string('x', 300));
                    publisher.GetSubscriber().Publish(channel, "import");
                    var imported = Path.Combine(exchange.importFolder, "1.xml");
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(imported), 10000));
                }
            }
            finally { run.Abort(); }
        }

        [Fact]
        public void ImportRunGoesOnAfterAnImportFails()
        {
            // Without import/, the copy fails in the import made on subscribing and again in the
            // one that follows the error.
            Directory.Delete(exchange.importFolder);
            File.WriteAllText(Path.Combine(agora.Data, "outbox", "1.xml"), new string('x', 300));
            File.WriteAllText(Path.Combine(agora.Data, "outbox", "2.xml"), new string('x', 300));
            var run = new Thread(exchange.ImportRun) { IsBackground = true };
            run.Start();
            try
            {
                // Both 300-character files still reach the complete folder even though the import
                // folder is missing.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(exchange.importCompleteFolder).Length == 2, 10000));
                Thread.Sleep(1000);
                // The loop thread is still running a second later, so the import failures did not
                // end it.
                Assert.True(run.IsAlive);
            }
            finally { run.Abort(); }
        }

        [Fact]
        public void CheckExchangeCatalogMakesTheSubfoldersAndFailsWithoutTheRoot()
        {
            Assert.All(exchange.GetFoldersExchange, folder => Assert.True(Directory.Exists(folder)));

            // A root that does not exist is not created; the check returns false instead.
            exchange.exchangeFolder = Path.Combine(agora.Root, "missing");
            Assert.False(exchange.CheckExchangeCatalog());
        }

        [Fact]
        public void NamesThatAreNotNumbersSortLast()
        {
            // 99999999999 exceeds int's maximum of 2,147,483,647, so it sorts with the
            // non-numbers; OrderBy is stable, so names with equal keys keep their input order.
            var names = new[] { "b.zip", "10.zip", "99999999999.zip", "9.zip" };
            Assert.Equal(new[] { "9.zip", "10.zip", "b.zip", "99999999999.zip" },
                         names.OrderBy(Exchange.GetIntNameWithoutExtension));
        }
    }
}
