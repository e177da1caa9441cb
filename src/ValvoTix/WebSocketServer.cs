/*
 * Background service that runs an HttpListener on localhost port 5001 and routes each request by
 * path. WebSocket upgrades on print, status and callerid go to per-connection handlers that run
 * alongside the accept loop. Plain HTTP requests get a status reply or a printer reachability
 * probe. Print jobs arrive as JSON and are written as ASCII to a printer over raw TCP, and every
 * outcome returns as a ResponseMessage serialised to JSON. Hardware caller events reach every open
 * callerid socket through a concurrent dictionary that the handlers add themselves to and remove
 * themselves from.
 */
using CidHardwareService;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ValvoTix.Models;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace ValvoTix
{
    public class WebSocketServer : BackgroundService
    {
        /// <summary>
        /// Receives only requests under the four prefixes added in the constructor, and listens
        /// only after ExecuteAsync calls Start.
        /// </summary>
        private readonly HttpListener _server;
        private readonly ILogger<WebSocketServer> _logger;
        /// <summary>
        /// Source of hardware caller events; its OnCallerDetected event drives the broadcast to
        /// callerid clients.
        /// </summary>
        private readonly CidHardwareService.CidHardwareService _cidService;
        /// <summary>
        /// Open callerid sockets keyed by a per-connection GUID string. Connection handlers write
        /// to it while the event handler enumerates it, and ConcurrentDictionary allows both at
        /// once.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebSocket> _callerIdClients = new ConcurrentDictionary<string, WebSocket>();
        /// <summary>
        /// Origins allowed to open a WebSocket. A missing AllowedOrigins section gives an empty
        /// array, so every upgrade that sends an Origin header is then refused.
        /// </summary>
        private readonly string[] _allowedOrigins;

        public WebSocketServer(ILogger<WebSocketServer> logger, CidHardwareService.CidHardwareService cidService, IConfiguration configuration)
        {
            _logger = logger;
            _cidService = cidService;
            _allowedOrigins = configuration.GetSection("AllowedOrigins").Get<string[]>() ?? Array.Empty<string>();
            _server = new HttpListener();
            // Of these prefixes, /printer/ is only an HTTP probe, /print/ and /callerid/ are only
            // WebSocket endpoints, and /status/ serves both kinds of request.
            _server.Prefixes.Add("http://localhost:5001/print/");
            _server.Prefixes.Add("http://localhost:5001/printer/");
            _server.Prefixes.Add("http://localhost:5001/status/");
            _server.Prefixes.Add("http://localhost:5001/callerid/");

            // Subscribe to caller detected events
            _cidService.OnCallerDetected += CidService_OnCallerDetected;
        }

        /// <summary>
        /// Async void because it is an event handler, so nothing awaits it, and each send has its
        /// own try to keep one failing client from stopping the rest. Only the phone number and
        /// call time are copied, so the customer fields go out null. Sends run one after another,
        /// so a slow client delays the ones after it.
        /// </summary>
        private async void CidService_OnCallerDetected(object? sender, CidHardwareService.CallerIdData e)
        {
            _logger.LogInformation($"WebSocketServer received caller event: {e.PhoneNumber}");

            // Convert hardware CallerIdData to model CallerIdData
            var callerData = new Models.CallerIdData
            {
                PhoneNumber = e.PhoneNumber,
                CallTime = e.CallTime
            };

            // Create message
            var response = ResponseMessage<Models.CallerIdData>.Success(200, "Incoming call detected", callerData);

            // Send to all connected caller ID clients
            foreach (var clientPair in _callerIdClients)
            {
                try
                {
                    // Sockets that are closing or aborted are pruned here as well as in their
                    // handler's finally.
                    if (clientPair.Value.State == WebSocketState.Open)
                    {
                        _logger.LogInformation($"Sending caller notification to client: {clientPair.Key}");
                        await SendWebSocketResponse(clientPair.Value, response, CancellationToken.None);
                    }
                    else
                    {
                        // Removing during the foreach is allowed because ConcurrentDictionary
                        // enumeration does not fail on concurrent changes.
                        _callerIdClients.TryRemove(clientPair.Key, out _);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error sending caller notification to client: {clientPair.Key}");
                    // A failed send only drops the client from future broadcasts; closing the
                    // socket is left to its connection handler.
                    _callerIdClients.TryRemove(clientPair.Key, out _);
                }
            }
        }

        /// <summary>
        /// Accepts one request at a time. WebSocket handlers start without being awaited so the
        /// loop returns to accepting at once, while plain HTTP replies are awaited inline before
        /// the next accept.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                _logger.LogInformation("Server starting...");
                _server.Start();
                _logger.LogInformation("WebSocket Server started.");

                while (!stoppingToken.IsCancellationRequested)
                {
                    // GetContextAsync takes no token, so WaitAsync lets the stop token end the
                    // wait by throwing, which exits the loop through the outer catch.
                    var context = await _server.GetContextAsync().WaitAsync(stoppingToken);
                    try
                    {
                        // The path becomes an EndpointPath value that drives both switches below.
                        var endpointPath = context.Request.Url!.AbsolutePath.ToEndpointPath();

                        if (context.Request.IsWebSocketRequest)
                        {
                            var origin = context.Request.Headers["Origin"];
                            // A request with no Origin header passes this check. A present Origin
                            // must equal an allowed entry, ignoring case.
                            if (origin != null && !_allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                            {
                                _logger.LogWarning($"WebSocket connection refused for origin {origin}");
                                await SendHttpresponse(context, HttpStatusCode.Forbidden, "Origin not allowed.");
                                // The refusal has already been written and the response closed, so
                                // the loop moves on to the next request.
                                continue;
                            }

                            // Passing null accepts the upgrade without negotiating a subprotocol.
                            var webSocketContext = await context.AcceptWebSocketAsync(null);
                            _logger.LogInformation($"WebSocket connection accepted at {endpointPath}");

                            switch (endpointPath)
                            {
                                case EndpointPath.Print:
                                    // The task is discarded on purpose. The handler logs its own
                                    // errors so the accept loop keeps running.
                                    _ = HandlePrintWebSocketConnection(webSocketContext.WebSocket, stoppingToken);
                                    break;

                                case EndpointPath.Status:
                                    _ = HandleStatusWebSocketConnection(webSocketContext.WebSocket, stoppingToken);
                                    break;

                                case EndpointPath.CallerID:
                                    _ = HandleCallerIdWebSocketConnection(webSocketContext.WebSocket, stoppingToken);
                                    break;
                            }
                        }
                        else
                        {
                            switch (endpointPath)
                            {
                                case EndpointPath.Status:
                                    await SendHttpresponse(context, HttpStatusCode.OK, "ValvoTix is running...", null);
                                    break;

                                case EndpointPath.Printer:
                                    await HandlePrinterRequest(context);
                                    break;

                                default:
                                    await SendHttpresponse(context, HttpStatusCode.NotFound, "Endpoint not found.");
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error handling request");
                        // Abort drops the connection without a reply, because the failure may have
                        // left the response partly written.
                        context.Response.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                // A normal shutdown usually arrives here as the cancellation exception from
                // WaitAsync, and it is logged as an error.
                _logger.LogError(ex, "Error in ExecuteAsync");
            }
            finally
            {
                // Only a listener that actually started is stopped.
                if (_server.IsListening)
                {
                    _server.Stop();
                    _logger.LogInformation("Server stopped.");
                }
            }
        }

        /// <summary>
        /// Handles one JSON print job per message: it forwards the job to the printer and replies
        /// with the result before it reads the next message. The 4 KB buffer is reused, and
        /// ReceiveMessage joins messages longer than the buffer.
        /// </summary>
        private async Task HandlePrintWebSocketConnection(WebSocket webSocket, CancellationToken stoppingToken)
        {
            var buffer = new byte[1024 * 4];

            try
            {
                while (webSocket.State == WebSocketState.Open && !stoppingToken.IsCancellationRequested)
                {
                    var (result, message) = await ReceiveMessage(webSocket, buffer, stoppingToken);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogInformation("Client requested to close the /print connection.");
                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", stoppingToken);
                        break;
                    }

                    _logger.LogInformation($"/print Message received: {message}");

                    try
                    {
                        // Expects ipAddress, port and printObject. JSON that parses to null throws
                        // on the next line, outside the JsonException catch, and that ends the
                        // connection through the outer catch. A null printObject fails inside
                        // HandlePrintMessage and comes back as a 500 reply.
                        var printRequest = JsonConvert.DeserializeObject<PrintJobRequest>(message);
                        var response = await HandlePrintMessage(
                            printRequest!.ipAddress,
                            printRequest.port,
                            printRequest.printObject!
                        );

                        await SendWebSocketResponse(webSocket, response, stoppingToken);
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogInformation($"Invalid JSON format: {ex.Message}");
                        await SendWebSocketResponse(webSocket, ResponseMessage<EmptyContent>.Fail(400, "Invalid JSON format."), stoppingToken);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in /print WebSocket connection");
            }
            finally
            {
                // After the client's close handshake the state is no longer Open, so this close
                // runs only when the loop ended another way.
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", stoppingToken);
                    _logger.LogInformation("/print WebSocket connection closed.");
                }
            }
        }

        /// <summary>
        /// Sends a running heartbeat at once and then every 15 seconds, and never reads from the
        /// socket. The loop ends when a send throws or the stop token cancels the delay.
        /// </summary>
        private async Task HandleStatusWebSocketConnection(WebSocket webSocket, CancellationToken stoppingToken)
        {
            try
            {
                while (webSocket.State == WebSocketState.Open && !stoppingToken.IsCancellationRequested)
                {
                    await SendWebSocketResponse(
                        webSocket,
                        ResponseMessage<EmptyContent>.Success(200, "ValvoTix is running..."),
                        stoppingToken
                    );

                    // Cancellation makes Delay throw, and the catch logs it before the finally
                    // closes the socket.
                    await Task.Delay(15000, stoppingToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in /status WebSocket connection");
            }
            finally
            {
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", stoppingToken);
                    _logger.LogInformation("/status WebSocket connection closed.");
                }
            }
        }

        /// <summary>
        /// Tests whether a TCP device is reachable from a query of the exact form ?=host:port. For
        /// example, ?=printer1:9100 splits into host printer1 and port 9100, and a successful
        /// connect returns 200.
        /// </summary>
        private async Task HandlePrinterRequest(HttpListenerContext context)
        {
            try
            {
                var query = context.Request.Url!.Query;

                if (!string.IsNullOrEmpty(query) && query.StartsWith("?="))
                {
                    // Removes the leading ?= to leave host:port.
                    var deviceAddress = query.Substring(2);
                    if (!string.IsNullOrEmpty(deviceAddress) && deviceAddress.Contains(":"))
                    {
                        // Only the first two parts are used, so ?=a:9100:x still gives host a and
                        // port 9100.
                        var parts = deviceAddress.Split(':');
                        var ipAddress = parts[0];
                        var port = parts[1];

                        // TryParse accepts any int. A value such as 70000 passes here,
                        // ConnectAsync then throws, and the catch answers 503.
                        if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(port) || !int.TryParse(port, out var systemPort))
                        {
                            _logger.LogError("Invalid IP address or port format.");
                            await SendHttpresponse(context, HttpStatusCode.BadRequest, "Invalid IP address or port format.");
                            return;
                        }

                        using var client = new TcpClient();
                        // A refused or unreachable host throws, so most failures get 503 from the
                        // catch. The NotFound branch runs only if the connect returns without
                        // being connected.
                        await client.ConnectAsync(ipAddress, systemPort);

                        if (client.Connected)
                        {
                            _logger.LogInformation($"Successfully connected to device with IP address: {ipAddress}, port: {systemPort}.");
                            await SendHttpresponse(context, HttpStatusCode.OK, $"Successfully connected to device with IP address: {ipAddress}, port: {systemPort}.");
                        }
                        else
                        {
                            _logger.LogInformation($"Failed to connect to device at IP address: {ipAddress}, port: {systemPort}.");
                            await SendHttpresponse(context, HttpStatusCode.NotFound, $"Failed to connect to device at IP address: {ipAddress}, port: {systemPort}.");
                        }
                    }
                    else
                    {
                        _logger.LogError("Invalid query format. Expected format: ?=<ip>:<port>");
                        await SendHttpresponse(context, HttpStatusCode.BadRequest, "Invalid query format. Expected format: ?=<ip>:<port>");
                    }
                }
                else
                {
                    _logger.LogError("Query string is missing or invalid. Expected format: ?=<ip>:<port>");
                    await SendHttpresponse(context, HttpStatusCode.BadRequest, "Query string is missing or invalid. Expected format: ?=<ip>:<port>");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in HandlePrinterRequest");
                // Any failure here, including a refused connection, gets 503 with a fixed message.
                await SendHttpresponse(context, HttpStatusCode.ServiceUnavailable, "Error in HandlePrinterRequest", ex);
            }
        }


        /// <summary>
        /// Opens a new TCP connection for each job and writes each string in list order. Disposing
        /// the stream and client ends the job. A failure returns a 500 envelope and does not throw.
        /// </summary>
        private async Task<ResponseMessage<EmptyContent>> HandlePrintMessage(string ipAddress, int port, List<string> printObject)
        {
            try
            {
                _logger.LogInformation("Processing print request");
                using var printerClient = new TcpClient();
                await printerClient.ConnectAsync(ipAddress, port);

                using (var printerStream = printerClient.GetStream())
                {
                    foreach (var item in printObject)
                    {
                        // Encoding.ASCII turns each character outside 0 to 127 into a single '?',
                        // so é is sent as one '?' byte.
                        var bytes = Encoding.ASCII.GetBytes(item);
                        await printerStream.WriteAsync(bytes);
                    }

                    _logger.LogInformation("Print job sent successfully.");
                }

                return ResponseMessage<EmptyContent>.Success(200, "Print job completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in HandlePrintMessage");
                return ResponseMessage<EmptyContent>.Fail(500, "Failed to process print job.");
            }
        }

        // A message larger than the buffer comes in several parts
        private static async Task<(WebSocketReceiveResult, string)> ReceiveMessage(WebSocket webSocket, byte[] buffer, CancellationToken stoppingToken)
        {
            // Collects the fragments until EndOfMessage. The result returned is the last
            // fragment's, and callers test its MessageType for Close.
            using var messageStream = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), stoppingToken);
                // Only Count bytes in the reused buffer are valid. A 10000-byte message may arrive
                // as 4096, 4096 and 1808 bytes.
                messageStream.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Decoding waits until all fragments are joined, so a multi-byte UTF-8 character split
            // across fragments still decodes correctly. A Close frame gives an empty string.
            return (result, Encoding.UTF8.GetString(messageStream.ToArray()));
        }

        /// <summary>
        /// Serialises the whole envelope, including null Data, and sends it as one final text
        /// frame.
        /// </summary>
        private async Task SendWebSocketResponse<T>(WebSocket webSocket, ResponseMessage<T> response, CancellationToken stoppingToken)
        {
            var responseJson = JsonConvert.SerializeObject(response);
            var responseBytes = Encoding.UTF8.GetBytes(responseJson);
            await webSocket.SendAsync(new ArraySegment<byte>(responseBytes), WebSocketMessageType.Text, true, stoppingToken);
            _logger.LogInformation("Response sent: " + responseJson);
        }

        /// <summary>
        /// The body is the message text as UTF-8 with no JSON encoding. Disposing OutputStream
        /// closes the response, so each context can be answered only once.
        /// </summary>
        private async Task SendHttpresponse(HttpListenerContext context, HttpStatusCode statusCode, string message, Exception? ex = null)
        {
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json";
            var responseBytes = Encoding.UTF8.GetBytes(message);
            using var output = context.Response.OutputStream;
            await output.WriteAsync(responseBytes, 0, responseBytes.Length);
        }

        /// <summary>
        /// Registers the socket under a new GUID so the caller-event handler can push to it, then
        /// sends a greeting. After that it echoes back each JSON caller record it receives and
        /// stores none of them.
        /// </summary>
        private async Task HandleCallerIdWebSocketConnection(WebSocket webSocket, CancellationToken stoppingToken)
        {
            var buffer = new byte[1024 * 4];
            var clientId = Guid.NewGuid().ToString();

            try
            {
                // Add to connected clients
                _callerIdClients.TryAdd(clientId, webSocket);
                // From this point, hardware caller events can interleave with the replies this
                // handler sends on the same socket.
                _logger.LogInformation($"CallerID client connected: {clientId}");

                // Send initial connection success message
                await SendWebSocketResponse(webSocket,
                    ResponseMessage<string>.Success(200, "CallerID service connectedReady to receive caller notifications"),
                    stoppingToken);

                while (webSocket.State == WebSocketState.Open && !stoppingToken.IsCancellationRequested)
                {
                    var (result, message) = await ReceiveMessage(webSocket, buffer, stoppingToken);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogInformation($"Client {clientId} requested to close the /callerid connection.");
                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", stoppingToken);
                        break;
                    }

                    _logger.LogInformation($"/callerid Message received from {clientId}: {message}");

                    try
                    {
                        // Malformed JSON gets a 400 reply. JSON that parses to null throws on the
                        // next line and gets a 500 reply from the general catch, and the
                        // connection stays open in both cases.
                        var callerIdData = JsonConvert.DeserializeObject<Models.CallerIdData>(message);

                        _logger.LogInformation($"Caller ID data processed: {callerIdData!.PhoneNumber}");
                        await SendWebSocketResponse(webSocket,
                            ResponseMessage<Models.CallerIdData>.Success(200, "Caller ID data received", callerIdData),
                            stoppingToken);
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogError(ex, "Invalid JSON format in caller ID data");
                        await SendWebSocketResponse(webSocket,
                            ResponseMessage<EmptyContent>.Fail(400, "Invalid JSON format"),
                            stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing caller ID data");
                        await SendWebSocketResponse(webSocket,
                            ResponseMessage<EmptyContent>.Fail(500, "Error processing caller ID data"),
                            stoppingToken);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in /callerid WebSocket connection for client {clientId}");
            }
            finally
            {
                // Runs on every exit path. The event handler may already have removed this id, and
                // TryRemove then just returns false.
                _callerIdClients.TryRemove(clientId, out _);
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", stoppingToken);
                    _logger.LogInformation($"/callerid WebSocket connection closed for client {clientId}");
                }
            }
        }

    }

    // Define an enum for the endpoint paths
    public enum EndpointPath
    {
        /// <summary>
        /// Unknown is first, so it is the default EndpointPath value. Neither switch in
        /// ExecuteAsync has a case for it, so an HTTP request with it gets 404, as Print and
        /// CallerID do over plain HTTP.
        /// </summary>
        Unknown,
        Status,
        Printer,
        Print,
        CallerID
    }
}
