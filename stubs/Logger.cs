// Remplacement de la bibliothèque externe « logger » : journal écrit sur la sortie d'erreur de la console.
using System;
using System.Diagnostics;

namespace logger
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Journal d'une opération, les lignes sont préfixées par le nom de l'opération
    /// </summary>
    public class ULog
    {
        private readonly string _Name;

        public ULog(string name = null)
        {
            _Name = name;
        }

        public ULog CreateLogOperation(string name)
        {
            return new ULog(_Name == null ? name : _Name + "/" + name);
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, level, _Name, args.Length > 0 ? string.Format(format, args) : format);
            Console.Error.WriteLine(line);
        }

        public void Log(LogLevel level, string format, Exception ex, params object[] args)
        {
            Log(level, (args.Length > 0 ? string.Format(format, args) : format) + " : " + ex);
        }

        /// <summary>
        /// Journalise le début et la fin (avec sa durée) d'une opération
        /// </summary>
        public IDisposable Do(string format, params object[] args)
        {
            return new Operation(this, string.Format(format, args));
        }

        private class Operation : IDisposable
        {
            private readonly ULog _Log;
            private readonly string _Text;
            private readonly Stopwatch _Watch = Stopwatch.StartNew();

            public Operation(ULog log, string text)
            {
                _Log = log;
                _Text = text;
                _Log.Log(LogLevel.Debug, "Début : {0}", text);
            }

            public void Dispose()
            {
                _Log.Log(LogLevel.Debug, "Fin : {0} ({1} ms)", _Text, _Watch.ElapsedMilliseconds);
            }
        }
    }
}
