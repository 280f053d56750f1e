/*
 * Builds the OpenAPI document of one API from its routes. Each route becomes an operation under
 * its path, taken relative to a base path and keyed by the action derived from the method name.
 * The operation has query parameters, an optional JSON body and one 200 response, with schemas
 * built from the .NET types of the method's parameters and return value. The request the builder
 * was created for decides what is shown. Unless private documentation is asked for, a route with
 * rights attributes appears only when the request's WebSession holds them. Parameters whose type
 * has a plug resolver on the manager are left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EmbeddedHttpServer.Core;
using IOLicence.V2;
using LoadResources;
using Microsoft.OpenApi.Models;
using WebServiceCore.API;

namespace WebServiceCore.RestApi
{
    /// <summary>
    /// Construit la documentation OpenAPI d'une API à partir de ses routes et des signatures de leurs méthodes
    /// </summary>
    internal class OpenAPIAutoBuilder
    {
        private readonly HttpRequest _Request;
        private readonly RestAPIManager _Manager;
        /// <summary>
        /// When true, every route is documented whatever rights the requesting session holds.
        /// </summary>
        private readonly bool _GeneratePrivateDoc;

        public OpenAPIAutoBuilder(HttpRequest request, RestAPIManager manager, bool generatePrivateDoc)
        {
            _Request = request;
            _Manager = manager;
            _GeneratePrivateDoc = generatePrivateDoc;
        }

        /// <summary>
        /// Documentation des routes, les chemins sont relatifs à basePath ; les serveurs sont ajoutés par l'appelant
        /// </summary>
        public OpenApiDocument BuildDocumentation(string basePath, RestAPIManager.Documentation documentation)
        {
            var doc = new OpenApiDocument
            {
                Info = new OpenApiInfo { Title = documentation.ApiName, Version = LoadPack.ProductVersion.ToString() },
                Servers = new List<OpenApiServer>(),
                Paths = new OpenApiPaths()
            };
            foreach (var route in documentation.Routes)
            {
                // Sans documentation privée, les routes soumises à des droits ne sont montrées qu'à une session qui les détient
                if (!_GeneratePrivateDoc && !IsGranted(route.Method))
                {
                    continue;
                }
                // Prefix trim: with basePath "/api", "/api/Demo/Books" gives "/Demo/Books". A
                // route outside basePath keeps its full path.
                var path = route.Path.StartsWith(basePath) ? route.Path.Substring(basePath.Length) : route.Path;
                OpenApiPathItem item;
                // Routes sharing a path share one path item, created by the first of them and
                // described by its declaring class name.
                if (!doc.Paths.TryGetValue(path, out item))
                {
                    item = new OpenApiPathItem { Description = route.Method.DeclaringType.Name };
                    doc.Paths.Add(path, item);
                }
                var action = RestAPIManager.GuessActionFromMethodName(route.Method);
                // The action text is parsed into OperationType without regard to case, so "Get"
                // gives OperationType.Get. An action that names no member makes Enum.Parse throw.
                // A later route with the same path and action replaces the earlier operation.
                item.Operations[(OperationType)Enum.Parse(typeof(OperationType), action, true)] = BuildOperation(route.Method);
            }
            return doc;
        }

        /// <summary>
        /// Gathers the method's RestApiRight attributes into one Rights set; a repeated right keeps
        /// its last permission. A method with no such attribute is always granted. Otherwise it
        /// needs a WebSession whose RightsV2 passes ContainsAll, so a request with no session, or
        /// another session type, sees none of these routes.
        /// </summary>
        private bool IsGranted(MethodInfo method)
        {
            var neededRights = new Rights();
            var rightsAttributes = method.GetCustomAttributes<RestApiRightAttribute>().ToList();
            foreach (var rsa in rightsAttributes)
            {
                neededRights[rsa._Right] = rsa._Permission;
            }
            var session = _Request.Session as WebSession;
            return rightsAttributes.Count == 0 || (session != null && session.RightsV2 != null && session.RightsV2.ContainsAll(neededRights));
        }

        private OpenApiOperation BuildOperation(MethodInfo method)
        {
            var operation = new OpenApiOperation { OperationId = method.Name };
            // Each remaining parameter becomes the JSON body when marked Location Body, or else a
            // query parameter of the same name. A parameter with a default value is not required.
            // If several parameters are marked Body, the last one replaces the earlier body.
            foreach (var p in method.GetParameters())
            {
                // Les arguments "plugs" sont fournis par le gestionnaire, pas par l'appelant
                if (!p.ParameterType.IsPrimitive && _Manager._ResolvePlugsArgsCallbacks.ContainsKey(p.ParameterType))
                {
                    continue;
                }
                var attr = p.GetCustomAttribute<RestApiParamAttribute>();
                if (attr != null && attr.Location == ParamLocation.Body)
                {
                    operation.RequestBody = new OpenApiRequestBody { Required = !p.IsOptional };
                    operation.RequestBody.Content["application/json"] = new OpenApiMediaType { Schema = BuildSchema(p.ParameterType) };
                }
                else
                {
                    operation.Parameters.Add(new OpenApiParameter { Name = p.Name, In = ParameterLocation.Query, Required = !p.IsOptional, Schema = BuildSchema(p.ParameterType) });
                }
            }
            var response = new OpenApiResponse { Description = "OK" };
            // A void method gets a bare 200 response. Any other method describes its return type
            // as JSON content.
            if (method.ReturnType != typeof(void))
            {
                response.Content["application/json"] = new OpenApiMediaType { Schema = BuildSchema(method.ReturnType) };
            }
            operation.Responses = new OpenApiResponses();
            operation.Responses.Add("200", response);
            return operation;
        }

        /// <summary>
        /// Checks run in this order: Nullable&lt;T&gt; unwraps to the schema of T marked nullable;
        /// enums and Guid become strings; streams become binary strings; then primitive type codes;
        /// then arrays and IEnumerable&lt;T&gt;; and last, any other type becomes an object.
        /// </summary>
        private static OpenApiSchema BuildSchema(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                var schema = BuildSchema(underlying);
                schema.Nullable = true;
                return schema;
            }
            // Enums must be caught here: Type.GetTypeCode returns an enum's underlying integer
            // code, so further down an enum would be documented as an integer.
            if (type.IsEnum || type == typeof(Guid))
            {
                return new OpenApiSchema { Type = "string" };
            }
            if (typeof(Stream).IsAssignableFrom(type))
            {
                return new OpenApiSchema { Type = "string", Format = "binary" };
            }
            // Type codes are tested before collections because string implements IEnumerable<char>
            // and would otherwise become an array of strings.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new OpenApiSchema { Type = "boolean" };
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return new OpenApiSchema { Type = "integer", Format = "int32" };
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return new OpenApiSchema { Type = "integer", Format = "int64" };
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return new OpenApiSchema { Type = "number" };
                case TypeCode.DateTime:
                    return new OpenApiSchema { Type = "string", Format = "date-time" };
                case TypeCode.Char:
                case TypeCode.String:
                    return new OpenApiSchema { Type = "string" };
            }
            // Tableaux et listes
            var itemType = type.IsArray ? type.GetElementType() : type.GetInterfaces().Concat(new[] { type })
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
            // A Dictionary<K,V> implements IEnumerable<KeyValuePair<K,V>>, so it is documented as
            // an array of objects with Key and Value properties.
            if (itemType != null)
            {
                return new OpenApiSchema { Type = "array", Items = BuildSchema(itemType) };
            }
            // Classes : propriétés et champs publics
            var obj = new OpenApiSchema { Type = "object" };
            // Members are described recursively from public instance properties and fields. Book,
            // for example, gives an object with Id as an int32 integer and Title and Author as
            // strings. If a field has the same name as a property, the field's schema wins.
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                obj.Properties[property.Name] = BuildSchema(property.PropertyType);
            }
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                obj.Properties[field.Name] = BuildSchema(field.FieldType);
            }
            return obj;
        }
    }
}
