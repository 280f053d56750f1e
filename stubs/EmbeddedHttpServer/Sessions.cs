// Remplacement de la bibliothèque externe « EmbeddedHttpServer » : sessions et leur gestionnaire.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace EmbeddedHttpServer.Utils
{
    public class HttpSession
    {
        /// <summary>
        /// Jeton unique de la session
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Identifiant du point d'accès (endpoint) de la session
        /// </summary>
        public string EpId { get; set; }
    }

    public class HttpSessionsManager
    {
        private readonly ConcurrentDictionary<string, HttpSession> _Sessions = new ConcurrentDictionary<string, HttpSession>();

        public void RegisterSession(HttpSession session)
        {
            _Sessions[session.Id] = session;
        }

        public HttpSession FetchById(string id)
        {
            HttpSession session;
            return _Sessions.TryGetValue(id, out session) ? session : null;
        }

        public HttpSession FetchByEpId(string epId)
        {
            return _Sessions.Values.FirstOrDefault(s => s.EpId == epId);
        }
    }
}
