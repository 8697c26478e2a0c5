/*
 * Wraps a token-authenticated HTTP service behind blocking calls that each resolve a fixed gateway
 * path against the base URL, build a fresh HttpClient, send one request and wait on .Result.
 * Responses are returned as status codes, written to disk, or parsed from JSON into the small
 * classes at the end. Every exception is caught, its message is passed to Log.Add, and it is
 * turned into BadGateway or an empty result, so callers never see an exception.
 */
namespace Dorsatec.Agora.Exchange
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Newtonsoft.Json;

    public class Client
    {
        private string url;
        private string token;

        public Client(string url, string token)
        {
            this.url = url;
            this.token = token;
        }

        private string UrlBuildGateway(string gateways)
        {
            try
            {
                return new Uri(new Uri(url), gateways).ToString();
            }
            catch
            {
                return url;
            }
        }
        /// <summary>
        /// Each call gets its own client, disposed by the caller's using block. It carries the
        /// token header and a ten-minute timeout.
        /// </summary>
        private HttpClient BuildHttpClient()
        {

            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authentication", "Token " + token);
            client.Timeout = new TimeSpan(0, 10, 0);
            return client;
        }

        /// <summary>
        /// A GET to the gateway root whose status code is the whole result. A timeout or connection
        /// error also comes back as BadGateway, so that value can't tell a real 502 from a local
        /// failure.
        /// </summary>
        public HttpStatusCode Echo()
        {
            string gateway = "/gateways/1c/";
            try
            {
                using (var client = BuildHttpClient())
                {
                    var response = client.GetAsync(UrlBuildGateway(gateway)).Result;
                    return response.StatusCode;
                }
            }
            catch (Exception e)
            {
                Log.Add(e.Message);
                return HttpStatusCode.BadGateway;
            }

        }
        public HttpStatusCode Post(params string[] filenames)
        {
            string gateway = "/gateways/1c/import/";
            try
            {
                using (var client = BuildHttpClient())
                {
  
                    using (var formData = new MultipartFormDataContent())
                    {
                        // Parts are named file1, file2 and so on, in argument order. Each part
                        // carries only the file name, without its directory.
                        int i = 1;
                        foreach (string file in filenames)
                        {
                            var fileContent = new StreamContent(File.Open(file, FileMode.Open));
                            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "file" + i,
                                FileName = Path.GetFileName(file)
                            };
                            formData.Add(fileContent);
                            i++;
                        }
                        // A missing file makes File.Open throw before any request is sent, which
                        // ends as BadGateway. The response body is never read.
                        var response = client.PostAsync(UrlBuildGateway(gateway), formData).Result;
                        return response.StatusCode;
                    }
                }



            }
            catch (Exception e)
            {
                Log.Add(e.Message);
                return HttpStatusCode.BadGateway;
            }

        }

        public HttpStatusCode Get(string filename)

        {
            string gateway = "/gateways/1c/export/";
            try
            {
                using (var client = BuildHttpClient())
                {
                    var response = client.GetAsync(UrlBuildGateway(gateway)).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string json = response.Content.ReadAsStringAsync().Result;
                        // Only bodies longer than 200 characters are saved. A shorter successful
                        // reply leaves any existing file untouched but still returns the success
                        // status.
                        if (json.Length > 200)
                        {
                            File.WriteAllText(filename, json);
                        }
                    }
                    return response.StatusCode;
                }
            }
            catch (Exception e)
            {
                Log.Add(e.Message);
                return HttpStatusCode.BadGateway;
            }
        }

        /// <summary>
        ///Posta na entrada a request de lista de filenames de shared files Agora
        ///e em out retornar um lista de uuids respectivos aos filenames
        /// </summary>
        public HttpStatusCode SearchImageJson(List<string> filenames, out List<ProductImages> productsImages)
        {
            string gateway = "/gateways/link/search/";
            try
            {
                var request = new ProductImage();
                request.content_type = "product.image";
                request.uuid = filenames;
                var json = JsonConvert.SerializeObject(request, Formatting.Indented);
                Console.WriteLine(json);
                var content = new StringContent(json);
                
                using (var client = BuildHttpClient())
                {
                    var response = client.PostAsync(UrlBuildGateway(gateway), content).Result;
                    Console.WriteLine(response.Content.ReadAsStringAsync().Result);
                    // The body is read twice, once for the console and once for parsing. It must
                    // be a JSON array of content_type/uuid objects. A body that doesn't parse
                    // throws into the catch below, whatever the status.
                    productsImages = JsonConvert.DeserializeObject<List<ProductImages>>(response.Content.ReadAsStringAsync().Result);
                    return response.StatusCode;
                }

            }
            catch (Exception e)
            {
                Log.Add(e.Message);
                // The out parameter must be assigned on every path, so a failure yields an empty
                // list alongside BadGateway.
                productsImages = new List<ProductImages>();
                return HttpStatusCode.BadGateway;
            }
        }
        public UpdateService SearchUpdate()
        {

            string gateway = "/gateways/1c/ClientVersionService/";
            try
            {
                using (var client = BuildHttpClient())
                {
                    var response = client.GetAsync(UrlBuildGateway(gateway)).Result;
                    // The status code is not checked, so any body that parses becomes the result.
                    // A failed request or parse returns an UpdateService whose fields are both
                    // null.
                    return JsonConvert.DeserializeObject<UpdateService>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                Log.Add(e.Message);
                return new UpdateService();
            }
        }
    }
    /// <summary>
    /// Request body for the link search; uuid holds the whole list of names passed in.
    /// </summary>
    public class ProductImage
    {
        public string content_type { get; set; }
        public List<string> uuid { get; set; }
    }
    /// <summary>
    /// One element of the search reply, with a single uuid per entry.
    /// </summary>
    public class ProductImages
    {
        public string content_type { get; set; }
        public string uuid { get; set; }
    }
    /// <summary>
    /// Reply read by SearchUpdate; fields absent from the JSON stay null.
    /// </summary>
    public class UpdateService
    {
       public string version { get; set; }
       public string file { get; set; }
    }

}
