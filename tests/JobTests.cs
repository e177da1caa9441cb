/*
 * Integration tests that start the host once through WebApplicationFactory and drive it two ways.
 * Real HttpClient and ClientWebSocket calls go to the separate server on port 5001, and the
 * factory's in-memory TestServer serves the SignalR hub, static files, CORS, logging and the EF
 * Core model. The constructor forces the host to start, then polls the status route until that
 * server answers. Connect, Send and Receive bound each WebSocket step by the same ten-second
 * limit, and Receive joins fragments into one parsed JSON object. Printer tests open their own
 * loopback TcpListener on a free port to act as the printer.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValvoTix;
using ValvoTix.Data;
using Xunit;

namespace BackEnd.Tests
{
    // One host for all tests: the WebSocket server takes the fixed port 5001.
    public class JobTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// One limit shared by the HttpClient timeout, the listener wait, every socket step and the
        /// hub receive, so a hung server fails a test in about ten seconds rather than blocking it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly WebApplicationFactory<Program> _factory;
        /// <summary>
        /// Goes over the real network to port 5001, not through the TestServer handler, so it
        /// reaches only the listener server.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("http://localhost:5001"), Timeout = Wait };

        public JobTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // Reading Services builds and starts the host, which is what starts the server on port
            // 5001; without it the wait below would run out.
            _ = _factory.Services;
            // The constructor cannot be async, so it blocks here; xUnit creates the class for
            // every test, so this wait runs before each one.
            WaitForListener().GetAwaiter().GetResult();
        }

        [Fact]
        public async Task Status_AnswersOverHttpAndWebSocket()
        {
            var response = await _http.GetAsync("/status");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("ValvoTix is running...", await response.Content.ReadAsStringAsync());

            // The server sends its status message on connect, so nothing is sent before reading
            // it.
            using var socket = await Connect("/status");
            var message = await Receive(socket);
            Assert.Equal(200, (int)message["StatusCode"]!);
            Assert.True((bool)message["IsSuccessful"]!);

            // A handshake that fails leaves the listener serving.
            using (var upgrade = new TcpClient("localhost", 5001))
            {
                var stream = upgrade.GetStream();
                // The upgrade request carries no key or version header, so the handshake cannot
                // succeed; the follow-up GET checks the server still answers afterwards.
                await stream.WriteAsync(Encoding.ASCII.GetBytes("GET /status HTTP/1.1\r\nHost: localhost:5001\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n\r\n"));
                // Waits for one reply chunk of up to 1024 bytes, or times out, before the
                // connection is closed.
                await stream.ReadAsync(new byte[1024]).AsTask().WaitAsync(Wait);
            }
            Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/status")).StatusCode);
        }

        [Fact]
        public async Task Printer_ChecksTheConnection()
        {
            // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var port = ((IPEndPoint)printer.LocalEndpoint).Port;

            // The target goes in a query value with an empty key; a listening port gives 200.
            Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync($"/printer?=127.0.0.1:{port}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _http.GetAsync("/printer")).StatusCode);
            // A missing target and a non-numeric port both give 400, while a closed port gives 503
            // below.
            Assert.Equal(HttpStatusCode.BadRequest, (await _http.GetAsync("/printer?=127.0.0.1:abc")).StatusCode);

            printer.Stop();
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _http.GetAsync($"/printer?=127.0.0.1:{port}")).StatusCode);
        }

        [Fact]
        public async Task Print_WritesEachStringToThePrinter()
        {
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var port = ((IPEndPoint)printer.LocalEndpoint).Port;

            using var socket = await Connect("/print");
            var longLine = new string('x', 5000);
            // Three strings, the last 5000 characters long, go in one JSON text message.
            await Send(socket, $"{{\"ipAddress\":\"127.0.0.1\",\"port\":{port},\"printObject\":[\"first line\\n\",\"second line\",\"{longLine}\"]}}");
            using var cancel = new CancellationTokenSource(Wait);
            using var accepted = await printer.AcceptTcpClientAsync(cancel.Token);
            // ReadToEnd returns only when the server closes the printer connection, so the test
            // also requires that close.
            var printed = await new StreamReader(accepted.GetStream()).ReadToEndAsync(cancel.Token);
            // Strings are written in order with nothing added between them: the first line's own
            // newline is the only separator.
            Assert.Equal("first line\nsecond line" + longLine, printed);
            Assert.Equal(200, (int)(await Receive(socket))["StatusCode"]!);

            // A bad body gets a 400 reply on the same socket, which stays open for the next send.
            await Send(socket, "{not json");
            var invalid = await Receive(socket);
            Assert.Equal(400, (int)invalid["StatusCode"]!);
            Assert.Equal("Invalid JSON format.", (string?)invalid["Message"]);

            printer.Stop();
            await Send(socket, $"{{\"ipAddress\":\"127.0.0.1\",\"port\":{port},\"printObject\":[\"x\"]}}");
            // With the printer stopped, the connection fails and the reply is 500 rather than 503.
            Assert.Equal(500, (int)(await Receive(socket))["StatusCode"]!);
        }

        [Fact]
        public async Task CallerId_GreetsEchoesAndPushesCalls()
        {
            using var socket = await Connect("/callerid");
            // A greeting arrives on connect, before any message is sent.
            Assert.Equal(200, (int)(await Receive(socket))["StatusCode"]!);

            await Send(socket, "{\"PhoneNumber\":\"05551234567\",\"CustomerName\":\"Ayşe\"}");
            // The echo puts the parsed fields back under Data.
            var echoed = await Receive(socket);
            Assert.Equal(200, (int)echoed["StatusCode"]!);
            Assert.Equal("05551234567", (string?)echoed["Data"]!["PhoneNumber"]);

            var note = new string('n', 5000);
            // The reply holds the 5000-character note plus JSON, more than Receive's 4096-byte
            // buffer, so it takes at least two reads.
            await Send(socket, $"{{\"PhoneNumber\":\"05551234567\",\"Note\":\"{note}\"}}");
            Assert.Equal(note, (string?)(await Receive(socket))["Data"]!["Note"]);

            await Send(socket, "{not json");
            Assert.Equal(400, (int)(await Receive(socket))["StatusCode"]!);

            // The hardware service reports a call the way its control's handler does.
            var cidService = _factory.Services.GetRequiredService<CidHardwareService.CidHardwareService>();
            // GetMethod returns null if the private method is renamed or its signature changes,
            // and the null-forgiving operator then turns that into a NullReferenceException.
            typeof(CidHardwareService.CidHardwareService)
                .GetMethod("ProcessCallerID", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(cidService, new object[] { "02121234567" });
            // The push arrives on the socket opened at the start of the test, with no request from
            // the client.
            var pushed = await Receive(socket);
            Assert.Equal("Incoming call detected", (string?)pushed["Message"]);
            Assert.Equal("02121234567", (string?)pushed["Data"]!["PhoneNumber"]);

            // Pages of the allowed origins connect; others are refused.
            using var allowed = await Connect("/callerid", "http://localhost:6061");
            Assert.Equal(200, (int)(await Receive(allowed))["StatusCode"]!);
            // A refused handshake makes ConnectAsync throw WebSocketException.
            await Assert.ThrowsAsync<WebSocketException>(() => Connect("/callerid", "http://other.example"));
        }

        [Fact]
        public async Task Hub_SendsCallerIdToEveryClient()
        {
            var sender = HubConnection();
            var receiver = HubConnection();
            var received = new TaskCompletionSource<string>();
            // TrySetResult keeps a second delivery from throwing; only the first text is checked.
            receiver.On<string>("callerIdHub", text => received.TrySetResult(text));
            await sender.StartAsync();
            await receiver.StartAsync();

            // The sender invokes the hub method and a separate connection receives it, so the
            // broadcast reaches clients other than the caller.
            await sender.InvokeAsync("SendCallerId", "05551234567");
            Assert.Equal("05551234567", await received.Task.WaitAsync(Wait));

            await sender.DisposeAsync();
            await receiver.DisposeAsync();

            // A page of another origin is not granted the negotiation.
            var negotiate = new HttpRequestMessage(HttpMethod.Post, "/hub/callerid/negotiate?negotiateVersion=1");
            negotiate.Headers.Add("Origin", "http://other.example");
            var negotiated = await _factory.CreateClient().SendAsync(negotiate);
            // Single throws if the header is absent, so the reply must carry exactly one
            // allow-origin value, and it must be neither the wildcard nor the foreign origin.
            Assert.DoesNotContain(negotiated.Headers.GetValues("Access-Control-Allow-Origin").Single(), new[] { "*", "http://other.example" });
        }

        [Fact]
        public async Task WebHost_ServesWwwrootAndAnswersOptions()
        {
            var client = _factory.CreateClient();
            // The wwwroot folder must already exist under the current directory, or WriteAllText
            // throws.
            File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "probe.txt"), "served");
            Assert.Equal("served", await client.GetStringAsync("/probe.txt"));

            // A preflight to any path gets 200 plus the CORS headers checked below.
            var options = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/anything"));
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("http://localhost:6061", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Contains("Content-Type", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public void Logger_AppendsToTheLogFile()
        {
            var logger = _factory.Services.GetRequiredService<ILoggerService>();
            // The log file is appended across runs, so a fresh GUID ties the checked lines to this
            // run.
            var mark = Guid.NewGuid().ToString();
            logger.Log("log " + mark);
            logger.LogException("error " + mark, new InvalidOperationException("cause " + mark));

            // Fixed path on the machine running the tests, not under the test output.
            var text = File.ReadAllText(Path.Combine("C:\\Logs", "Logs", "ValvoTixLogs.txt"));
            Assert.Contains("log " + mark, text);
            Assert.Contains("[ERROR]: error " + mark, text);
            Assert.Contains("Exception: cause " + mark, text);
        }

        [Fact]
        public void Data_CreateScriptHoldsTablesAndOptionalKey()
        {
            using var scope = _factory.Services.CreateScope();
            // GenerateCreateScript builds the SQL from the model alone, so no database is needed;
            // the context lives in a scope disposed at the end of the test.
            var script = scope.ServiceProvider.GetRequiredService<TalteFenDbContext>().Database.GenerateCreateScript();

            Assert.Contains("CREATE TABLE [Customers]", script);
            Assert.Contains("CREATE TABLE [CallerLogs]", script);
            // A nullable key column lets a row exist with no linked customer.
            Assert.Contains("[CustomerId] uniqueidentifier NULL", script);
            Assert.Contains("FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id])", script);
        }

        // The HttpListener server starts beside the host, so each test first waits for it.
        private async Task WaitForListener()
        {
            // Any response, whatever its status code, counts as the server being up.
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                try
                {
                    await _http.GetAsync("/status");
                    return;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline)
                {
                    // Retries every 100 ms; once the deadline passes the filter no longer matches
                    // and the exception fails the test.
                    await Task.Delay(100);
                }
            }
        }

        private HubConnection HubConnection()
        {
            return new HubConnectionBuilder()
                .WithUrl(new Uri(_factory.Server.BaseAddress, "hub/callerid"), options =>
                {
                    // Long polling runs over plain HTTP through the TestServer handler, which has
                    // no real socket for WebSockets.
                    options.Transports = HttpTransportType.LongPolling;
                    // Routes every hub request into the in-memory server instead of the network.
                    options.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                })
                .Build();
        }

        private static async Task<ClientWebSocket> Connect(string path, string? origin = null)
        {
            var socket = new ClientWebSocket();
            // Without an origin the header is not set, which the server accepts in the tests
            // above.
            if (origin != null)
            {
                socket.Options.SetRequestHeader("Origin", origin);
            }
            using var cancel = new CancellationTokenSource(Wait);
            // The timeout covers only the handshake; later steps use their own tokens.
            await socket.ConnectAsync(new Uri("ws://localhost:5001" + path), cancel.Token);
            return socket;
        }

        private static async Task Send(ClientWebSocket socket, string text)
        {
            using var cancel = new CancellationTokenSource(Wait);
            // The whole text is sent as one final text frame.
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancel.Token);
        }

        private static async Task<JObject> Receive(ClientWebSocket socket)
        {
            using var message = new MemoryStream();
            // A message longer than 4096 bytes arrives in several reads, each appended in order
            // until EndOfMessage.
            var buffer = new byte[4096];
            using var cancel = new CancellationTokenSource(Wait);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancel.Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // Parse throws if the joined text is not a JSON object, failing the calling test.
            return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }
    }
}
