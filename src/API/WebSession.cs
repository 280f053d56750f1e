using System.Collections.Generic;
using EmbeddedHttpServer.Core;
using IOLicence.V2;
using WebServiceCore.RestApi;

namespace WebServiceCore.API
{
    /// <summary>
    /// Session d'un client des API, ouverte par son identifiant de point d'accès et son secret
    /// </summary>
    public class WebSession : EmbeddedHttpServer.Utils.HttpSession
    {
        private readonly string _Secret;

        public WebSession(string epId, string secret)
        {
            EpId = epId;
            _Secret = secret;
        }

        /// <summary>
        /// Noms des API que la session peut appeler
        /// </summary>
        public HashSet<string> GrantedApi { get; } = new HashSet<string>();
        public Rights RightsV2 { get; set; } = new Rights();
        /// <summary>
        /// Traitement et requête de l'appel en cours
        /// </summary>
        public OwnedTraitment Traitment { get; private set; }
        public HttpRequest Request { get; private set; }

        public bool CheckIdentity(string secret)
        {
            return _Secret == secret;
        }

        /// <summary>
        /// Lie l'appel en cours à la session et retourne null : une session ouverte sert tous ses appels
        /// </summary>
        public RestApiError CollectEnvironment(OwnedTraitment traitment, HttpRequest request)
        {
            Traitment = traitment;
            Request = request;
            return null;
        }
    }
}
