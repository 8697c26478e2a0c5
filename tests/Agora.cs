using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Dorsatec.Agora.Exchange;
using Dorsatec.Agora.Stubs;
using Xunit;

// The tests share Settings.xml beside Conf.dll, as the services do, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorsatec.Agora.Exchange.Tests
{
    /// <summary>
    /// A fresh data folder and exchange folder, the web-service stand-in on a free loopback port,
    /// and Settings.xml beside Conf.dll pointing at both.
    /// </summary>
    public class Agora : IDisposable
    {
        public const string Token = "test-token";
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly string Endpoint;
        public string Data => Path.Combine(Root, "data");
        public string ExchangeDirectory => Path.Combine(Root, "exchange");
        private readonly AgoraService service;

        public Agora()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(Data, "outbox"));
            Directory.CreateDirectory(ExchangeDirectory);
            service = new AgoraService(Endpoint + "/", Token, Data);
            service.Start();
            WriteSettings(Token);
        }

        public void WriteSettings(string token) =>
            new XDocument(new XElement("appSettings",
                new XElement("serviceEndpoint", Endpoint),
                new XElement("serviceToken", token),
                new XElement("exchangeDirectory", ExchangeDirectory))).Save(SettingsPath);

        public static string SettingsPath => Path.Combine(Path.GetDirectoryName(typeof(Conf).Assembly.Location), "Settings.xml");

        public string Received(string name) => Path.Combine(Data, "received", name);

        public void Dispose()
        {
            service.Stop();
            Directory.Delete(Root, true);
        }
    }
}
