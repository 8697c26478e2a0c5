// A stand-in for the web service at serviceEndpoint, which can't be had here. It answers only the
// calls that Client/src/Client.cs and the updater make, from a data folder:
//   received/      the files posted to /gateways/1c/import/
//   outbox/        what /gateways/1c/export/ hands out, the oldest file first, each once
//   products.txt   the product names /gateways/link/search/ knows, one a line
//   updates/       V.zip patches; the newest is offered by /gateways/1c/ClientVersionService/
// Usage: mono AgoraService.exe PREFIX TOKEN DATA, e.g. http://localhost:8080/ secret /tmp/agora
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dorsatec.Agora.Stubs
{
    public class AgoraService
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        private readonly string data;

        public AgoraService(string prefix, string token, string data)
        {
            listener.Prefixes.Add(prefix);
            this.token = token;
            this.data = data;
        }

        static void Main(string[] args)
        {
            new AgoraService(args[0], args[1], args[2]).Start();
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            string update = Path.Combine(data, "updates", Path.GetFileName(request.Url.AbsolutePath));
            byte[] body = new byte[0];
            try
            {
                // Patches are downloaded with a plain WebClient, which sends no token.
                if (route.StartsWith("GET /updates/") && File.Exists(update))
                    body = File.ReadAllBytes(update);
                else if (request.Headers["Authentication"] != "Token " + token)
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                else if (route == "POST /gateways/1c/import/")
                    Receive(request);
                else if (route == "GET /gateways/1c/export/")
                    body = TakeOldest();
                else if (route == "POST /gateways/link/search/")
                    body = Search(request);
                else if (route == "GET /gateways/1c/ClientVersionService/")
                    body = NewestUpdate();
                else if (route != "GET /gateways/1c/")
                    response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            catch (Exception e)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private void Receive(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            string received = Directory.CreateDirectory(Path.Combine(data, "received")).FullName;
            foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
            {
                string name = Path.GetFileName(part.Headers.ContentDisposition.FileName.Trim('"'));
                File.WriteAllBytes(Path.Combine(received, name), part.ReadAsByteArrayAsync().Result);
            }
        }

        private byte[] TakeOldest()
        {
            var outbox = new DirectoryInfo(Path.Combine(data, "outbox"));
            var oldest = outbox.Exists ? outbox.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault() : null;
            if (oldest == null)
                return new byte[0];
            byte[] body = File.ReadAllBytes(oldest.FullName);
            oldest.Delete();
            return body;
        }

        private byte[] Search(HttpListenerRequest request)
        {
            string json = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
            string products = Path.Combine(data, "products.txt");
            var known = File.Exists(products) ? File.ReadAllLines(products).Select(l => l.Trim()) : new string[0];
            var found = JObject.Parse(json)["uuid"].Values<string>().Where(known.Contains)
                .Select(name => new { content_type = "product.image", uuid = name });
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(found));
        }

        private byte[] NewestUpdate()
        {
            var updates = new DirectoryInfo(Path.Combine(data, "updates"));
            var newest = updates.Exists ? updates.GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
            if (newest == null)
                return Encoding.UTF8.GetBytes("{}");
            string version = Path.GetFileNameWithoutExtension(newest.Name);
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { version, file = "/updates/" + newest.Name }));
        }
    }
}
