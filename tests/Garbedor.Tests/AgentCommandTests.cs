/*
 * Drives the agent's console commands end to end and checks the text they print. Each test builds
 * a fresh service provider through AgentProvider and creates a LocalCommandHandler from it. Typed
 * input goes in and printed output comes out through a temporary swap of Console.In and
 * Console.Out. A command is run either by Parse then Execute then WriteToConsole, or by the
 * handler's own Execute, which reads one typed line. A SettingsFolder snapshot, disposed after
 * each test, restores the settings files that `stop` writes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Garbedor.Infra.Agent;
using Garbedor.Infra.Agent.Control;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.ServiceGuard.Lib.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garbedor.Tests
{
    /// <summary>
    /// Drives the agent's typed commands through the services as AgentSetup joins them.
    /// Console is global, so these tests run one at a time. `stop` writes the agent's memory file into the
    /// machine-wide settings folder, which each test puts back as it found it (SettingsFolder).
    /// </summary>
    [Collection("AgentConsole")]
    public class AgentCommandTests : IDisposable
    {
        /// <summary>
        /// AgentProvider passes this as Collector:CollectorUrl, and the info tests expect this
        /// exact string after "Collector Service: ".
        /// </summary>
        private const string CollectorUrl = "http://127.0.0.1:1";
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test takes its own snapshot
        /// of the settings folder and Dispose puts it back.
        /// </summary>
        private readonly SettingsFolder _settings = new();

        public void Dispose() => _settings.Dispose();

        /// <summary>
        /// Every call gets a fresh provider with its own random pipe name, so tests share no
        /// singletons; terminal=true forces the console service control that AgentSetup would
        /// otherwise pick only for a terminal stdin.
        /// </summary>
        private static ServiceProvider Provider(bool terminal) => AgentProvider.Create(CollectorUrl,
            new() { ["Collector:Timeout"] = "2", ["State:LoadDataConnectTimeout"] = "1" }, consoleControl: terminal);

        /// <summary>
        /// ActivatorUtilities takes the constructor arguments from the provider, so the handler
        /// itself need not be registered there.
        /// </summary>
        private static LocalCommandHandler Handler(ServiceProvider provider) =>
            ActivatorUtilities.CreateInstance<LocalCommandHandler>(provider);

        /// <summary>Runs the action with the given typed input and returns what it wrote to the console.</summary>
        private static string Typed(string input, Action action)
        {
            // The previous reader and writer are kept so the finally block can restore them even
            // when the action throws; otherwise later tests would read from an exhausted
            // StringReader and write into this StringWriter.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                action();
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            // The captured text is read only after the real console is back.
            return output.ToString();
        }

        /// <summary>
        /// Parsed commands read no input, hence the empty string; exceptions from Parse or Execute
        /// reach the caller, which is why the failure checks call Parse and Execute directly inside
        /// Assert.Throws.
        /// </summary>
        private static string Run(LocalCommandHandler handler, string line) =>
            Typed(string.Empty, () => handler.Parse(line).Execute(handler).WriteToConsole());

        [Fact]
        public void HelpListsTheCommands()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);

            // The first Execute writes the info block without reading; the second reads the typed
            // "help" line and prints the command list.
            string text = Typed("help\n", () => { handler.Execute(); handler.Execute(); });

            Assert.Contains("All available commands:", text);
            foreach (var word in new[] { "Pipe", "Service", "Clear", "Help", "Info", "Start", "Stop", "Register", "ReRegister", "InfoQueue", "Quit" })
            {
                // The pattern accepts the word followed by a comma (an alias follows) or a colon,
                // e.g. "- Quit," in "- Quit, Exit:".
                Assert.Matches($"- {word}[,:]", text);
            }
            Assert.Contains("Quit, Exit:", text);
        }

        [Fact]
        public void InfoAndInfoQueuePrintTheirBlocks()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);

            string first = Typed(string.Empty, handler.Execute);
            Assert.Contains("Garbedor Infra Agent, version", first);
            Assert.Contains("Collector Service: " + CollectorUrl, first);
            // Either wording passes, because registration depends on whatever the machine's
            // settings folder already holds.
            Assert.True(first.Contains("not been registered") || first.Contains("is registered with ID"), first);
            Assert.Contains("The agent is not running.", first);

            Assert.Contains("Collector Service: " + CollectorUrl, Run(handler, "info"));
            Assert.Contains("Number of message in queue: 0", Run(handler, "InfoQueue"));
        }

        [Fact]
        public void StartAndStopTheTaskLoop()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);
            var task = provider.GetRequiredService<ITaskHandler>();

            Assert.Contains("The agent is started", Run(handler, "start"));
            Assert.True(handler.IsRunning());
            Assert.True(task.IsRunning());
            // A second start throws instead of printing, and the loop keeps running.
            Assert.Contains("already running", Assert.Throws<ConsoleException>(() => handler.Parse("start").Execute(handler)).Message);

            var watch = Stopwatch.StartNew();
            Assert.Contains("The agent is stopped", Run(handler, "stop"));
            // The stop must finish within 10 seconds.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"stop took {watch.Elapsed}");
            Assert.False(handler.IsRunning());
            Assert.False(task.IsRunning());
        }

        [Fact]
        public void ServicePrintsStatusAndPipeAliveFailsWithoutGuard()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);

            string status = Run(handler, "service");
            Assert.Contains("Service: Garbedor.ServiceGuard", status);
            Assert.Matches(@"Status: (Stopped|Running)", status); // Stopped unless a guard process runs here
            Assert.Contains("Last seen:", status);

            // With no guard listening on this test's pipe, the alive message fails; the error
            // comes back as printed text, not as an exception.
            Assert.Contains("Error: Failed in sending alive message", Run(handler, "pipe alive"));
            Assert.Contains("requires additional pipe command", Assert.Throws<ConsoleException>(() => handler.Parse("pipe").Execute(handler)).Message);
        }

        [Fact]
        public void QuitAndExitCallTheStopAction()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);
            int stops = 0;
            // The counter shows that quit and exit each call the stop action exactly once.
            handler.SetStopAction(() => stops++);

            Run(handler, "quit");
            Assert.Equal(1, stops);
            Run(handler, "exit");
            Assert.Equal(2, stops);
        }

        [Fact]
        public void UnknownWordAndWrongArgumentsPrintAnErrorAndThePromptComesBack()
        {
            using var provider = Provider(true);
            var handler = Handler(provider);

            Assert.Contains("'bogus' is not recognized", Assert.Throws<ConsoleException>(() => handler.Parse("bogus").Execute(handler)).Message);
            Assert.Contains("requires 3 or 4 params, but you supplied 1",
                Assert.Throws<ConsoleException>(() => handler.Parse("register a").Execute(handler)).Message);

            // Through the handler's own Execute the same failures are caught and printed as
            // "Error: ..." lines instead of being thrown.
            string text = Typed("bogus\nregister a\nhelp\n", () =>
            {
                handler.Execute(); // the Info block
                handler.Execute();
                handler.Execute();
                handler.Execute();
            });

            Assert.Contains("Error: 'bogus' is not recognized", text);
            Assert.Contains("Error: The 'Register' command requires 3 or 4 params, but you supplied 1.", text);
            // Splitting on '>' yields one more piece than there are '>' characters, e.g. "a>b>c>d"
            // gives 4, so this requires exactly three prompts.
            Assert.Equal(3, text.Split('>').Length - 1);
            // The help listing must follow the last prompt, so the prompt came back after both
            // errors.
            Assert.Contains("All available commands:", text.Substring(text.LastIndexOf('>')));
        }

        [Fact]
        public void ServiceModeStartsTheTaskLoopByItself()
        {
            // Provider(false) leaves the choice to AgentSetup, which picks the non-console control
            // only when stdin is not a terminal.
            Assert.True(Console.IsInputRedirected, "the test runner gives the test host a redirected stdin");
            using var provider = Provider(false);
            var control = provider.GetRequiredService<IControl>();
            var task = provider.GetRequiredService<ITaskHandler>();
            Assert.Equal("LocalControlHandler", control.GetType().Name);

            var watch = Stopwatch.StartNew();
            // In service mode the first Execute starts the task loop by itself, within 10 seconds.
            control.Execute();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"first Execute took {watch.Elapsed}");
            Assert.True(task.IsRunning());
            Assert.True(control.IsRunning());

            control.Execute(); // later calls do nothing
            control.Stop();
            Assert.False(task.IsRunning());
            Assert.False(control.IsRunning());
        }
    }
}
