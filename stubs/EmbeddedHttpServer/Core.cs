// Remplacement de la bibliothèque externe « EmbeddedHttpServer » : requête et réponse HTTP, au-dessus de
// HttpListenerRequest et HttpListenerResponse.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using EmbeddedHttpServer.Utils;
using logger;

namespace EmbeddedHttpServer.Core
{
    public class HttpRequest
    {
        private readonly HttpListenerRequest _Request;

        public HttpRequest(HttpServer server, HttpListenerRequest request)
        {
            Server = server;
            _Request = request;
            Logs = server.Logs;
        }

        /// <summary>
        /// Serveur qui a reçu la requête
        /// </summary>
        public HttpServer Server { get; }
        public ULog Logs { get; }
        public HttpSession Session { get; private set; }
        public string Method => _Request.HttpMethod;
        public Uri URI => _Request.Url;
        public NameValueCollection QueryData => _Request.QueryString;
        public NameValueCollection Headers => _Request.Headers;
        public string Accept => _Request.Headers["Accept"];
        public string ContentType => _Request.ContentType ?? "";
        public Stream ContentStream => _Request.InputStream;
        public bool IsSSL => _Request.IsSecureConnection;
        public IPEndPoint RemoteEndpoint => _Request.RemoteEndPoint;
        public string Origin => _Request.Headers["Origin"];

        public void ReinitSession(HttpSession session)
        {
            Session = session;
        }
    }

    /// <summary>
    /// Réponse HTTP : sans tampon, la première écriture envoie les entêtes ; avec tampon, les écritures
    /// sont gardées en mémoire jusqu'à la fin du traitement de la requête
    /// </summary>
    public class HttpResponse : Stream
    {
        private readonly HttpListenerResponse _Response;
        private MemoryStream _Buffer;

        public HttpResponse(HttpRequest request, HttpListenerResponse response)
        {
            Request = request;
            _Response = response;
        }

        public HttpRequest Request { get; }
        public string ContentType { get; set; }
        public HttpStatusCode ResponseCode { get; set; } = HttpStatusCode.OK;
        public string ResponseStatusText { get; set; }
        public bool HeaderSent { get; private set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void WriteFromStream(Stream stream)
        {
            stream.CopyTo(this);
        }

        /// <summary>
        /// Ajoute une entête de la forme « Nom: valeur »
        /// </summary>
        public void AddMiscHeader(string header)
        {
            _Response.Headers.Add(header);
        }

        /// <summary>
        /// Port HTTPS annoncé : ce serveur ne sert pas de HTTPS, c'est le port par défaut
        /// </summary>
        public int GetSSLPort()
        {
            return 443;
        }

        public void BufferedResponse(int capacity)
        {
            if (_Buffer == null)
            {
                _Buffer = new MemoryStream(capacity);
            }
        }

        public void DiscardBuffer()
        {
            _Buffer?.SetLength(0);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_Buffer != null)
            {
                _Buffer.Write(buffer, offset, count);
                return;
            }
            SendHeaders();
            _Response.OutputStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            if (_Buffer == null && HeaderSent)
            {
                _Response.OutputStream.Flush();
            }
        }

        /// <summary>
        /// Libérer la réponse ne fait que vider les écritures : c'est le serveur qui la termine
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Flush();
        }

        internal void End()
        {
            if (!HeaderSent)
            {
                _Response.ContentLength64 = _Buffer != null ? _Buffer.Length : 0;
                SendHeaders();
            }
            if (_Buffer != null)
            {
                _Response.OutputStream.Write(_Buffer.GetBuffer(), 0, (int)_Buffer.Length);
            }
            _Response.Close();
        }

        private void SendHeaders()
        {
            if (HeaderSent)
            {
                return;
            }
            _Response.StatusCode = (int)ResponseCode;
            if (ResponseStatusText != null)
            {
                _Response.StatusDescription = ResponseStatusText;
            }
            if (ContentType != null)
            {
                _Response.ContentType = ContentType;
            }
            HeaderSent = true;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
