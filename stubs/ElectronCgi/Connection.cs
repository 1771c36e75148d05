// Replaces ElectronCgi.DotNet (served by no registry here). Each message, both ways, is one JSON
// object followed by a tab. Requests from the front end carry their argument as a JSON string;
// the answer carries the handler's result as a JSON value, or an ERROR with the serialized exception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ElectronCgi.DotNet
{
    public class Connection
    {
        private readonly Encoding _encoding;
        private readonly string _logFile;
        private readonly Dictionary<string, Func<JToken, object>> _handlers = new Dictionary<string, Func<JToken, object>>();
        private readonly Stream _output = Console.OpenStandardOutput();
        private readonly object _outputLock = new object();
        private readonly object _logLock = new object();

        private readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            // Property names camelCase; dictionary keys, such as device and session ids, as they are.
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        });

        internal Connection(Encoding encoding, string logFile)
        {
            _encoding = encoding;
            _logFile = logFile;
        }

        public void On(string requestType, Action handler)
            => _handlers[requestType] = args => { handler(); return null; };

        public void On<TIn>(string requestType, Action<TIn> handler)
            => _handlers[requestType] = args => { handler(args.ToObject<TIn>(_serializer)); return null; };

        public void On<TOut>(string requestType, Func<TOut> handler)
            => _handlers[requestType] = args => handler();

        public void On<TIn, TOut>(string requestType, Func<TIn, TOut> handler)
            => _handlers[requestType] = args => handler(args.ToObject<TIn>(_serializer));

        public void Send(string requestType)
            => Send<object>(requestType, null);

        /// <summary>
        /// Safe to call from any thread. The front end's answer to it is ignored.
        /// </summary>
        public void Send<T>(string requestType, T args)
        {
            Write(new JObject
            {
                ["type"] = "REQUEST",
                ["request"] = new JObject
                {
                    ["type"] = requestType,
                    ["id"] = Guid.NewGuid().ToString(),
                    ["args"] = args == null ? JValue.CreateNull() : JToken.FromObject(args, _serializer)
                }
            });
        }

        /// <summary>
        /// Answers the requests on stdin one at a time, in arrival order, until stdin closes.
        /// </summary>
        public void Listen()
        {
            using (var input = new StreamReader(Console.OpenStandardInput(), _encoding))
            {
                var message = new StringBuilder();
                var buffer = new char[4096];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        if (buffer[i] != '\t')
                        {
                            message.Append(buffer[i]);
                            continue;
                        }

                        Receive(message.ToString());
                        message.Clear();
                    }
                }
            }
        }

        private void Receive(string text)
        {
            Log("in: " + text);
            var message = JObject.Parse(text);
            // Answers to the messages that Send wrote need no action.
            if ((string)message["type"] != "REQUEST") return;

            var request = (JObject)message["request"];
            var id = request["id"];
            try
            {
                var requestType = (string)request["type"];
                if (!_handlers.TryGetValue(requestType, out var handler))
                    throw new InvalidOperationException("No handler for request " + requestType);

                var result = handler(JToken.Parse((string)request["args"] ?? "null"));
                Write(new JObject
                {
                    ["type"] = "RESPONSE",
                    ["response"] = new JObject
                    {
                        ["id"] = id,
                        ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, _serializer)
                    }
                });
            }
            catch (Exception ex)
            {
                Log("handler failed: " + ex);
                Write(new JObject
                {
                    ["type"] = "ERROR",
                    ["requestId"] = id,
                    ["error"] = JsonConvert.SerializeObject(ex)
                });
            }
        }

        private void Write(JObject message)
        {
            var text = message.ToString(Formatting.None);
            var bytes = _encoding.GetBytes(text + "\t");
            lock (_outputLock)
            {
                _output.Write(bytes, 0, bytes.Length);
                _output.Flush();
            }

            Log("out: " + text);
        }

        private void Log(string line)
        {
            if (_logFile == null) return;
            lock (_logLock)
            {
                File.AppendAllText(_logFile, DateTime.Now.ToString("O") + " " + line + Environment.NewLine);
            }
        }
    }
}
