/*
 * Publishes the public methods of classes implementing IRestAPI as HTTP resources on an embedded
 * server, and serves Markdown, HTML and OpenAPI documentation for them. Registration
 * (AddAPIFromType, AddAPIFromInstance or AutodetectAPI) turns each method carrying
 * RestApiAttribute into a RestApiResource through CreateResourceFromMethod. It groups these by
 * path and then by HTTP verb, and registers one dynamic server resource per path that dispatches
 * on the request method to ExecuteResource. ExecuteResource answers CORS for loopback callers,
 * authenticates through the x-api-token or x-api-key headers and checks API grants and rights. It
 * then binds arguments from resolvers, the body or the query string, invokes the method, writes
 * the result and reports failures through DoRestError. Registration also fills _Documentation,
 * which the PublishDoc pages read, so APIs should be added before PublishDoc is called.
 */
using System;
using System.Text;
using System.Net;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Concurrent;
using System.Xml.XPath;
using LoadResources;
using IOLicence.V2;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json;
using logger;

using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Writers;

using WebServiceCore.API;
using Markdig;

namespace WebServiceCore.RestApi
{
    /// <summary>
    /// RestApiManager permet d'exposer des APIs REST via le serveur HTTP
    /// </summary>
    public class RestAPIManager : APIManager
    {
        /// <summary>
        /// Groups every resource registered on one path, keyed by the verb that
        /// GuessActionFromMethodName returns (GET, PUT, POST, DELETE, PATCH), so a single server
        /// resource per path can dispatch on the request method.
        /// </summary>
        private class RestApiLocator
        {
            /// <summary>
            /// The key is compared with the raw request method string, and a second method with the
            /// same path and verb replaces the first one.
            /// </summary>
            public ConcurrentDictionary<string, RestApiResource> Actions = new ConcurrentDictionary<string, RestApiResource>();
        }
        /// <summary>
        /// One bound endpoint, built once at registration by CreateResourceFromMethod and then only
        /// read by every request that reaches its path.
        /// </summary>
        private class RestApiResource
        {
            /// <summary>
            /// Name the API was registered under; ExecuteResource checks it against the session's
            /// GrantedApi list.
            /// </summary>
            public string ApiName;
            /// <summary>
            /// Chemin
            /// </summary>
            public string Path;
            /// <summary>
            /// Méthode HTTP
            /// </summary>
            public string HttpMethod;
            /// <summary>
            /// Nom du paramètre d'entrée potentiellement dans le corps de la requête HTTP
            /// </summary>
            public string HttpBodyParamName;
            /// <summary>
            /// Méthode
            /// </summary>
            public MethodInfo Method;
            /// <summary>
            /// Instanciation de l'objet
            /// </summary>
            public object ApiInstance;
            /// <summary>
            /// Attribut de l'API
            /// </summary>
            public RestApiAttribute Attr;
            /// <summary>
            /// Droits necessaires du demandeur pour accéder à cette API
            /// </summary>
            public Rights NeededRights;

            /// <summary>
            /// Information sur les arguments d'entrée
            /// </summary>
            public ParameterInfo[] MethodArgsInfo;
            /// <summary>
            /// Convertisseur hors string pour les arguments d'entrée de cette méthode
            /// </summary>
            public TypeConverter[] MethodArgsConverters;
            /// <summary>
            /// Contenu de la réponse
            /// </summary>
            public string ResponseContentType = "application/octet-stream";
        }

        /// <summary>
        /// Registers resolvers that map a parameter type to a value taken from the call arguments,
        /// so that API methods can declare the server, the response, its request, the session or
        /// this manager as parameters instead of reading them from the query or body.
        /// </summary>
        public RestAPIManager(HttpServer httpServer, RepGestionBase.ReplicationDaemon daemon, TemplateObjet.ProgressTraitment serverTraitment, string apiName = "rest-api") : base(daemon)
        {
            _HttpServer = httpServer;
            _Logs = httpServer.Logs.CreateLogOperation(apiName);
            _ServerMainTraitment = serverTraitment;

            SetPlugsArgsResolver(typeof(HttpServer), (args) => args.HttpServer);
            // GetType() is the runtime type, so in a derived manager both the derived type and
            // RestAPIManager (registered just below) resolve to this same instance.
            SetPlugsArgsResolver(GetType(), (args) => this);
            SetPlugsArgsResolver(typeof(HttpResponse), (args) => args.HttpResponse);
            SetPlugsArgsResolver(typeof(HttpRequest), (args) => args.HttpResponse.Request);
            SetPlugsArgsResolver(typeof(RestAPIManager), (args) => this);
            // The cast yields null when the request session is not a WebSession; ExecuteResource
            // turns a null value for a session-typed parameter into a 401 error.
            SetPlugsArgsResolver(typeof(WebSession), (args) => args.HttpResponse.Request.Session as WebSession);            
        }

        /// <summary>
        /// Called by ExecuteResource when an x-api-key names an endpoint id with no known session.
        /// A returned session is registered with the server's session manager and checked against
        /// the key's secret. The default null makes every such key fail with 403.
        /// </summary>
        protected virtual WebSession OnSessionOpenRequired(HttpResponse lnk, string sessionUid, string sessionSecret)
        {
            return null;
        }
        /// <summary>
        /// Ajout d'un API expose en REST selon le type de l'API
        /// </summary>
        /// <param name="apiName">Nom de l'API</param>
        /// <param name="apiPath">Chemin de base des méthodes</param>
        /// <param name="type">Type de l'API</param>
        public void AddAPIFromType(string apiName, string apiPath, Type type)
        {
            // The instance comes from GetAPIInstance, so repeated registrations of one type reuse
            // the cached instance unless the resolve event supplies another.
            AddAPIFromInstance(apiName, apiPath, GetAPIInstance(type));
        }

        /// <summary>
        /// Ajout d'un API exposé en REST selon l'instance de l'API
        /// </summary>
        /// <param name="apiName">Nom de l'API</param>
        /// <param name="apiPath">Chemin de base des méthodes</param>
        /// <param name="instance">Instance de l'API</param>
        public void AddAPIFromInstance(string apiName, string apiPath, object instance)
        {
            // Reading the type happens before the try, so a null instance throws to the caller
            // instead of being logged like the other failures below.
            var type = instance.GetType();            
            try
            {
                // Types that are not classes are passed over without any log entry.
                if (type.IsClass)
                {
                    bool isRestApiClass = false;
                    // GetInterfaces also lists interfaces inherited through base classes or other
                    // interfaces, so a class that reaches IRestAPI indirectly is accepted too.
                    foreach(Type t in type.GetInterfaces())
                    {
                        isRestApiClass |= t == typeof(IRestAPI);
                    }
                    if (!isRestApiClass)
                    {
                        // Caught by the handler below, so a non-API type only produces a warning
                        // and the caller gets no exception.
                        throw new LException("Le type {0} n'est pas une API", type.Name);
                    }
                    // Collects all verbs per path before any server registration, so a path such
                    // as ".../Items" with GetItems and PostItems becomes one server resource
                    // holding two actions.
                    var l = new Dictionary<string, RestApiLocator>();
                    foreach (var method in type.GetMethods())
                    {
                        var attr = method.GetCustomAttribute<RestApiAttribute>();
                        if (attr != null)
                        {
                            // An unknown verb prefix makes CreateResourceFromMethod throw, which
                            // ends this loop and the whole registration of the type: none of its
                            // paths reach the server, while documentation entries added for
                            // earlier methods stay.
                            var res = CreateResourceFromMethod(apiName, apiPath, method, instance, attr);
                            if (res != null)
                            {
                                if (!l.ContainsKey(res.Path))
                                {
                                    l.Add(res.Path, new RestApiLocator());
                                }
                                l[res.Path].Actions[res.HttpMethod] = res;
                                // Several types registered under the same apiName share one
                                // Documentation entry; the assembly set keeps each assembly only
                                // once for the later resource search.
                                if (!_Documentation.ContainsKey(apiName))
                                {
                                    _Documentation.Add(apiName, new Documentation { ApiName = apiName });
                                }
                                var doc = _Documentation[apiName];
                                doc.Routes.Add(new Route { Path = res.Path, Method = method});
                                doc.Assemblies.Add(type.Assembly);
                            }
                        }
                    }
                    foreach (var resource in l)
                    {
                        // The handler captures this path's locator. A request whose method has an
                        // action runs it. OPTIONS without a matching action is answered as a CORS
                        // preflight with headers only, and any other method gets 405.
                        _HttpServer.AddResource(new HttpDynamicResource(resource.Key, (lnk) =>
                        {                            
                            // Example: a path holding GET and PUT actions runs the GET resource
                            // for a GET request, while a DELETE request falls through to the 405
                            // error below.
                            if (resource.Value.Actions.TryGetValue(lnk.Request.Method, out RestApiResource res))
                            {
                                ExecuteResource(lnk, res);
                            }
                            else
                            {
                                if (lnk.Request.Method == "OPTIONS")
                                {
                                    HandleCORS(lnk);
                                    return;
                                }
                                throw new EmbeddedHttpServer.Exceptions.HttpErrorException(HttpStatusCode.MethodNotAllowed, string.Format("Cette API ne prend pas en charge la méthode {0}", lnk.Request.Method), true);
                            }
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during registration, including an unknown verb prefix or a non-API
                // type, is only logged as a warning.
                _Logs.Log(LogLevel.Warning, "Impossible d'ajouter l'API de type {0}", ex, type.Name);
            }
        }

        /// <summary>
        /// Retourne l'instance selon le type d'API. Le concepteur peut modifier ce comportement pour intercepter les instanciations de l'API
        /// </summary>
        /// <param name="apiType">Type de l'API</param>
        /// <returns>Instance</returns>
        public object GetAPIInstance(Type apiType)
        {
            // Lookup order is the resolve event first, then the cache of instances this manager
            // created, then reflection. An instance supplied by the event is not cached, so the
            // event is consulted on every call.
            var args = new ResolvePlugsInstanceEventArgs(_HttpServer, apiType);
            OnResolvePlugsInstance(args);
            object instance = args.InstanceResolved;
            if (instance != null)
            {
                return instance;
            }
            // Reuses the instance created by an earlier call for the same type, so every API
            // registered from one type shares one object and its state.
            _SelfCreatedInstances.TryGetValue(apiType, out instance);
            if (instance != null)
                return instance;
            // Assembly.CreateInstance uses the public parameterless constructor and returns null
            // when the name is not found in that assembly; that null case is reported by the
            // exception below.
            instance = apiType.Assembly.CreateInstance(apiType.FullName);
            if (instance == null)
                throw new Exception(string.Format("Impossible de créer une instance du type demandé ({0})", apiType.FullName));
            // TryAdd keeps the first instance stored for a type.
            _SelfCreatedInstances.TryAdd(apiType, instance);
            return instance;
        }

        /// <summary>
        /// Scans only the assemblies already loaded into the current AppDomain at call time,
        /// registering every IRestAPI class under a name and path derived from its full type name.
        /// </summary>
        public void AutodetectAPI(string apiPath)
        {
            var currentDomain = AppDomain.CurrentDomain;
            foreach (var assembly in currentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw for an assembly whose types fail to load; the outer catch
                    // then skips that whole assembly with a single warning.
                    foreach (var type in assembly.GetTypes())
                    {
                        try
                        {
                            if (type.IsClass)
                            {
                                bool isRestApiClass = false;
                                foreach (Type t in type.GetInterfaces())
                                {
                                    isRestApiClass |= t == typeof(IRestAPI);
                                }
                                if (isRestApiClass)
                                {
                                    // Nested type names use '+', which is turned into '.' so that
                                    // nesting becomes path segments. Example:
                                    // "Root.Billing.Outer+Inner" with apiPath "api" gives API name
                                    // "Billing" and path "api/Billing/Outer/Inner". A name with
                                    // two segments or fewer, such as "Root.Invoices", is skipped.
                                    var items = type.FullName.Replace("+", ".").Split(new char[] { '.' });
                                    if (items.Length > 2)
                                    {
                                        // The first namespace segment is dropped; an empty apiPath
                                        // yields a path with no leading separator, such as
                                        // "Billing/Invoices".
                                        var readyPath = apiPath + (apiPath != "" ? "/" : "") + string.Join("/", items.Skip(1));
                                        AddAPIFromType(items[1], readyPath, type);
                                    }
                                }                    
                            }
                        }
                        catch(Exception ex)
                        {
                            _Logs.Log(LogLevel.Warning, "Impossible d'ajouter le type {0}", ex, type.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If logging with the assembly name throws, the warning is logged again
                    // without the name.
                    try
                    {
                        _Logs.Log(LogLevel.Warning, "Impossible de charger un assembly {0}", ex, assembly.GetName().Name);
                    }
                    catch
                    {
                        _Logs.Log(LogLevel.Warning, "Impossible de charger un assembly !", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a registered path with its method; the documentation builders read these pairs.
        /// </summary>
        internal class Route
        {
            public string Path;
            public MethodInfo Method;
        }

        /// <summary>
        /// Documentation for one API name. README holds the first paragraph of its README.md,
        /// filled by PublishDoc. Assemblies are the assemblies searched for its embedded
        /// documentation files.
        /// </summary>
        internal class Documentation
        {
            public string ApiName;
            public string README;
            public List<Route> Routes = new List<Route>();
            public HashSet<Assembly> Assemblies = new HashSet<Assembly>();
        }

        private HttpServer _HttpServer;
        private readonly logger.ULog _Logs;
        private readonly TemplateObjet.ProgressTraitment _ServerMainTraitment;
        
        /// <summary>
        /// Splits an x-api-key value "endpointId/secret"; the split is limited to two parts, so the
        /// secret may itself contain '/'.
        /// </summary>
        char[] _SessionSeparator = new char[] { '/' };

        /// <summary>
        /// Instances created by GetAPIInstance, keyed by API type.
        /// </summary>
        private ConcurrentDictionary<Type, object> _SelfCreatedInstances = new ConcurrentDictionary<Type, object>();
        private List<MethodInfo> _CollectedPlugsMethod = new List<MethodInfo>();
        /// <summary>
        /// Keyed by API name; written during registration, then read by PublishDoc and by the
        /// documentation request handlers.
        /// </summary>
        private Dictionary<string, Documentation> _Documentation = new Dictionary<string, Documentation>();

        /// <summary>
        /// The first dot segment selects the API, and only that API's assemblies are searched. A
        /// manifest name matches when it equals the request or contains "." followed by it.
        /// Example: "Billing.README.md" matches "Root.Billing.README.md". The first match found is
        /// opened. Returns null when the API is unknown or nothing matches.
        /// </summary>
        private Stream FetchDocResource(string resourceName)
        {
            var items = resourceName.Split('.');
            if (_Documentation.ContainsKey(items[0]))
            {
                var ssearch = "." + resourceName;
                foreach (Assembly assembly in _Documentation[items[0]].Assemblies)
                {
                    foreach (string n in assembly.GetManifestResourceNames())
                    {
                        if (n == resourceName || n.Contains(ssearch))
                        {
                            return assembly.GetManifestResourceStream(n);
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Fills the embedded HTML template's title, version and document placeholders, then puts
        /// the rendered Markdown into {{outlet}}. Replacing the outlet last leaves placeholder-like
        /// text inside the Markdown untouched.
        /// </summary>
        private string BuildDocFromMD(string apiTitle, string documentTitle, string resource)
        {
            var sbDoc = new StringBuilder();

            using (var sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WebServiceCore.RestApi.Resources.doc.html")))
            {
                sbDoc.Append(sr.ReadToEnd());
            }
            sbDoc.Replace("{{apiTitle}}", apiTitle);
            sbDoc.Replace("{{version}}", LoadPack.ProductVersion.ToString());
            sbDoc.Replace("{{documentTitle}}", documentTitle);

            // Markdig pipeline with Bootstrap classes, emoji and smiley shortcodes and the
            // advanced extensions, so tables and similar syntax in the generated Markdown render
            // as HTML.
            var pipeline = new MarkdownPipelineBuilder()
                .UseBootstrap()
                .UseEmojiAndSmiley()
                .UseAdvancedExtensions()
                .Build()
            ;

            sbDoc.Replace("{{outlet}}", Markdown.ToHtml(resource, pipeline));
            return sbDoc.ToString();
        }
        /// <summary>
        /// Publishes, under docPath (apiPath when null), a documentation index and topic page, a
        /// shared stylesheet, and for each API known at call time a Swagger UI page and OpenAPI
        /// files. APIs added afterwards appear in the index, which reads _Documentation per
        /// request, but get no pages of their own.
        /// </summary>
        public void PublishDoc(string apiPath, bool generatePrivateDoc, string docPath = null)
        {
            if (docPath == null)
            {
                docPath = apiPath;
            }
            foreach (var doc in _Documentation)
            {
                // The summary is taken from "<api>.README.md" in the API's own assemblies; without
                // that file README stays null.
                var readme = FetchDocResource(doc.Key + ".README.md");
                if (readme != null)
                {
                    using (var sr = new StreamReader(readme))
                    {
                        // Keeps the first paragraph only: leading blank lines are skipped,
                        // non-empty lines are trimmed and appended after a space, and the first
                        // blank line after some text stops the read. Example: "", "Billing",
                        // "tools", "", "More" gives " Billing tools".
                        int nbEmpty = 0;
                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine().Trim();
                            if (line != "")
                            {
                                doc.Value.README += " " + line;
                                nbEmpty = 1;
                            }
                            else
                            {
                                if (nbEmpty > 0)
                                {
                                    nbEmpty++;
                                    if (nbEmpty > 1)
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // The stylesheet is always served at "/api/doc.css", whatever docPath is.
            _HttpServer.AddResource(new HttpResourceFromManifest("/api/doc.css", "WebServiceCore.RestApi.Resources.doc.css"));
            // A request is served in three ways. "ressource" returns an embedded file as is. "doc"
            // renders an API overview or a topic page. With neither, an index of APIs is shown.
            // The result is sent as Markdown when format=md, otherwise as HTML.
            _HttpServer.AddResource(new HttpDynamicResource(docPath, (lnk) => 
            {
                var doc = "Index";
                var sbDoc = new StringBuilder();
                // The type pattern also rejects a missing parameter, since null never matches "is
                // string".
                if (lnk.Request.QueryData["ressource"] is string r)
                {
                    var items = r.Split(new char[] { '.' });
                    if (_Documentation.ContainsKey(items[0]))
                    {
                        var stream = FetchDocResource(r);
                        if (stream != null)
                        {
                            // The content type follows the last dot segment. Example:
                            // "Billing.logo.png" is looked up in the Billing assemblies and served
                            // with the type for "png".
                            lnk.ContentType = HttpResource.GetContentTypeFromFileExtension(items[items.Length - 1]);
                            stream.CopyTo(lnk);
                            return;
                        }
                    }
                }
                // "doc" is either an API name ("Billing") for its overview or "Api.Topic"
                // ("Core.Security") for the Markdown file "Core.Security.md" from that API's
                // assemblies. An unknown API leaves the page empty, so it ends in 404 below.
                if (lnk.Request.QueryData["doc"] is string doc2)
                {                    
                    var items = doc2.Split(new char[] { '.' });
                    if(_Documentation.ContainsKey(items[0]))
                    {
                        doc = items[0];

                        // No dot in the parameter, so the overview is built from the README, the
                        // route table and links to the OpenAPI page.
                        if (doc == doc2)
                        {
                            sbDoc.AppendLine("# API " + doc);
                            sbDoc.AppendLine(_Documentation[doc].README);
                            sbDoc.AppendLine();
                            sbDoc.AppendLine("Une interface ainsi que la documentation technique au format *OpenAPI* est mise à votre disposition ici : ");
                            sbDoc.AppendLine(string.Format("[/api/{0}](/api/{0})", doc));
                            sbDoc.AppendLine();
                            sbDoc.AppendLine("[Voir la liste des API disponibles](/api).");
                            sbDoc.AppendLine();
                            sbDoc.AppendLine("## Identification et sécurité");
                            sbDoc.AppendLine("Pour connaître les modalités de connexion aux API et en savoir plus sur la sécurité générale requis par le système, vous pouvez consulter");
                            sbDoc.AppendLine("le [guide de l'identification](/api?doc=Core.Security).");
                            sbDoc.AppendLine();
                            //Présentation de l'environnement
                            var readme = FetchDocResource(doc2 + ".README.md");
                            if (readme != null)
                            {
                                using (var sr = new StreamReader(readme))
                                {
                                    int nbEmpty = 0;
                                    while (!sr.EndOfStream)
                                    {
                                        var line = sr.ReadLine();
                                        if (nbEmpty > 1)
                                        {
                                            sbDoc.AppendLine(line);
                                        }
                                        else if (line.Trim() != "")
                                        {
                                            nbEmpty = 1;
                                        }
                                        else if (nbEmpty > 0)
                                        {
                                            nbEmpty++;
                                        }
                                    }
                                }
                            }

                            // This table is built with true as the third argument, the position
                            // where BuildOADoc passes generatePrivateDoc, independently of the
                            // flag given to PublishDoc, and always with the base path "/api".
                            var builder = new OpenAPIAutoBuilder(lnk.Request, this, true);
                            var apiDoc = builder.BuildDocumentation("/api", _Documentation[doc]);
                            sbDoc.AppendLine();
                            sbDoc.AppendLine("## Liste des resources");
                            sbDoc.AppendLine("Le tableau ci-dessous liste les ressources exposées. Pour une description approfondie des formats d'appel, des paramètres et des données, consultez ");
                            sbDoc.AppendLine(string.Format("la [documentation *OpenApi* mise à disposition](/api/{0}).", doc));
                            sbDoc.AppendLine();
                            sbDoc.AppendLine("| Chemin | Resource | GET | POST | PUT | DELETE |");
                            sbDoc.AppendLine("| :------| :------- | :-: | :--: | :-: | :----: |");

                            // Maps each documented path to its description and the set of its
                            // operations. Only GET, POST, PUT and DELETE have columns, so a PATCH
                            // operation is collected but not displayed.
                            var resources = new Dictionary<string, Tuple<string, HashSet<OperationType>>>();
                            foreach (var kv in apiDoc.Paths)
                            {
                                if (!resources.ContainsKey(kv.Key))
                                {
                                    resources.Add(kv.Key, new Tuple<string, HashSet<OperationType>>(kv.Value.Description, new HashSet<OperationType>()));
                                }
                                foreach(var kv2 in kv.Value.Operations)
                                {
                                    resources[kv.Key].Item2.Add(kv2.Key);
                                }
                            }
                            foreach (var r2 in resources)
                            {
                                sbDoc.Append("| `");
                                sbDoc.Append(r2.Key);
                                sbDoc.Append("` | ");
                                sbDoc.Append(r2.Value.Item1);
                                sbDoc.Append(" |");
                                var hs = r2.Value.Item2;
                                sbDoc.Append(hs.Contains(OperationType.Get) ? " ✔️ |" : " |");
                                sbDoc.Append(hs.Contains(OperationType.Post) ? " ✔️ |" : " |");
                                sbDoc.Append(hs.Contains(OperationType.Put) ? " ✔️ |" : " |");
                                sbDoc.Append(hs.Contains(OperationType.Delete) ? " ✔️ |" : " |");
                                sbDoc.AppendLine();
                            }
                        }
                        else
                        {
                            // Topic page: the whole file "Api.Topic.md" is copied; when it is
                            // missing the page stays empty and the 404 branch below applies.
                            var stream = FetchDocResource(doc2 + ".md");
                            if (stream != null)
                            {
                                using (var sr = new StreamReader(stream))
                                {
                                    sbDoc.AppendLine(sr.ReadToEnd());
                                }
                            }
                        }
                    }
                }
                else
                {                    
                    // Index: the embedded README template has its {{outlet}} replaced by a table
                    // of every API with at least one route, sorted by name. Each row links to
                    // "?doc=name" and shows the README summary.
                    using (var sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WebServiceCore.RestApi.Resources.README.md")))
                    {
                        sbDoc.Append(sr.ReadToEnd());
                        var sListRoute = new StringBuilder();
                        var sortedListRoute = new List<string>();
                        foreach (var v in _Documentation)
                        {                            
                            if (v.Value.Routes.Count > 0)
                            {
                                sortedListRoute.Add(v.Key);
                            }
                        }
                        sortedListRoute.Sort();

                        sListRoute.AppendLine("|  |  |");
                        sListRoute.AppendLine("| :-- | :---------- |");
                        foreach (var route in sortedListRoute)
                        {
                            sListRoute.Append("| **");
                            sListRoute.Append(string.Format("[{0}](/api?doc={0})", route));
                            sListRoute.Append("** | ");
                            sListRoute.Append(_Documentation[route].README);
                            sListRoute.AppendLine(" |");
                        }
                        sbDoc.Replace("{{outlet}}", sListRoute.ToString());
                    }
                }
                // Any branch that produced no text ends here with a 404 status and a short
                // Markdown message, still rendered as HTML unless format=md is asked.
                if (sbDoc.Length == 0)
                {
                    lnk.ResponseCode = HttpStatusCode.NotFound;
                    lnk.ResponseStatusText = "Documentation non trouvée";
                    sbDoc.AppendLine("La documentation que vous cherchez est introuvable.");
                    sbDoc.AppendLine();
                    sbDoc.AppendLine("[Retour à l'index](/api)");                    
                }
                if (lnk.Request.QueryData["format"] == "md")
                {
                    lnk.ContentType = "text/markdown; charset=utf-8";
                    lnk.Write(sbDoc.ToString());
                }
                else
                {
                    // The page title is "Index" unless the doc parameter named a known API, in
                    // which case it is that API's name.
                    var html = this.BuildDocFromMD("API Polaris", doc, sbDoc.ToString());
                    lnk.ContentType = "text/html; charset=utf-8";
                    lnk.Write(html);
                }
            }));
            foreach (var kf in _Documentation)
            {
                // Example: apiPath "/api" and docPath "/api" give, for the API "Billing", a UI
                // page at "/api/Billing" and specifications at "/api/Billing/doc.json" describing
                // servers rooted at "/api/Billing".
                PublishDoc(kf.Key, apiPath + "/" + kf.Key, docPath + "/" + kf.Key, generatePrivateDoc);
            }
        }
        /// <summary>
        /// Registers four resources for one API: a Swagger UI page, an OpenAPI 2 JSON file
        /// (docv2.json), an OpenAPI 3 JSON file (doc.json) and an OpenAPI 3 YAML file (doc.yml).
        /// Each specification is rebuilt from the current request on every call. An unknown docName
        /// throws here, at registration.
        /// </summary>
        public void PublishDoc(string docName, string apiPath, string docPath, bool generatePrivateDoc)
        {
            var doc = _Documentation[docName];
            _HttpServer.AddResource(new HttpDynamicResource(docPath, (lnk) =>
            {
                var sbDoc = new StringBuilder();
                using (var sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WebServiceCore.RestApi.Resources.swagger-ui.html")))
                {
                    sbDoc.Append(sr.ReadToEnd());
                }
                // The UI page always loads the OpenAPI 3 JSON file.
                sbDoc.Replace("{{URL}}", docPath + "/doc.json");
                sbDoc.Replace("{{TITLE}}", docName + " – Polaris API");
                lnk.ContentType = "text/html; charset=utf-8";
                lnk.Write(sbDoc.ToString());                
            }));
            _HttpServer.AddResource(new HttpDynamicResource(docPath + "/docv2.json", (lnk) =>
            {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL)
                {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());                

                OpenApiDocument oad = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);

                lnk.ContentType = "application/json";
                // Disposing the StreamWriter flushes the JSON and also disposes the response
                // stream it wraps, so nothing can be written to lnk after this block.
                using (var sw = new StreamWriter(lnk))
                {
                    oad.SerializeAsV2(new OpenApiJsonWriter(sw));
                }                
            }));
            _HttpServer.AddResource(new HttpDynamicResource(docPath + "/doc.json", (lnk) =>
            {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL)
                {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());

                OpenApiDocument oad = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);

                lnk.ContentType = "application/json";
                using (var sw = new StreamWriter(lnk))
                {
                    oad.SerializeAsV3(new OpenApiJsonWriter(sw));
                }
            }));
            _HttpServer.AddResource(new HttpDynamicResource(docPath + "/doc.yml", (lnk) =>
            {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL)
                {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());

                OpenApiDocument oad = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);

                lnk.ContentType = "application/x-yaml";
                using (var sw = new StreamWriter(lnk))
                {
                    oad.SerializeAsV3(new OpenApiYamlWriter(sw));
                }
            }));
        }
        /// <summary>
        /// Builds the document from the registered routes, then adds one server entry per host
        /// (host followed by basePath) and replaces the title.
        /// </summary>
        private OpenApiDocument BuildOADoc(HttpRequest request, string apiTitle, string basePath, IEnumerable<string> hosts, Documentation documentation, bool generatePrivateDoc)
        {
            OpenAPIAutoBuilder builder = new OpenAPIAutoBuilder(request, this, generatePrivateDoc);
            var apiDoc = builder.BuildDocumentation(basePath, documentation);

            foreach (var host in hosts)
            {
                apiDoc.Servers.Add(new OpenApiServer() { Url = host + basePath });
            }
            apiDoc.Info.Title = apiTitle;

            return apiDoc;
        }
        /// <summary>
        /// Status and content type are set only while headers are unsent; once they are sent, the
        /// error body is appended to whatever was already streamed. XML is written with
        /// XmlSerializer, and every other encoding with indented JSON.
        /// </summary>
        private void DoRestError(HttpResponse lnk, ReturnDataCoding returnEncoding, HttpStatusCode errorCode, RestApiError error)
        {
            switch (returnEncoding)
            {
                case ReturnDataCoding.XML:
                    if (!lnk.HeaderSent)
                    {
                        lnk.ResponseCode = errorCode;
                        lnk.ContentType = "text/xml; charset=utf-8";
                    }
                    new XmlSerializer(typeof(RestApiError)).Serialize(lnk, error);
                    break;
                default:
                    if (!lnk.HeaderSent)
                    {
                        lnk.ResponseCode = errorCode;
                        lnk.ContentType = "application/json; charset=utf-8";
                    }
                    lnk.Write(Newtonsoft.Json.JsonConvert.SerializeObject(error, Newtonsoft.Json.Formatting.Indented));                    
                    break;
            }
        }

        /// <summary>
        /// Only loopback callers receive CORS headers. Their Origin is echoed (or "*" when none is
        /// sent), and preflight answers may be cached for 3600 seconds. Requests from any other
        /// address get no CORS headers at all.
        /// </summary>
        private void HandleCORS(HttpResponse lnk)
        {
            if (IPAddress.IsLoopback(lnk.Request.RemoteEndpoint.Address))
            {
                if (lnk.Request.Origin != null && lnk.Request.Origin != "")
                {
                    lnk.AddMiscHeader("Access-Control-Allow-Origin: " + lnk.Request.Origin);
                }
                else
                {
                    lnk.AddMiscHeader("Access-Control-Allow-Origin: *");
                }

                lnk.AddMiscHeader("Access-Control-Allow-Headers: *");
                lnk.AddMiscHeader("Access-Control-Allow-Methods: *");
                lnk.AddMiscHeader("Access-Control-Max-Age: 3600");
            }
        }
        /// <summary>
        /// Handles one request in order: CORS, response encoding, verb check, registration of the
        /// processing, authentication, grant and rights checks, argument binding, invocation and
        /// result writing. The finally block disposes request-built arguments, runs resolver
        /// clean-ups and unregisters the processing.
        /// </summary>
        private void ExecuteResource(HttpResponse lnk, RestApiResource resource)
        {
            HandleCORS(lnk);

            // XML is chosen only when Accept is exactly "application/xml"; a list of types or any
            // parameter after it falls back to JSON.
            ReturnDataCoding returnEncoding = ReturnDataCoding.JSON;
            if (lnk.Request.Accept == "application/xml")
            {
                returnEncoding = ReturnDataCoding.XML;
            }

            // Dispatch already selects the resource by request method, so this only triggers if a
            // resource is run for a different verb.
            if (resource.HttpMethod != lnk.Request.Method)
            {
                DoRestError(lnk, returnEncoding, HttpStatusCode.MethodNotAllowed, new RestApiError(string.Format("Cette API ne prend pas en charge la méthode {0}", resource.HttpMethod)));
                return;
            }

            using (lnk.Request.Logs.Do("WebAPI {0} {1}", lnk.Request.Method, lnk.Request.URI.LocalPath))
            {
                // The processing object is registered with the server's main processing and
                // unregistered in the finally below. A failed registration returns 500 before the
                // try, so that finally is not reached.
                using (var selfTraitment = new OwnedTraitment(lnk.Request))
                {                    
                    if (!_ServerMainTraitment.Register(selfTraitment))
                    {
                        lnk.Request.Logs.Log(LogLevel.Error, "Erreur à l'exécution de l'API {0} : traitement {1} déjà existant !", lnk.Request.URI.AbsolutePath, selfTraitment.ToString());
                        DoRestError(lnk, returnEncoding, HttpStatusCode.InternalServerError, new RestApiError(LoadPack.StringFormat("Traitement {0} déjà existant !", selfTraitment.ToString())));
                        return;
                    }

                    // Three arrays parallel to the parameters. needDispose is true for values
                    // built from the request, which are disposed afterwards, and false for
                    // resolver values. cleanUps keeps each resolver's clean-up callback.
                    var needDispose = new bool[resource.MethodArgsInfo.Length];
                    var cleanUps = new ResolvePlugsArgsArgs.CleanUpArgHandler[resource.MethodArgsInfo.Length];
                    var args = new object[resource.MethodArgsInfo.Length];
                    try
                    {
                        WebSession session = null;

                        //On impose l'identité de la session s'il y a des jetons de session actifs chez le demandeur
                        var tokenHeader = lnk.Request.Headers["x-api-token"];
                        // The token is looked up as a session id. An unknown token, or an error
                        // returned by CollectEnvironment, ends the call with 403.
                        if (tokenHeader != null)
                        {
                            session = _HttpServer.SessionsManager.FetchById(tokenHeader) as WebSession;
                            if (session == null)
                            {
                                DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, new RestApiError("Jeton non valide"));
                                return;
                            }
                            var error = session.CollectEnvironment(selfTraitment, lnk.Request);
                            if (error != null)
                            {
                                DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, error);
                                return;
                            }
                        }
                        // A key "endpointId/secret" looks up the session by endpoint id and
                        // replaces any session found through the token. An unknown id goes through
                        // OnSessionOpenRequired, and the secret must then pass CheckIdentity or
                        // the call gets 403. Example: "ep42/ab/cd" splits into "ep42" and "ab/cd".
                        var apiHeader = lnk.Request.Headers["x-api-key"];
                        if (apiHeader != null)
                        {
                            var items = apiHeader.Split(_SessionSeparator, 2);
                            if (items.Length == 2)
                            {
                                session = _HttpServer.SessionsManager.FetchByEpId(items[0])as WebSession;
                                if (session == null)
                                {
                                    // Clé de premier appel ?
                                    session = OnSessionOpenRequired(lnk, items[0], items[1]);
                                    if (session != null)
                                    {
                                        // Registering the new session lets the next call with the
                                        // same key find it by endpoint id without calling the hook
                                        // again.
                                        _HttpServer.SessionsManager.RegisterSession(session);
                                    }
                                }
                            }
                            if (session != null)
                            {
                                var error = session.CollectEnvironment(selfTraitment, lnk.Request);
                                if (error != null)
                                {
                                    DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, error);
                                    return;
                                }
                            }                            
                            if (session == null || !session.CheckIdentity(items[1]))
                            {
                                DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, new RestApiError("Clé API non valide"));
                                return;
                            }
                        }

                        // With neither header, session is still null here and the call goes on
                        // anonymously unless the method requires rights.
                        lnk.Request.ReinitSession(session);

                        // Only an authenticated session is limited to its granted API names; an
                        // anonymous call skips this check.
                        if (session != null && !session.GrantedApi.Contains(resource.ApiName))
                        {
                            DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, new RestApiError(string.Format("Accès non autorisé à l'API {0}", resource.ApiName)));
                            return;
                        }
                        // NeededRights is null when the method has no RestApiRight attribute.
                        // Otherwise a session is required (401 when missing) and its RightsV2 must
                        // contain every required right (403 otherwise).
                        if (resource.NeededRights != null)
                        {
                            if (session == null)
                            {
                                DoRestError(lnk, returnEncoding, HttpStatusCode.Unauthorized, new RestApiError("Vous devez vous identifier sur le système pour accéder à cette ressource."));
                                return;
                            }
                            var rsession = session.RightsV2;
                            if (rsession == null || !rsession.ContainsAll(resource.NeededRights))
                            {
                                DoRestError(lnk, returnEncoding, HttpStatusCode.Forbidden, new RestApiError("Droits insuffisants"));
                                return;
                            }
                        }

                        // Each parameter is filled in three ways. A non-primitive type with a
                        // registered resolver, looked up by exact type, uses the resolver. The
                        // body parameter comes from the request content. Every other parameter
                        // comes from the query string under its own name.
                        int iArg = 0;
                        foreach (var p in resource.MethodArgsInfo)
                        {
                            ResolvePlugsArgsCallback resolver = null;
                            if (!p.ParameterType.IsPrimitive && _ResolvePlugsArgsCallbacks.TryGetValue(p.ParameterType, out resolver))
                            {                                
                                var ev = new ResolvePlugsArgsArgs(lnk, selfTraitment, p);

                                object argInstance = resolver(ev);
                                // IsSubclassOf is false for HttpSession itself, so only derived
                                // session types such as WebSession trigger the 401 when no session
                                // is available.
                                if (p.ParameterType.IsSubclassOf(typeof(EmbeddedHttpServer.Utils.HttpSession)))
                                {
                                    if (argInstance == null)
                                    {
                                        DoRestError(lnk, returnEncoding, HttpStatusCode.Unauthorized, new RestApiError("Vous devez vous identifier sur le système pour accéder à cette ressource."));
                                        return;
                                    }
                                }
                                args[iArg] = argInstance;
                                needDispose[iArg] = false;
                                cleanUps[iArg] = ev.CleanUpCallback;
                            }
                            else
                            {
                                // Values built from the request are owned by this call, so the
                                // finally block disposes those that are IDisposable, including the
                                // request content stream when it is passed as a Stream parameter.
                                needDispose[iArg] = true;
                                if (p.Name == resource.HttpBodyParamName)
                                {
                                    // A string body is read fully; disposing the StreamReader also
                                    // closes the content stream.
                                    if (p.ParameterType == typeof(string))
                                    {
                                        using (StreamReader sr = new StreamReader(lnk.Request.ContentStream))
                                        {
                                            args[iArg] = sr.ReadToEnd();
                                        }
                                    }
                                    else if (typeof(Stream).IsAssignableFrom(p.ParameterType))
                                    {
                                        args[iArg] = lnk.Request.ContentStream;
                                    }
                                    else if (lnk.Request.ContentType.ToLower().StartsWith("application/xml"))
                                    {
                                        args[iArg] = new XmlSerializer(p.ParameterType).Deserialize(lnk.Request.ContentStream);
                                    }
                                    else
                                    {
                                        var serializer = new Newtonsoft.Json.JsonSerializer() { DateFormatHandling = DateFormatHandling.IsoDateFormat, DefaultValueHandling = DefaultValueHandling.Include };
                                        args[iArg] = serializer.Deserialize(new JsonTextReader(new StreamReader(lnk.Request.ContentStream)), p.ParameterType);
                                    }
                                    // A body that deserializes to null falls back to the declared
                                    // default. A parameter without a default has DBNull.Value as
                                    // its DefaultValue, whose type differs, so it raises
                                    // "missing". An optional parameter "int n = 5" receives 5, and
                                    // one declared "= null" receives null.
                                    if (args[iArg] == null)
                                    {
                                        if (p.DefaultValue != null && p.DefaultValue.GetType() != p.ParameterType)
                                            throw new LException("paramètre '{0}' manquant", p.Name);
                                        args[iArg] = p.DefaultValue;
                                    }
                                }
                                else
                                {
                                    // Query values are matched by the parameter's own name, for
                                    // example "?count=12" for a parameter named count.
                                    var value = lnk.Request.QueryData[p.Name];
                                    if (value != null)
                                    {
                                        if (p.ParameterType == typeof(string))
                                        {
                                            args[iArg] = value;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // The converter was chosen at registration: int,
                                                // Guid, enums and other string-parsable types
                                                // convert directly ("12" becomes 12 through the
                                                // Int32 converter). Other types are read as XML when
                                                // the value starts with "<?xml", and as JSON
                                                // otherwise.
                                                var converter = resource.MethodArgsConverters[iArg];
                                                if (converter != null)
                                                {
                                                    args[iArg] = converter.ConvertFromString(value);
                                                }
                                                else
                                                {
                                                    if (value.StartsWith("<?xml"))
                                                    {
                                                        using (var sr = new StringReader(value))
                                                            args[iArg] = new XmlSerializer(p.ParameterType).Deserialize(sr);
                                                    }
                                                    else
                                                    {
                                                        // T::= { name : value, name : value }

                                                        args[iArg] = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize(value, p.ParameterType);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // The wrapped exception goes to the catch below,
                                                // which takes the status from the innermost
                                                // exception and returns it with an error body naming
                                                // the value, parameter and expected type.
                                                throw new LException(ex, "{0} n'est pas une valeur correcte pour le paramètre {1}, le type attendu est {2}", value, p.Name, p.ParameterType.Name);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Same default rule as for the body: a missing value for a
                                        // parameter with no default is an error, and an optional
                                        // parameter gets its declared default.
                                        if (p.DefaultValue != null && p.DefaultValue.GetType() != p.ParameterType)
                                            throw new LException("paramètre '{0}' manquant", p.Name);
                                        args[iArg] = p.DefaultValue;
                                    }
                                }
                            }
                            iArg++;
                        }

                        // A buffered response keeps output in memory, so the catch below can
                        // discard a partial result and still set an error status when headers are
                        // unsent.
                        if (resource.Attr.Buffered)
                        {
                            lnk.BufferedResponse(1);
                        }
                        // Starts from the attribute's content type (or
                        // "application/octet-stream"); text, XML and JSON results replace it
                        // below, while streams and void methods keep it.
                        lnk.ContentType = resource.ResponseContentType;
                        if (resource.Method.ReturnType != typeof(void))
                        {
                            // Reflection wraps exceptions thrown by the API method in
                            // TargetInvocationException; the catch below unwraps one level.
                            object ret = resource.Method.Invoke(resource.ApiInstance, args);

                            if (ret != null)
                            {
                                // A returned stream is copied to the response and then disposed
                                // here, so the API method hands its ownership to this call.
                                var asStream = ret as Stream;
                                if (asStream != null)
                                {
                                    using (asStream)
                                    {
                                        lnk.WriteFromStream(asStream);
                                    }
                                    return;
                                }
                                // Any value whose converter parses strings, such as numbers,
                                // enums, booleans, Guid or string itself, is written as plain text
                                // whatever Accept says. Example: returning 42 sends "42" as
                                // text/plain.
                                var conv = TypeDescriptor.GetConverter(ret);
                                if (conv != null && conv.CanConvertFrom(typeof(string)))
                                {
                                    lnk.ContentType = "text/plain; charset=utf-8";
                                    lnk.Write(conv.ConvertToString(ret));
                                }
                                else
                                {

                                    // Other objects follow the Accept choice: XmlSerializer on the
                                    // runtime type for XML, Newtonsoft JSON with ISO dates
                                    // otherwise. Disposing the JSON writer also closes the
                                    // response stream.
                                    switch (returnEncoding)
                                    {
                                        case ReturnDataCoding.XML:
                                            lnk.ContentType = "text/xml; charset=utf-8";
                                            var s = new XmlSerializer(ret.GetType());
                                            s.Serialize(lnk, ret);
                                            break;
                                        case ReturnDataCoding.JSON:
                                            {
                                                lnk.ContentType = "application/json; charset=utf-8";
                                                var serializer = new Newtonsoft.Json.JsonSerializer() { DateFormatHandling = DateFormatHandling.IsoDateFormat };
                                                using (var tw = new JsonTextWriter(new StreamWriter(lnk)))
                                                {
                                                    serializer.Serialize(tw, ret);
                                                }
                                                break;
                                            }
                                    }
                                }
                            }
                            else
                            {
                                // A null result is written as the JSON literal "null", or as an
                                // empty body in XML mode with the resource's content type.
                                if (returnEncoding == ReturnDataCoding.JSON)
                                {
                                    lnk.ContentType = "application/json; charset=utf-8";
                                    lnk.Write("null");
                                }
                                else
                                {
                                    lnk.Write("");
                                }
                            }
                        }
                        else
                        {
                            // A void method writes nothing here; only what the method itself
                            // writes to the response is sent.
                            resource.Method.Invoke(resource.ApiInstance, args);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only one level of TargetInvocationException is unwrapped, and that
                        // exception is the one put into the error body. The loop below walks to
                        // the innermost exception, which alone decides the status code.
                        if (ex is TargetInvocationException && ex.InnerException != null)
                            ex = ex.InnerException;
                        // Drops what had been written into the response buffer, so the error body
                        // does not follow a partial result.
                        lnk.DiscardBuffer();
                        Exception ex2 = ex;
                        while (ex2.InnerException != null)
                        {
                            ex2 = ex2.InnerException;
                        }
                        var httpException = ex2 as EmbeddedHttpServer.Exceptions.HttpErrorException;
                        // Unexpected errors are logged; an HttpErrorException flagged as APIError
                        // counts as a normal API answer and is not logged.
                        if (httpException == null || (httpException != null && !httpException.APIError))
                        {
                            lnk.Request.Logs.Log(LogLevel.Error, "Erreur à l'exécution de l'API {0}", ex, lnk.Request.URI.AbsolutePath);
                        }
                        // Status comes from the innermost HttpErrorException's code, 404 for
                        // FileNotFoundException, and 500 for anything else.
                        var code = HttpStatusCode.InternalServerError;
                        if (httpException != null)
                        {
                            code = httpException.ErrorCode;
                        }
                        else if (ex2 is FileNotFoundException)
                        {
                            code = HttpStatusCode.NotFound;
                        }
                        DoRestError(lnk, returnEncoding, code, new RestApiError(ex));
                    }
                    finally
                    {
                        // Also runs after the early returns inside the try (authentication,
                        // rights, missing session). Arguments not yet bound are null and are
                        // skipped, and the processing is always unregistered.
                        int iArg = 0;
                        foreach (var p in resource.MethodArgsInfo)
                        {
                            if (needDispose[iArg])
                            {
                                if (args[iArg] is IDisposable disposable)
                                {
                                    disposable.Dispose();
                                }
                            }
                            if (cleanUps[iArg] != null)
                            {
                                cleanUps[iArg]();
                            }
                            iArg++;
                        }
                        _ServerMainTraitment.Unregister(selfTraitment);
                    }
                }
            }
        }

        /// <summary>
        /// The verb is the method name up to the first uppercase letter after index 0, compared
        /// case-insensitively. "GetUserProfile" gives "Get", so GET. "getItems" gives "get", so
        /// GET. A name with no later uppercase is cut one character short ("Delete" gives "Delet",
        /// "Get" gives "Ge") and throws NotSupportedException.
        /// </summary>
        public static string GuessActionFromMethodName(MethodInfo methodInfo)
        {
            int i = 0;            
            for (int iMethodName = 1; iMethodName < methodInfo.Name.Length; iMethodName++)
            {
                i++;
                if (char.IsUpper(methodInfo.Name[iMethodName]))
                    break;
            }
            var action = methodInfo.Name.Substring(0, i);
            switch (action.ToLower())
            {
                case "get":
                    return "GET";
                case "put":
                    return "PUT";
                case "post":
                    return "POST";
                case "delete":
                    return "DELETE";
                case "patch":
                    return "PATCH";
                default:
                    throw new NotSupportedException(string.Format("Méthode HTTP {0} inconnu, renommez la méthode {1}.{2}", action, methodInfo.DeclaringType.FullName, methodInfo.Name));
            }
        }
        
        /// <summary>
        /// Builds the resource once at registration. Rights, verb, path, body parameter name and
        /// per-parameter converters are all computed here, so ExecuteResource does no attribute
        /// lookups per request.
        /// </summary>
        private RestApiResource CreateResourceFromMethod(string apiName, string apiPath, MethodInfo method, object apiInstance, RestApiAttribute attr = null)
        {
            if (attr == null)
            {
                attr = method.GetCustomAttribute<RestApiAttribute>();
                if (attr == null)
                {
                    throw new Exception("Vous devez indiquer la définition de la méthode !");
                }
            }
            Rights neededRights = null;
            // Each RestApiRight attribute sets one right to its permission; a right repeated on
            // the same method keeps the value assigned last.
            foreach (RestApiRightAttribute rsa in method.GetCustomAttributes<RestApiRightAttribute>())
            {
                if (neededRights == null)
                    neededRights = new Rights();
                neededRights[rsa._Right] = rsa._Permission;
            }
            var action = GuessActionFromMethodName(method);

            // The path is the API path plus the method name without its verb prefix. Example:
            // apiPath "api/Billing/Invoices" and "GetTotal" give "api/Billing/Invoices/Total", and
            // "PostTotal" would share that path under POST.
            var path = apiPath + (apiPath != "" ? "/" : "") + method.Name.Substring(action.Length);

            string bodyParamName = null;
            var methodParams = method.GetParameters();
            var methodParamsConvert = new TypeConverter[methodParams.Length];
            for (int i = 0; i < methodParams.Length; i++)
            {
                TypeConverter converter = null;
                // Strings need no converter. Other types keep their converter only when it can
                // parse a string, and a null entry makes ExecuteResource fall back to XML or JSON
                // parsing of the query value.
                if (methodParams[i].ParameterType != typeof(string))
                {
                    converter = TypeDescriptor.GetConverter(methodParams[i].ParameterType);
                    if (!converter.CanConvertFrom(typeof(string)))
                        converter = null;
                }
                methodParamsConvert[i] = converter;
                var p = methodParams[i].GetCustomAttribute<RestApiParamAttribute>();
                // The parameter marked with body location becomes the body parameter; when several
                // are marked, the last one in declaration order is used.
                if (p != null && p.Location == ParamLocation.Body)
                {
                    bodyParamName = methodParams[i].Name;
                }
            }
            
            // The attribute's explicit response content type is used when set, and
            // "application/octet-stream" otherwise.
            return new RestApiResource
            {
                ApiName = apiName,
                Path = path,
                HttpMethod = action,
                HttpBodyParamName = bodyParamName,
                Method = method,
                ApiInstance = apiInstance,
                Attr = attr,
                NeededRights = neededRights,
                MethodArgsInfo = methodParams,
                MethodArgsConverters = methodParamsConvert,
                ResponseContentType = attr.ExplicitResponseContentType != null ? attr.ExplicitResponseContentType : "application/octet-stream",
            };
        }
    }
}
