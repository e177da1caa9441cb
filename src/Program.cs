using CidHardwareService;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ValvoTix;
using ValvoTix.Data;
using ValvoTix.Hubs;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);

// Configure Kestrel to listen on http://localhost:6061
builder.WebHost.ConfigureKestrel(serverOptions =>
{
    // ListenLocalhost binds to loopback only, so other machines cannot reach this port.
    serverOptions.ListenLocalhost(6061); // Listen on port 6061 for HTTP
});

builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
// Falls back to an empty array, so the CORS and WebSocket setup below never receives null.
var allowedOrigins = builder.Configuration.GetSection("AllowedOrigins").Get<string[]>() ?? Array.Empty<string>();
builder.Services.AddSignalR();
builder.Services.AddCors(options =>
{
    options.AddPolicy("SignalRPolicy", policy =>
    {
        policy.WithOrigins(allowedOrigins)   // Yalnızca AllowedOrigins ayarındaki originlere izin
              .AllowAnyMethod()              // Tüm metodlara izin (GET, POST, vs.)
              .AllowAnyHeader()              // Tüm başlıklara izin
              .AllowCredentials();           // Kimlik bilgilerinin gönderilmesine izin
    });
});

builder.Services.AddSingleton<ILoggerService, LoggerService>();
builder.Services.AddDbContext<TalteFenDbContext>(options =>
{
    options.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection"));
});

builder.Services.Configure<CallerIdSettings>(builder.Configuration.GetSection("CallerIdSettings"));

// Add the CID Hardware Service as a singleton first
// Then register it as a hosted service using the same instance
builder.Services.AddSingleton<CidHardwareService.CidHardwareService>(sp => new CidHardwareService.CidHardwareService(
    sp.GetRequiredService<ILogger<CidHardwareService.CidHardwareService>>(),
    sp.GetRequiredService<IOptions<CallerIdSettings>>(),
    sp.GetRequiredService<IConfiguration>(),
    sp.GetRequiredService<IHubContext<CallerIdHUB>>()));

// Register the singleton as a hosted service
builder.Services.AddHostedService<CidHardwareService.CidHardwareService>(provider =>
    provider.GetRequiredService<CidHardwareService.CidHardwareService>());

builder.Services.AddHostedService<WebSocketServer>();

var app = builder.Build();

var wwwrootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
// PhysicalFileProvider throws if its root directory does not exist, so the directory is created
// first.
if (!Directory.Exists(wwwrootPath))
{
    Directory.CreateDirectory(wwwrootPath);
}

// CORS middleware'i aktif et
app.UseCors("SignalRPolicy");

// Runs after UseCors and adds these headers to every response. Every OPTIONS request is answered
// here with 200, so preflights never reach the hub or the static files.
app.Use(async (context, next) =>
{
    // The CORS policy above names each other allowed origin in its own answer
    context.Response.Headers.Add("Access-Control-Allow-Origin", allowedOrigins.FirstOrDefault() ?? string.Empty);
    context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
    context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

    if (context.Request.Method == "OPTIONS")
    {
        context.Response.StatusCode = 200;
        await context.Response.CompleteAsync();
    }
    else
    {
        await next();
    }
});

app.UseStaticFiles(new StaticFileOptions()
{
    FileProvider = new PhysicalFileProvider(wwwrootPath),
    RequestPath = ""
});

var webSocketOptions = new WebSocketOptions();
// Uses the same origin list as CORS, so WebSocket upgrades are checked against the same origins.
foreach (var origin in allowedOrigins)
{
    webSocketOptions.AllowedOrigins.Add(origin);
}
app.UseWebSockets(webSocketOptions);

app.MapHub<CallerIdHUB>("/hub/callerid");

app.Run();
