// Remplacement de la bibliothèque externe « EmbeddedHttpServer » : serveur HTTP embarqué qui confie le
// travail à System.Net.HttpListener, à l'écoute de la boucle locale seulement.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Utils;
using logger;

namespace EmbeddedHttpServer
{
    public class HttpServer
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly ConcurrentDictionary<string, HttpResource> _Resources = new ConcurrentDictionary<string, HttpResource>();

        public ULog Logs { get; } = new ULog("http");
        public HttpSessionsManager SessionsManager { get; } = new HttpSessionsManager();

        public HttpServer(int port)
        {
            _Listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _Listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
        }

        public void AddResource(HttpResource resource)
        {
            _Resources[resource.Path] = resource;
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Close();
        }

        private void Listen()
        {
            while (_Listener.IsListening)
            {
                try
                {
                    var context = _Listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = new HttpResponse(new HttpRequest(this, context.Request), context.Response);
            try
            {
                HttpResource resource;
                if (!_Resources.TryGetValue(context.Request.Url.AbsolutePath, out resource))
                {
                    throw new HttpErrorException(HttpStatusCode.NotFound, "Ressource introuvable", false);
                }
                resource.Serve(response);
            }
            catch (Exception ex)
            {
                var httpError = ex as HttpErrorException;
                if (httpError == null)
                {
                    Logs.Log(LogLevel.Error, "Erreur sur {0}", ex, context.Request.Url.AbsolutePath);
                }
                response.DiscardBuffer();
                if (!response.HeaderSent)
                {
                    response.ResponseCode = httpError != null ? httpError.ErrorCode : HttpStatusCode.InternalServerError;
                    response.ContentType = "text/plain; charset=utf-8";
                    response.Write(ex.Message);
                }
            }
            try
            {
                response.End();
            }
            catch (Exception ex)
            {
                Logs.Log(LogLevel.Warning, "Réponse interrompue", ex);
            }
        }
    }

    public abstract class HttpResource
    {
        public string Path { get; }

        protected HttpResource(string path)
        {
            Path = path;
        }

        public abstract void Serve(HttpResponse response);

        public static string GetContentTypeFromFileExtension(string ext)
        {
            switch (ext.TrimStart('.').ToLower())
            {
                case "css": return "text/css";
                case "html": return "text/html; charset=utf-8";
                case "md": return "text/markdown; charset=utf-8";
                case "txt": return "text/plain; charset=utf-8";
                case "json": return "application/json";
                case "js": return "application/javascript";
                case "png": return "image/png";
                case "jpg": return "image/jpeg";
                case "svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }
    }

    public class HttpDynamicResource : HttpResource
    {
        private readonly Action<HttpResponse> _Handler;

        public HttpDynamicResource(string path, Action<HttpResponse> handler) : base(path)
        {
            _Handler = handler;
        }

        public override void Serve(HttpResponse response)
        {
            _Handler(response);
        }
    }

    /// <summary>
    /// Ressource lue dans les ressources incorporées de l'assembly qui la crée
    /// </summary>
    public class HttpResourceFromManifest : HttpResource
    {
        private readonly Assembly _Assembly;
        private readonly string _ManifestResourceName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpResourceFromManifest(string path, string manifestResourceName) : base(path)
        {
            _Assembly = Assembly.GetCallingAssembly();
            _ManifestResourceName = manifestResourceName;
        }

        public override void Serve(HttpResponse response)
        {
            using (Stream stream = _Assembly.GetManifestResourceStream(_ManifestResourceName))
            {
                if (stream == null)
                {
                    throw new HttpErrorException(HttpStatusCode.NotFound, "Ressource introuvable", false);
                }
                response.ContentType = GetContentTypeFromFileExtension(System.IO.Path.GetExtension(_ManifestResourceName));
                response.WriteFromStream(stream);
            }
        }
    }
}

namespace EmbeddedHttpServer.Exceptions
{
    public class HttpErrorException : Exception
    {
        public HttpStatusCode ErrorCode { get; }
        /// <summary>
        /// Erreur attendue d'une API (non journalisée comme une erreur du serveur)
        /// </summary>
        public bool APIError { get; }

        public HttpErrorException(HttpStatusCode errorCode, string message, bool apiError) : base(message)
        {
            ErrorCode = errorCode;
            APIError = apiError;
        }
    }
}
