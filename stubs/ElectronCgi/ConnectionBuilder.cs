// Replaces ElectronCgi.DotNet (served by no registry here): builds the Connection that speaks
// electron-cgi's wire format over stdin and stdout.
using System.Text;
using Microsoft.Extensions.Logging;

namespace ElectronCgi.DotNet
{
    public class ConnectionBuilder
    {
        private Encoding _encoding = new UTF8Encoding(false);
        private string _logFile;
        private LogLevel _logLevel = LogLevel.None;

        public ConnectionBuilder UsingEncoding(Encoding encoding)
        {
            _encoding = encoding;
            return this;
        }

        /// <summary>
        /// At Debug or below, every message in and out and every handler failure is appended to file.
        /// </summary>
        public ConnectionBuilder WithLogging(string file, LogLevel level)
        {
            _logFile = file;
            _logLevel = level;
            return this;
        }

        public Connection Build()
        {
            return new Connection(_encoding, _logLevel <= LogLevel.Debug ? _logFile : null);
        }
    }
}
