/*
 * Checks the documentation that PublishDoc serves under /api for the Calculator API. This covers
 * the HTML and Markdown index, per-API pages, the shared stylesheet, and the OpenAPI documents in
 * JSON (versions 3 and 2.0) and in YAML. Each test gets its hosts from DocHost, whose flag chooses
 * whether routes needing rights are documented.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Tests.Calc;
using Xunit;

namespace Tests
{
    public class DocTests
    {
        /// <summary>
        /// The caller owns the returned host and must dispose it to stop the server. A true
        /// generatePrivateDoc keeps routes guarded by a right, such as Item, in the documents.
        /// </summary>
        private static TestHost DocHost(bool generatePrivateDoc)
        {
            var host = new TestHost();
            host.Manager.AddAPIFromType("Calc", "/api/Calc/Calculator", typeof(Calculator));
            host.Manager.PublishDoc("/api", generatePrivateDoc);
            return host;
        }

        [Fact]
        public void IndexListsApisWithTheirFirstParagraph()
        {
            using (var host = DocHost(true))
            {
                var html = host.Get("/api");
                Assert.StartsWith("text/html", html.ContentType);
                Assert.Contains("<link rel=\"stylesheet\" href=\"/api/doc.css\">", html.Body);
                Assert.Contains("<a href=\"/api?doc=Calc\">Calc</a>", html.Body);
                Assert.Contains("Calc fait des calculs de test.", html.Body);
                // The index shows only each API's first paragraph, so the Utilisation section of
                // the API page stays out.
                Assert.DoesNotContain("Utilisation", html.Body);
                var md = host.Get("/api?format=md");
                Assert.StartsWith("text/markdown", md.ContentType);
                Assert.Contains("| **[Calc](/api?doc=Calc)** |  Calc fait des calculs de test. |", md.Body);
                var css = host.Get("/api/doc.css");
                Assert.Equal("text/css", css.ContentType);
                Assert.Contains("border-collapse", css.Body);
            }
        }

        [Fact]
        public void ApiPagesShowReadmeResourcesAndPages()
        {
            using (var host = DocHost(true))
            {
                var page = host.Get("/api?doc=Calc&format=md").Body;
                Assert.Contains("## Utilisation", page);
                // The check marks sit in verb columns: Point, a GET route, is ticked in the first
                // one and Item, a DELETE route, in the last.
                Assert.Contains("| `/Calc/Calculator/Point` | Calculator | ✔️ | | | |", page);
                Assert.Contains("| `/Calc/Calculator/Item` | Calculator | | | | ✔️ |", page);
                Assert.Contains("# Guide de Calc", host.Get("/api?doc=Calc.Guide&format=md").Body);
                var unknown = host.Get("/api?doc=Unknown");
                Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
                Assert.Contains("introuvable", unknown.Body);
            }
        }

        [Fact]
        public void OpenApiDocumentsOfAnApi()
        {
            using (var host = DocHost(true))
            {
                var v3 = JObject.Parse(host.Get("/api/Calc/doc.json").Body);
                Assert.StartsWith("3.", (string)v3["openapi"]);
                // OpenAPI paths are relative to the API base /api/Calc, so Point appears as
                // /Calculator/Point. Its operationId is the method name, and its parameters follow
                // declaration order, with y second.
                Assert.Equal("GetPoint", (string)v3["paths"]["/Calculator/Point"]["get"]["operationId"]);
                Assert.Equal("y", (string)v3["paths"]["/Calculator/Point"]["get"]["parameters"][1]["name"]);
                Assert.Equal("integer", (string)v3["paths"]["/Calculator/Swap"]["post"]["requestBody"]["content"]["application/json"]["schema"]["properties"]["X"]["type"]);
                Assert.Null(v3["paths"]["/Calculator/Plugs"]["get"]["parameters"]);
                Assert.Equal("2.0", (string)JObject.Parse(host.Get("/api/Calc/docv2.json").Body)["swagger"]);
                Assert.StartsWith("openapi: 3.", host.Get("/api/Calc/doc.yml").Body);
                Assert.Contains("href=\"/api/Calc/doc.json\"", host.Get("/api/Calc").Body);
            }
        }

        [Fact]
        public void RoutesNeedingRightsOnlyInPrivateDoc()
        {
            using (var publicHost = DocHost(false))
            using (var privateHost = DocHost(true))
            {
                // Item needs the items write right, so it is left out of the public document but
                // present under delete in the private one.
                Assert.Null(JObject.Parse(publicHost.Get("/api/Calc/doc.json").Body)["paths"]["/Calculator/Item"]);
                Assert.NotNull(JObject.Parse(privateHost.Get("/api/Calc/doc.json").Body)["paths"]["/Calculator/Item"]["delete"]);
            }
        }
    }
}
