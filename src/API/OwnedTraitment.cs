using EmbeddedHttpServer.Core;

namespace WebServiceCore.API
{
    /// <summary>
    /// Traitement d'un appel d'API, identifié par la requête qui le porte
    /// </summary>
    public class OwnedTraitment : TemplateObjet.ProgressTraitment
    {
        private readonly string _Identity;

        public OwnedTraitment(HttpRequest request)
        {
            _Identity = string.Format("{0} {1} {2}", request.RemoteEndpoint, request.Method, request.URI.PathAndQuery);
        }

        public override string ToString()
        {
            return _Identity;
        }
    }
}
