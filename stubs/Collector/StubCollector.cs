/*
 * Serves HTTP PUT requests on a local port, one at a time. /Register checks the portal user's
 * Basic credentials and issues a random agent name and password, which it saves to agents.json
 * beside the defs file and reloads when that file's write time changes. /Message checks those
 * agent credentials and keeps any public key the agent sends. It answers with the defs file, its
 * credentials RSA-encrypted for that agent, on the first call, when asked, or after the file
 * changed, plus a one-time release if one is set. Each incoming part goes to the renderer after
 * the answer is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Shared.Messaging;

namespace Garbedor.Collector.Stub
{
    /// <summary>
    /// Answers PUT /Register and PUT /Message on http://127.0.0.1:{port}/, one request at a time (see Program.cs).
    /// </summary>
    public class StubCollector
    {
        private readonly int _port;
        private readonly string _portalUser;
        private readonly string _portalPassword;
        private readonly string _defsPath;
        private readonly string _agentsPath;
        private readonly int _interval;
        private readonly SensorRenderer _renderer;

        // agent name -> password (mirror of agents.json)
        private Dictionary<string, string> _agents = new();
        private DateTime _agentsFileTime = DateTime.MinValue;

        // agent name -> last-write time of the defs file when its Defs were last sent to that agent
        private readonly Dictionary<string, DateTime> _defsSent = new();

        // agent name -> the public key it sent (CredentialStoreInfo), to encrypt the defs file's credentials for it
        private readonly Dictionary<string, CredentialStoreInfo> _agentKeys = new();

        // an AgentReleaseData to send once (--release)
        public AgentReleaseData Release { get; set; }

        public StubCollector(int port, string portalUser, string portalPassword, string defsPath, int interval, SensorRenderer renderer)
        {
            _port = port;
            _portalUser = portalUser;
            _portalPassword = portalPassword;
            _defsPath = defsPath;
            _agentsPath = Path.Combine(Path.GetDirectoryName(defsPath), "agents.json");
            _interval = interval;
            _renderer = renderer;
        }

        public void Run()
        {
            var defs = ReadDefs();
            ReloadAgentsIfChanged();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            listener.Start();

            Console.WriteLine($"Collector stand-in listening on http://127.0.0.1:{_port}/ (portal user '{_portalUser}', interval {_interval} s)");
            Console.WriteLine($"Defs file {_defsPath}: {Describe(defs)}");
            Console.WriteLine($"Agents file {_agentsPath}: {_agents.Count} agent(s)");
            Console.WriteLine($"Sensors folder {_renderer.SensorsFolder}");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Log($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> 500 {e.GetType().Name}: {e.Message}");
                    TryWrite(context, 500, "text/plain", e.ToString());
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');

            if (path != "/Register" && path != "/Message")
            {
                Log($"{request.HttpMethod} {path} -> 404");
                TryWrite(context, 404, "text/plain", "Not found");
                return;
            }

            if (request.HttpMethod != "PUT")
            {
                Log($"{request.HttpMethod} {path} -> 405");
                TryWrite(context, 405, "text/plain", "Use PUT");
                return;
            }

            GetBasicCredentials(request, out string name, out string password);
            string body = ReadBody(request);

            if (path == "/Register")
            {
                HandleRegister(context, name, password, body);
            }
            else
            {
                HandleMessage(context, name, password, body);
            }
        }

        private void HandleRegister(HttpListenerContext context, string name, string password, string body)
        {
            if (name != _portalUser || password != _portalPassword)
            {
                Log($"PUT /Register user '{name}' -> 400 user_unknown");
                WriteError(context, ExceptionInfo.ExceptionCode.user_unknown, "The specified user is unknown or its password is wrong.");
                return;
            }

            RegistrationRequest registration;
            try
            {
                registration = JsonEngine.FromJson<RegistrationRequest>(body);
            }
            catch (Exception e)
            {
                Log($"PUT /Register user '{name}' -> 400 general (body is no RegistrationRequest: {e.InnerException?.Message ?? e.Message})");
                WriteError(context, ExceptionInfo.ExceptionCode.general, "The body is no RegistrationRequest.");
                return;
            }

            ReloadAgentsIfChanged();
            string agentName = "agent-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string agentPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _agents[agentName] = agentPassword;
            SaveAgents();

            string instance = null;
            registration?.RegistrationDescriptions?.TryGetValue("Instance", out instance);
            Log($"PUT /Register user '{name}' -> {agentName}" + (instance != null ? $" (instance '{instance}')" : ""));
            Console.WriteLine($"[register] {body}");

            var response = new RegistrationResponse { UserName = agentName, Password = agentPassword };
            WriteJson(context, 200, JsonEngine.ToJson(response));
        }

        private void HandleMessage(HttpListenerContext context, string name, string password, string body)
        {
            ReloadAgentsIfChanged();
            if (name == null || !_agents.TryGetValue(name, out string expected) || expected != password)
            {
                Log($"PUT /Message agent '{name}' -> 401 (unknown agent or wrong password)");
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"collector\"");
                TryWrite(context, 401, "text/plain", "Unknown agent");
                return;
            }

            Request message;
            try
            {
                message = JsonEngine.FromJson<Request>(body);
            }
            catch (Exception e)
            {
                Log($"PUT /Message {name} -> 400 general (body is no Request: {e.InnerException?.Message ?? e.Message})");
                Console.WriteLine($"[body] {body}");
                WriteError(context, ExceptionInfo.ExceptionCode.general, "The body is no Request.");
                return;
            }

            var parts = message?.MessageParts ?? new List<SerializedMessagePart>();
            foreach (var part in parts.Where(p => p.Type.Name == MessagePartType.NameValue.CredentialStoreInfo))
            {
                _agentKeys[name] = (CredentialStoreInfo)part.GetMessagePart();
            }

            // Reasons to send the Defs: first call since the start, asked for, or the file changed since last sent.
            DateTime defsTime = File.GetLastWriteTimeUtc(_defsPath);
            string reason = null;
            if (!_defsSent.TryGetValue(name, out DateTime sentTime))
            {
                reason = "first call";
            }
            else if (parts.Any(p => p.Type.Name == MessagePartType.NameValue.CheckDefs || p.Type.Name == MessagePartType.NameValue.RequestDef))
            {
                reason = "asked for";
            }
            else if (sentTime != defsTime)
            {
                reason = "file changed";
            }

            var answerParts = new List<SerializedMessagePart>();
            string defsNote = "no Defs";
            if (reason != null)
            {
                try
                {
                    answerParts.Add(new SerializedMessagePart(EncryptCredentials(ReadDefs(), name)));
                    _defsSent[name] = defsTime;
                    defsNote = $"Defs sent ({reason})";
                }
                catch (Exception e)
                {
                    defsNote = $"Defs NOT sent, defs file unreadable: {e.InnerException?.Message ?? e.Message}";
                }
            }

            if (Release != null)
            {
                answerParts.Add(new SerializedMessagePart(Release));
                defsNote += $", AgentReleaseData {Release.VersionNumber} sent";
                Release = null;
            }

            var now = DateTime.UtcNow;
            var response = new Response
            {
                Version = message?.Version ?? 0,
                CurrentTime = new MessagingDateTime(now),
                NextRequest = new MessagingDateTime(now.AddSeconds(_interval)),
                MessageParts = answerParts,
            };

            Log($"PUT /Message {name} -> 200, {parts.Count} part(s) in, {defsNote}");
            foreach (var part in parts)
            {
                Console.WriteLine($"[part] {part.Type} {part.Body}");
            }

            WriteJson(context, 200, JsonEngine.ToJson(response));

            // After answering, so that a slow or failing plug-in never holds the agent up.
            foreach (var part in parts)
            {
                _renderer.Render(part, ReadDefs);
            }
        }

        /// <summary>
        /// The defs file holds plain user names and passwords; the agent gets them encrypted with its public key
        /// (RSA, OAEP), as CredentialStore decrypts them.
        /// </summary>
        private Defs EncryptCredentials(Defs defs, string agentName)
        {
            if (defs.CredentialInfos == null || defs.CredentialInfos.Count == 0)
            {
                return defs;
            }

            if (!_agentKeys.TryGetValue(agentName, out CredentialStoreInfo key))
            {
                Console.WriteLine($"[credentials] no public key of {agentName} yet: credentials left out");
                defs.CredentialInfos = null;
                return defs;
            }

            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Exponent = Convert.FromBase64String(key.RsaExponent), Modulus = Convert.FromBase64String(key.RsaModulus) });
                foreach (var info in defs.CredentialInfos.Values)
                {
                    info.EncryptedUid = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(info.EncryptedUid ?? string.Empty), RSAEncryptionPadding.OaepSHA1));
                    info.EncryptedPwd = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(info.EncryptedPwd ?? string.Empty), RSAEncryptionPadding.OaepSHA1));
                }
            }
            return defs;
        }

        private Defs ReadDefs()
        {
            var defs = JsonEngine.FromJson<Defs>(File.ReadAllText(_defsPath));
            if (defs == null)
            {
                throw new InvalidDataException("The defs file is empty.");
            }
            return defs;
        }

        private static string Describe(Defs defs)
        {
            return $"{defs.Devices?.Count ?? 0} device(s), {defs.Sensors?.Count ?? 0} sensor(s), "
                + $"{defs.SensorTypes?.Count ?? 0} sensor type(s), {defs.AdhocActions?.Count ?? 0} ad-hoc action(s), "
                + $"{defs.AdhocActionTypes?.Count ?? 0} ad-hoc action type(s), {defs.CredentialInfos?.Count ?? 0} credential(s)";
        }

        private void ReloadAgentsIfChanged()
        {
            DateTime fileTime = File.Exists(_agentsPath) ? File.GetLastWriteTimeUtc(_agentsPath) : DateTime.MinValue;
            if (fileTime == _agentsFileTime)
            {
                return;
            }

            _agentsFileTime = fileTime;
            if (fileTime == DateTime.MinValue)
            {
                _agents = new Dictionary<string, string>();
                return;
            }

            try
            {
                _agents = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_agentsPath))
                    ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                Log($"Agents file {_agentsPath} unreadable, kept {_agents.Count} agent(s) in memory: {e.Message}");
            }
        }

        private void SaveAgents()
        {
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(_agentsPath, System.Text.Json.JsonSerializer.Serialize(_agents, options));
            _agentsFileTime = File.GetLastWriteTimeUtc(_agentsPath);
        }

        private static void GetBasicCredentials(HttpListenerRequest request, out string name, out string password)
        {
            name = null;
            password = null;

            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = decoded.IndexOf(':');
                if (colon >= 0)
                {
                    name = decoded.Substring(0, colon);
                    password = decoded.Substring(colon + 1);
                }
            }
            catch (FormatException)
            {
                // not base64: treated as no credentials
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            Stream stream = request.InputStream;
            string encoding = request.Headers["Content-Encoding"];
            if (encoding != null && encoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }

            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void WriteError(HttpListenerContext context, ExceptionInfo.ExceptionCode code, string text)
        {
            var info = new ExceptionInfo { ExceptionId = Guid.NewGuid(), Code = code, Message = text };
            WriteJson(context, 400, JsonEngine.ToJson(info));
        }

        private static void WriteJson(HttpListenerContext context, int status, string json)
        {
            TryWrite(context, status, "application/json; charset=utf-8", json);
        }

        private static void TryWrite(HttpListenerContext context, int status, string contentType, string text)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Log($"Could not answer: {e.Message}");
            }
        }

        private static void Log(string line)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
        }
    }
}
