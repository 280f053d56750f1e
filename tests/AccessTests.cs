/*
 * Checks how the REST manager ties each request to a session and to API grants, using the
 * Calculator API served under /api/Calc/Calculator on a TestHost. Sessions are registered directly
 * in the server's sessions manager. Requests then carry either an x-api-token header holding the
 * session Id or an x-api-key header of the form epId/secret. KeyManager adds a third path by
 * opening a session on demand. Each test builds its own host in a using block, so the server is
 * stopped afterwards.
 */
using System.Net;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using RepGestionBase;
using TemplateObjet;
using Tests.Calc;
using WebServiceCore.API;
using WebServiceCore.RestApi;
using Xunit;

namespace Tests
{
    public class AccessTests
    {
        /// <summary>
        /// Gestionnaire qui ouvre une session, autorisée à appeler Calc, à la première clé de l'identifiant « new »
        /// </summary>
        internal class KeyManager : RestAPIManager
        {
            public KeyManager(HttpServer server) : base(server, new ReplicationDaemon(), new ProgressTraitment())
            {
            }

            /// <summary>
            /// The first test relies on this override: a key for the identifier new with any secret
            /// gets a session granted Calc. Any other unknown identifier gets null and is refused.
            /// The manager keeps the returned session, since FetchByEpId("new") finds it
            /// afterwards.
            /// </summary>
            protected override WebSession OnSessionOpenRequired(HttpResponse lnk, string sessionUid, string sessionSecret)
            {
                if (sessionUid != "new")
                {
                    return null;
                }
                var session = new WebSession(sessionUid, sessionSecret);
                session.GrantedApi.Add("Calc");
                return session;
            }
        }

        /// <summary>
        /// Builds and registers a session for epId and secret. A false granted value leaves Calc
        /// out of GrantedApi, so the session authenticates but is refused with 403 on every Calc
        /// call.
        /// </summary>
        private static WebSession Register(TestHost host, string epId, string secret, bool granted)
        {
            var session = new WebSession(epId, secret);
            if (granted)
            {
                session.GrantedApi.Add("Calc");
            }
            host.Server.SessionsManager.RegisterSession(session);
            return session;
        }

        [Fact]
        public void SessionsByTokenOrKey()
        {
            using (var host = new TestHost(server => new KeyManager(server)))
            {
                host.Manager.AddAPIFromType("Calc", "/api/Calc/Calculator", typeof(Calculator));
                var session = Register(host, "ep", "secret", true);
                Register(host, "other", "pwd", false);
                const string who = "/api/Calc/Calculator/Who";
                // A token must be the Id of a registered session. An unknown token and a key with
                // a wrong secret both answer 403, not 401.
                Assert.Equal("ep", host.Get(who, "x-api-token: " + session.Id).Body);
                Assert.Equal(HttpStatusCode.Forbidden, host.Get(who, "x-api-token: inconnu").Status);
                Assert.Equal("ep", host.Get(who, "x-api-key: ep/secret").Body);
                Assert.Equal(HttpStatusCode.Forbidden, host.Get(who, "x-api-key: ep/faux").Status);
                // new was never registered; KeyManager accepts it whatever the secret.
                Assert.Equal("new", host.Get(who, "x-api-key: new/first").Body);
                Assert.NotNull(host.Server.SessionsManager.FetchByEpId("new"));
                // other authenticates, but its session lacks Calc, so the body names the refused
                // API.
                var notGranted = host.Get(who, "x-api-key: other/pwd");
                Assert.Equal(HttpStatusCode.Forbidden, notGranted.Status);
                Assert.Contains("Accès non autorisé à l'API Calc", notGranted.Body);
            }
        }

        [Fact]
        public void RightsAndSessionArgumentNeedASession()
        {
            using (var host = new TestHost())
            {
                host.Manager.AddAPIFromType("Calc", "/api/Calc/Calculator", typeof(Calculator));
                Register(host, "reader", "r", true);
                // Only writer holds the items write right that DeleteItem requires through
                // RestApiRight.
                Register(host, "writer", "w", true).RightsV2["items"] = "write";
                const string item = "/api/Calc/Calculator/Item";
                // Without any key the call is 401, while reader, authenticated but lacking the
                // right, gets 403.
                Assert.Equal(HttpStatusCode.Unauthorized, host.Send("DELETE", item).Status);
                Assert.Equal(HttpStatusCode.Forbidden, host.Send("DELETE", item, null, null, "x-api-key: reader/r").Status);
                Assert.Equal("supprimé", host.Send("DELETE", item, null, null, "x-api-key: writer/w").Body);
                // GetWho takes a WebSession argument, so it also answers 401 when no session is
                // sent.
                Assert.Equal(HttpStatusCode.Unauthorized, host.Get("/api/Calc/Calculator/Who").Status);
            }
        }

        [Fact]
        public void InstancesAreCreatedOnceOrSuppliedByAHandler()
        {
            using (var host = new TestHost())
            {
                // With no handler, the manager returns the same Greeter instance each time that
                // type is asked for.
                Assert.Same(host.Manager.GetAPIInstance(typeof(Greeter)), host.Manager.GetAPIInstance(typeof(Greeter)));
                // The handler is added after GetAPIInstance already built a Greeter, yet the route
                // answers fourni, so the instance set in InstanceResolved is the one served.
                host.Manager.ResolvePlugsInstance += (sender, e) =>
                {
                    if (e.ApiType == typeof(Greeter))
                    {
                        e.InstanceResolved = new Greeter { Name = "fourni" };
                    }
                };
                host.Manager.AddAPIFromType("Calc", "/api/Greeter", typeof(Greeter));
                Assert.Equal("fourni", host.Get("/api/Greeter/Name").Body);
            }
        }
    }
}
