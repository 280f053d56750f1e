using System;
using System.Collections.Generic;
using System.Reflection;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;

namespace WebServiceCore.API
{
    /// <summary>
    /// Fournit la valeur d'un argument "plug" (serveur, requête, session...) d'une méthode d'API
    /// </summary>
    public delegate object ResolvePlugsArgsCallback(ResolvePlugsArgsArgs args);

    public class ResolvePlugsArgsArgs
    {
        /// <summary>
        /// Nettoyage appelé après l'exécution de la méthode
        /// </summary>
        public delegate void CleanUpArgHandler();

        public ResolvePlugsArgsArgs(HttpResponse response, OwnedTraitment traitment, ParameterInfo parameter)
        {
            HttpResponse = response;
            Traitment = traitment;
            Parameter = parameter;
        }

        public HttpServer HttpServer => HttpResponse.Request.Server;
        public HttpResponse HttpResponse { get; }
        public OwnedTraitment Traitment { get; }
        public ParameterInfo Parameter { get; }
        public CleanUpArgHandler CleanUpCallback { get; set; }
    }

    public class ResolvePlugsInstanceEventArgs : EventArgs
    {
        public ResolvePlugsInstanceEventArgs(HttpServer httpServer, Type apiType)
        {
            HttpServer = httpServer;
            ApiType = apiType;
        }

        public HttpServer HttpServer { get; }
        public Type ApiType { get; }
        /// <summary>
        /// Instance fournie par un gestionnaire de l'évènement, null pour laisser le gestionnaire d'API la créer
        /// </summary>
        public object InstanceResolved { get; set; }
    }

    /// <summary>
    /// Base des gestionnaires d'API : résolution des arguments "plugs" et des instances des API
    /// </summary>
    public class APIManager
    {
        protected readonly RepGestionBase.ReplicationDaemon _Daemon;
        protected internal readonly Dictionary<Type, ResolvePlugsArgsCallback> _ResolvePlugsArgsCallbacks = new Dictionary<Type, ResolvePlugsArgsCallback>();

        public event EventHandler<ResolvePlugsInstanceEventArgs> ResolvePlugsInstance;

        public APIManager(RepGestionBase.ReplicationDaemon daemon)
        {
            _Daemon = daemon;
        }

        public void SetPlugsArgsResolver(Type type, ResolvePlugsArgsCallback callback)
        {
            _ResolvePlugsArgsCallbacks[type] = callback;
        }

        protected virtual void OnResolvePlugsInstance(ResolvePlugsInstanceEventArgs args)
        {
            ResolvePlugsInstance?.Invoke(this, args);
        }
    }
}
