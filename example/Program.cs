using System;
using System.Threading;
using EmbeddedHttpServer;
using RepGestionBase;
using TemplateObjet;
using WebServiceCore.API;
using WebServiceCore.RestApi;

namespace Example
{
    /// <summary>
    /// Exemple : démarre le serveur HTTP sur la boucle locale et y expose les API trouvées, dont l'API de démonstration « Demo »
    /// Usage : Example.exe [port] [epid/secret]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var server = new HttpServer(port);
            var manager = new RestAPIManager(server, new ReplicationDaemon(), new ProgressTraitment());
            manager.AutodetectAPI("/api");
            manager.PublishDoc("/api", true);
            if (args.Length > 1)
            {
                // Clé d'API « epid/secret » : une session qui peut appeler Demo et modifier les livres
                var key = args[1].Split(new[] { '/' }, 2);
                var session = new WebSession(key[0], key[1]);
                session.GrantedApi.Add("Demo");
                session.RightsV2["books"] = "write";
                server.SessionsManager.RegisterSession(session);
                Console.WriteLine("Jeton de la session {0} : {1}", key[0], session.Id);
            }
            server.Start();
            Console.WriteLine("Documentation des API : http://127.0.0.1:{0}/api (Ctrl+C pour arrêter)", port);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
        }
    }
}
