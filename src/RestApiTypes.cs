using System;

namespace WebServiceCore.RestApi
{
    /// <summary>
    /// Marque une classe dont les méthodes [RestApi] sont exposées en REST
    /// </summary>
    public interface IRestAPI
    {
    }

    /// <summary>
    /// Méthode exposée en REST, le verbe HTTP est le préfixe de son nom (GetXxx, PostXxx...)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RestApiAttribute : Attribute
    {
        /// <summary>
        /// Réponse gardée en mémoire jusqu'à la fin de l'appel (une erreur remplace alors ce qui est écrit)
        /// </summary>
        public bool Buffered;
        /// <summary>
        /// Type de contenu de la réponse, quand la méthode l'écrit elle-même
        /// </summary>
        public string ExplicitResponseContentType;
    }

    /// <summary>
    /// Droit nécessaire à l'appel de la méthode
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestApiRightAttribute : Attribute
    {
        public string _Right;
        public string _Permission;

        public RestApiRightAttribute(string right, string permission)
        {
            _Right = right;
            _Permission = permission;
        }
    }

    public enum ParamLocation
    {
        Query,
        Body
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class RestApiParamAttribute : Attribute
    {
        public ParamLocation Location;
    }

    public enum ReturnDataCoding
    {
        JSON,
        XML
    }

    /// <summary>
    /// Erreur retournée par une API
    /// </summary>
    public class RestApiError
    {
        public string Message;

        public RestApiError()
        {
        }

        public RestApiError(string message)
        {
            Message = message;
        }

        public RestApiError(Exception ex) : this(ex.Message)
        {
        }
    }
}
