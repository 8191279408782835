/*
 * Runs built programs as child processes and drives the service end to end. ChildProcess launches
 * a program's DLL through dotnet and gathers its stdout and stderr into one buffer that tests poll
 * for expected text. ServiceFixture starts the Mongod program first on a free port, then on
 * request starts the service with a patched copy of the shipped configuration, and sends HTTP
 * requests to it. Every process it starts is disposed in reverse start order. ServingFixture also
 * starts the service in its constructor, so tests get a service that already serves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UserData.Tests
{
    /// <summary>
    /// A program of the build (the Mongo stand-in or the service) run as a child process, with its output kept.
    /// </summary>
    public sealed class ChildProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private bool _disposed;

        public ChildProcess(string program, params string[] args)
        {
            // Both streams are redirected so that what the program prints to either of them
            // reaches the single buffer.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Looks for the program's DLL in the test output folder, so each program must be built
            // next to the tests.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);

            _process = new Process { StartInfo = startInfo };
            // These handlers run on threads other than the test's, so every access to the buffer
            // is locked.
            _process.OutputDataReceived += (s, e) => Append(e.Data);
            _process.ErrorDataReceived += (s, e) => Append(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        public void WaitForOutput(string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Output is checked before exit, so text printed just before the process ends still
            // counts as found.
            while (!Output.Contains(text))
            {
                // Fails at once if the process exits without printing the text, instead of waiting
                // out the 60-second deadline, and shows all output so far.
                Assert.False(_process.HasExited || DateTime.UtcNow > deadline, $"'{text}' not printed:\n{Output}");
                Thread.Sleep(50);
            }
        }

        public int WaitForExit()
        {
            Assert.True(_process.WaitForExit(60000), Output);
            // The call with no timeout waits until the asynchronous output handlers have finished,
            // so Output is complete once this returns.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose do nothing, because a test may stop the service
            // before the fixture disposes it again. Kill(true) also ends any processes the program
            // started.
            if (!_disposed && !_process.HasExited)
                _process.Kill(true);
            _disposed = true;
        }

        private void Append(string line)
        {
            // A null line marks the end of a stream and is skipped.
            if (line != null)
            {
                lock (_output)
                    _output.AppendLine(line);
            }
        }
    }

    /// <summary>
    /// Starts the Mongo stand-in and the service as the README does, on free ports, with the shipped configuration
    /// written to a temporary folder, and calls the REST API with Basic authentication.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly List<IDisposable> _started = new List<IDisposable>();
        private string _baseUrl;

        public ServiceFixture()
        {
            var port = FreePort();
            Mongod = Start(new ChildProcess("Mongod", port.ToString()));
            Mongod.WaitForOutput("listening");
            // serverSelectionTimeoutMS keeps clients from waiting long for a database that cannot
            // be reached.
            ConnectionString = $"mongodb://127.0.0.1:{port}/?serverSelectionTimeoutMS=5000";
        }

        public ChildProcess Mongod { get; }

        public string ConnectionString { get; }

        public ChildProcess Service { get; private set; }

        /// <summary>
        /// Starts the service with the shipped configuration, pointed at the given database, without waiting for it.
        /// </summary>
        public ChildProcess StartService(string connectionString)
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "UserData.json")));
            // Each call takes a new port and stores its URL, so Send always addresses the most
            // recently started service.
            _baseUrl = $"http://localhost:{FreePort()}/";
            config["ConnectionString"] = connectionString;
            config["HttpPrefix"] = _baseUrl;
            // A new temporary folder per start keeps each service's configuration apart; the
            // service receives the folder as its only argument.
            var configFolder = Directory.CreateTempSubdirectory("userdata").FullName;
            File.WriteAllText(Path.Combine(configFolder, "UserData.json"), config.ToString());
            return Service = Start(new ChildProcess("UserData", configFolder));
        }

        /// <summary>
        /// Starts the service and waits until it serves HTTP.
        /// </summary>
        public void Serve()
        {
            // Blocks for up to 60 seconds until the service prints "listening on", and fails if it
            // exits first.
            StartService(ConnectionString).WaitForOutput("listening on");
        }

        public (HttpStatusCode Status, JToken Body) Send(string user, HttpMethod method, string path, object body = null)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + path.TrimStart('/')))
            {
                if (user != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
                if (body != null)
                    request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                using (var response = Client.Send(request))
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // An empty response body gives a null token; any other body must parse as
                    // JSON, or JToken.Parse throws.
                    return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
                }
            }
        }

        public void Dispose()
        {
            // Reversing disposes the service before the database it was started against.
            _started.Reverse();
            _started.ForEach(p => p.Dispose());
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose an unused port; the listener is stopped at once so a
            // child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private ChildProcess Start(ChildProcess process)
        {
            _started.Add(process);
            return process;
        }
    }
}

namespace UserData.Tests
{
    /// <summary>
    /// A Mongo stand-in and the service serving HTTP, shared by the tests of a class.
    /// </summary>
    public sealed class ServingFixture : ServiceFixture
    {
        public ServingFixture()
        {
            Serve();
        }
    }
}
