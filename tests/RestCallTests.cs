/*
 * Checks how requests to the Calculator API are routed, how arguments are bound from the query
 * string, the body and values the manager supplies, and how results and failures are written back.
 * Most tests use CalcHost, which serves Calculator under /api/Calc/Calculator on a new TestHost;
 * others register their own type or call AutodetectAPI. The expected bodies and statuses follow
 * the manager's rules: JSON by default, XML on request, plain text for an int, 500 with a message
 * for argument errors, and an exception's own status where it maps to one.
 */
using System;
using System.Net;
using Tests.Calc;
using WebServiceCore.RestApi;
using Xunit;

namespace Tests
{
    public class RestCallTests
    {
        [Fact]
        public void GetWithQueryArgumentsReturnsJsonComputedFromThem()
        {
            using (var host = CalcHost())
            {
                var reply = host.Get("/api/Calc/Calculator/Point?x=3&y=4");
                Assert.Equal(HttpStatusCode.OK, reply.Status);
                Assert.StartsWith("application/json", reply.ContentType);
                // Field names keep their case and no spaces are added: x=3 and y=4 become
                // {"X":3,"Y":4}.
                Assert.Equal("{\"X\":3,\"Y\":4}", reply.Body);
            }
        }

        [Fact]
        public void ClassThatIsNotARestApiIsNotServed()
        {
            using (var host = new TestHost())
            {
                // NotAnApi has RestApi methods but does not implement IRestAPI, so nothing is
                // served and Hello answers 404.
                host.Manager.AddAPIFromType("Bad", "/api/Bad", typeof(NotAnApi));
                Assert.Equal(HttpStatusCode.NotFound, host.Get("/api/Bad/Hello").Status);
            }
        }

        /// <summary>
        /// Reçoit sous son propre type un gestionnaire dérivé
        /// </summary>
        private class OwnManagerApi : IRestAPI
        {
            [RestApi]
            public string GetManager(AccessTests.KeyManager manager)
            {
                return manager.GetType().Name;
            }
        }

        private static TestHost CalcHost()
        {
            var host = new TestHost();
            host.Manager.AddAPIFromType("Calc", "/api/Calc/Calculator", typeof(Calculator));
            return host;
        }

        [Fact]
        public void AutodetectServesApisUnderTheirNamespacePath()
        {
            using (var host = new TestHost())
            {
                // Greeter, declared in Tests.Calc, is found without being registered and served
                // under /api/Calc/Greeter.
                host.Manager.AutodetectAPI("/api");
                Assert.Equal("défaut", host.Get("/api/Calc/Greeter/Name").Body);
            }
        }

        [Fact]
        public void ArgumentsFromQueryBodyAndPlugs()
        {
            using (var host = CalcHost())
            {
                // An object argument in the query may be JSON or XML: X=1, Y=2 sums to 3 and X=5,
                // Y=6 sums to 11, and the int result comes back as plain text.
                var json = host.Get("/api/Calc/Calculator/Sum?p=" + Uri.EscapeDataString("{\"X\":1,\"Y\":2}"));
                Assert.Equal("3", json.Body);
                Assert.Equal("text/plain; charset=utf-8", json.ContentType);
                Assert.Equal("11", host.Get("/api/Calc/Calculator/Sum?p=" + Uri.EscapeDataString("<?xml version=\"1.0\"?><Point><X>5</X><Y>6</Y></Point>")).Body);
                // Echo's string body is sent as text/plain. Swap reads JSON by default and XML
                // when the content type says so, and its reply stays JSON either way.
                Assert.Equal("écho salut", host.Send("POST", "/api/Calc/Calculator/Echo", "salut", "text/plain").Body);
                Assert.Equal("{\"X\":2,\"Y\":1}", host.Send("POST", "/api/Calc/Calculator/Swap", "{\"X\":1,\"Y\":2}").Body);
                Assert.Equal("{\"X\":8,\"Y\":7}", host.Send("POST", "/api/Calc/Calculator/Swap", "<Point><X>7</X><Y>8</Y></Point>", "application/xml").Body);
                // With the default manager, Plugs reports the request path and the manager type
                // RestAPIManager.
                Assert.Equal("/api/Calc/Calculator/Plugs RestAPIManager", host.Get("/api/Calc/Calculator/Plugs").Body);
            }
            using (var host = new TestHost(server => new AccessTests.KeyManager(server)))
            {
                host.Manager.AddAPIFromType("Own", "/api/Own", typeof(OwnManagerApi));
                Assert.Equal("KeyManager", host.Get("/api/Own/Manager").Body);
            }
        }

        [Fact]
        public void MissingOrWrongArgumentAnswersRestApiError()
        {
            using (var host = CalcHost())
            {
                var missing = host.Get("/api/Calc/Calculator/Point?x=3");
                // A missing or unparsable query value is reported as a 500 naming the parameter,
                // not as a 400.
                Assert.Equal(HttpStatusCode.InternalServerError, missing.Status);
                Assert.Contains("paramètre 'y' manquant", missing.Body);
                var wrong = host.Get("/api/Calc/Calculator/Point?x=abc&y=1");
                Assert.Equal(HttpStatusCode.InternalServerError, wrong.Status);
                Assert.Contains("abc n'est pas une valeur correcte pour le paramètre x", wrong.Body);
            }
        }

        [Fact]
        public void ResultsAsStreamXmlNullAndExplicitContentType()
        {
            using (var host = CalcHost())
            {
                // A Stream result is sent as application/octet-stream, and Accept: application/xml
                // switches Point to XML. A null result is written as the JSON literal null, and
                // Csv keeps its explicit type and its own body.
                var stream = host.Get("/api/Calc/Calculator/Stream");
                Assert.Equal("flux", stream.Body);
                Assert.Equal("application/octet-stream", stream.ContentType);
                var xml = host.Get("/api/Calc/Calculator/Point?x=3&y=4", "Accept: application/xml");
                Assert.StartsWith("text/xml", xml.ContentType);
                Assert.Contains("<X>3</X>", xml.Body);
                Assert.Equal("null", host.Get("/api/Calc/Calculator/Nothing").Body);
                var csv = host.Get("/api/Calc/Calculator/Csv");
                Assert.Equal("text/csv", csv.ContentType);
                Assert.Equal("a;b", csv.Body);
            }
        }

        [Fact]
        public void BufferedResponseIsReplacedByTheError()
        {
            using (var host = CalcHost())
            {
                var reply = host.Get("/api/Calc/Calculator/Buffered");
                Assert.Equal(HttpStatusCode.InternalServerError, reply.Status);
                Assert.DoesNotContain("partiel", reply.Body);
                Assert.Contains("échec après écriture", reply.Body);
            }
        }

        [Fact]
        public void ErrorsGiveTheirStatusAndWrongVerbOrOptionsAreHandled()
        {
            using (var host = CalcHost())
            {
                // An unmapped exception gives 500 with its message in a JSON body.
                // FileNotFoundException maps to 404, and HttpErrorException to its own status, 409
                // here.
                var failure = host.Get("/api/Calc/Calculator/Failure?kind=other");
                Assert.Equal(HttpStatusCode.InternalServerError, failure.Status);
                Assert.Contains("\"Message\": \"panne\"", failure.Body);
                Assert.Equal(HttpStatusCode.NotFound, host.Get("/api/Calc/Calculator/Failure?kind=file").Status);
                Assert.Equal(HttpStatusCode.Conflict, host.Get("/api/Calc/Calculator/Failure?kind=http").Status);
                // Point only has a GET method, so POST answers 405. An OPTIONS preflight answers
                // 200, echoes the Origin and allows all methods.
                Assert.Equal(HttpStatusCode.MethodNotAllowed, host.Send("POST", "/api/Calc/Calculator/Point", "{}").Status);
                var options = host.Send("OPTIONS", "/api/Calc/Calculator/Point", null, null, "Origin: http://client.test");
                Assert.Equal(HttpStatusCode.OK, options.Status);
                Assert.Equal("http://client.test", options.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("*", options.Headers["Access-Control-Allow-Methods"]);
            }
        }
    }
}
