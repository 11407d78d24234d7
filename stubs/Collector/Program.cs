// Stand-in for the central collector: the server that registers and commands many agents. It is not rebuilt here;
// this small program answers the agent's two calls the way the agent's code (CollectorClient, CollectorHandler,
// RegisterAgent) expects, so that registration and the message exchange can be run and watched on one machine.
//
// Start:
//   dotnet run --project stubs/Collector -- --defs stubs/Collector/example-defs.json [--port 5080]
//       [--user portaluser] [--password secret] [--interval 5]
//
//   --port      TCP port on 127.0.0.1 (default 5080); the agent's CollectorUrl is then http://127.0.0.1:5080
//   --user      portal user name accepted by /Register (default portaluser)
//   --password  portal password accepted by /Register (default secret)
//   --defs      JSON file holding one Defs object in the wire form (short DataMember names, see example-defs.json);
//               required. It is read again whenever its last-write time changes.
//   --interval  seconds between the agent's calls, set through Response.NextRequest (default 5)
//
// Answers (all PUT, JSON, request body plain or gzip, HTTP Basic authentication):
//   /Register  Basic portal user:password. Right: a RegistrationResponse with a new agent name and password, also
//              written to agents.json next to the defs file. Wrong: 400 with an ExceptionInfo whose code is
//              user_unknown (CollectorClient turns it into UserUnknownConsoleException).
//   /Message   Basic agent name:password of an agent in memory or in agents.json; unknown: 401. Prints every message
//              part received ("[part] <Type> <body JSON>") and answers a Response with CurrentTime, NextRequest and,
//              on the agent's first call, on a CheckDefs or RequestDef part or after the defs file changed, the Defs.
// Removing an agent from agents.json (or deleting the file) while the stand-in runs makes that agent get 401.

using System;
using System.IO;

namespace Garbedor.Collector.Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(stdout);

            int port = 5080;
            string user = "portaluser";
            string password = "secret";
            string defsPath = null;
            int interval = 5;

            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(value);
                        i++;
                        break;
                    case "--user":
                        user = value;
                        i++;
                        break;
                    case "--password":
                        password = value;
                        i++;
                        break;
                    case "--defs":
                        defsPath = value;
                        i++;
                        break;
                    case "--interval":
                        interval = int.Parse(value);
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown option '{args[i]}'.");
                        return Usage();
                }
            }

            if (string.IsNullOrEmpty(defsPath) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                return Usage();
            }

            defsPath = Path.GetFullPath(defsPath);
            if (!File.Exists(defsPath))
            {
                Console.Error.WriteLine($"Defs file '{defsPath}' does not exist.");
                return 2;
            }

            var collector = new StubCollector(port, user, password, defsPath, interval);
            collector.Run();
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("Usage: Garbedor.Collector.Stub --defs <defs.json> [--port 5080] [--user portaluser] [--password secret] [--interval 5]");
            return 2;
        }
    }
}
