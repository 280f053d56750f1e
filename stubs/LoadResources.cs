// Remplacement de la bibliothèque externe « LoadResources » : version du programme et formatage des messages.
using System;
using System.Reflection;

namespace LoadResources
{
    public static class LoadPack
    {
        /// <summary>
        /// Version du programme en cours d'exécution
        /// </summary>
        public static Version ProductVersion
        {
            get
            {
                return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            }
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    public class LException : Exception
    {
        public LException(string format, params object[] args) : base(LoadPack.StringFormat(format, args))
        {
        }

        public LException(Exception inner, string format, params object[] args) : base(LoadPack.StringFormat(format, args), inner)
        {
        }
    }
}
