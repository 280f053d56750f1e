/*
 * Runs an HttpServer on a free loopback port with a RestAPIManager attached, and sends it requests
 * through an HttpClient. Each request returns its status, content type, body and headers as a
 * Reply. Tests create one host per case in a using block, and Dispose closes the client and stops
 * the server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using EmbeddedHttpServer;
using RepGestionBase;
using TemplateObjet;
using WebServiceCore.RestApi;

namespace Tests
{
    /// <summary>
    /// Serveur sur un port libre de la boucle locale, son gestionnaire d'API et un client HTTP
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public readonly HttpServer Server;
        public readonly RestAPIManager Manager;
        private readonly string _BaseUrl;
        private readonly HttpClient _Client = new HttpClient();

        public TestHost(Func<HttpServer, RestAPIManager> createManager = null)
        {
            // Binding port 0 lets the system choose a free port. The listener is stopped at once
            // so HttpServer can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new HttpServer(port);
            // createManager lets a test supply a derived manager such as KeyManager, built on the
            // same server; otherwise a plain RestAPIManager is used.
            Manager = createManager != null ? createManager(Server) : new RestAPIManager(Server, new ReplicationDaemon(), new ProgressTraitment());
            _BaseUrl = "http://127.0.0.1:" + port;
            Server.Start();
        }

        /// <summary>
        /// Envoie une requête ; les entêtes sont de la forme « Nom: valeur »
        /// </summary>
        public Reply Send(string method, string path, string body = null, string contentType = "application/json", params string[] headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), _BaseUrl + path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            }
            foreach (var header in headers)
            {
                var items = header.Split(new[] { ':' }, 2);
                // TryAddWithoutValidation accepts custom headers such as x-api-key exactly as
                // given.
                request.Headers.TryAddWithoutValidation(items[0], items[1].Trim());
            }
            // Blocking on Result keeps each call synchronous for the tests, and the response is
            // disposed only after its body is read.
            using (var response = _Client.SendAsync(request).Result)
            {
                return new Reply
                {
                    Status = response.StatusCode,
                    ContentType = response.Content.Headers.ContentType?.ToString(),
                    Body = response.Content.ReadAsStringAsync().Result,
                    Headers = response.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value))
                };
            }
        }

        public Reply Get(string path, params string[] headers)
        {
            return Send("GET", path, null, null, headers);
        }

        public void Dispose()
        {
            _Client.Dispose();
            Server.Stop();
        }
    }

    internal class Reply
    {
        public HttpStatusCode Status;
        public string ContentType;
        public string Body;
        public System.Collections.Generic.Dictionary<string, string> Headers;
    }
}
