/*
 * Defines the test API types that the REST tests call. Calculator exposes one method per case the
 * manager must handle: query and body arguments, plugged-in request, manager, response and session
 * arguments, stream, null and explicit content-type results, buffered output, thrown errors and a
 * required right. The tests reach each method at its route plus the method name without its verb
 * prefix, and that prefix (Get, Post, Delete) gives the HTTP verb. NotAnApi carries RestApi
 * without IRestAPI and stays unserved. Greeter has a public Name field that a handler can set.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using WebServiceCore.API;
using WebServiceCore.RestApi;

namespace Tests.Calc
{
    /// <summary>
    /// Serialized through its public fields, as {"X":3,"Y":4} in JSON or &lt;X&gt;3&lt;/X&gt; in
    /// XML in the tests.
    /// </summary>
    public class Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// API de test : l'API « Calc » (d'après son espace de noms), servie sous /api/Calc/Calculator
    /// </summary>
    public class Calculator : IRestAPI
    {
        [RestApi]
        public Point GetPoint(int x, int y)
        {
            return new Point { X = x, Y = y };
        }

        [RestApi]
        public int GetSum(Point p)
        {
            return p.X + p.Y;
        }

        [RestApi]
        public string PostEcho([RestApiParam(Location = ParamLocation.Body)] string text)
        {
            return "écho " + text;
        }

        [RestApi]
        public Point PostSwap([RestApiParam(Location = ParamLocation.Body)] Point p)
        {
            return new Point { X = p.Y, Y = p.X };
        }

        [RestApi]
        public string GetPlugs(HttpRequest request, RestAPIManager manager)
        {
            return request.URI.AbsolutePath + " " + manager.GetType().Name;
        }

        [RestApi]
        public Stream GetStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes("flux"));
        }

        [RestApi]
        public Point GetNothing()
        {
            return null;
        }

        [RestApi(ExplicitResponseContentType = "text/csv")]
        public void GetCsv(HttpResponse response)
        {
            response.Write("a;b");
        }

        /// <summary>
        /// Buffered lets the exception replace the partial output; the test expects a 500 whose
        /// body holds the message and not partiel.
        /// </summary>
        [RestApi(Buffered = true)]
        public void GetBuffered(HttpResponse response)
        {
            response.Write("partiel");
            throw new InvalidOperationException("échec après écriture");
        }

        [RestApi]
        public void GetFailure(string kind)
        {
            switch (kind)
            {
                case "file":
                    throw new FileNotFoundException("fichier absent");
                case "http":
                    throw new HttpErrorException(HttpStatusCode.Conflict, "conflit", true);
                default:
                    throw new InvalidOperationException("panne");
            }
        }

        [RestApi]
        [RestApiRight("items", "write")]
        public string DeleteItem()
        {
            return "supprimé";
        }

        [RestApi]
        public string GetWho(WebSession session)
        {
            return session.EpId;
        }
    }

    /// <summary>
    /// Classe qui n'est pas une API : elle ne doit pas être servie
    /// </summary>
    public class NotAnApi
    {
        [RestApi]
        public string GetHello()
        {
            return "bonjour";
        }
    }

    public class Greeter : IRestAPI
    {
        public string Name = "défaut";

        [RestApi]
        public string GetName()
        {
            return Name;
        }
    }
}
