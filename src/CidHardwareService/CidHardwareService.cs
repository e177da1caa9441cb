/*
 * Runs a caller-ID ActiveX control inside a hosted background service and passes each detected
 * phone number to SignalR clients and to OnCallerDetected subscribers. ExecuteAsync first tries to
 * register the two interop DLLs from the lib folder, calling DllRegisterServer in-process and
 * falling back to regsvr32. It then starts a dedicated STA thread that builds a hidden form, hosts
 * the control on it and pumps messages. ExecuteAsync waits up to 30 seconds on
 * _initCompletedEvent, then polls _isRunning once a second; its finally block shuts the hardware
 * down on the form's thread and joins the STA thread. Call events arrive on the STA thread through
 * AxCidControl_OnCallerID.
 */
using Axcidv5callerid;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Mvc;
using ValvoTix.Hubs;

namespace CidHardwareService
{
    public class CidHardwareService : BackgroundService
    {
        private readonly ILogger<CidHardwareService> _logger;
        private readonly CallerIdSettings _settings;
        private readonly IConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly string _callerIdEndpointTest;
        private readonly string _callerIdEndpoint;
        private readonly IHubContext<CallerIdHUB> _hubContext;
        /// <summary>
        /// Owns the host form and the control; the control is created on this thread, which needs
        /// an STA apartment and a running message loop to receive events.
        /// </summary>
        private Thread? _staThread;
        /// <summary>
        /// Volatile because the STA thread and the shutdown path write it while the polling loop in
        /// ExecuteAsync reads it from another thread.
        /// </summary>
        private volatile bool _isRunning;
        private AxCIDv5? _axCidControl;
        private Form? _hostForm;


        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string libname);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        public event EventHandler<CallerIdData>? OnCallerDetected;

        /// <summary>
        /// The STA thread sets this after init succeeds or fails, and so does the thread-creation
        /// catch; it is never reset, so the first Set releases the wait in ExecuteAsync.
        /// </summary>
        private ManualResetEvent _initCompletedEvent = new ManualResetEvent(false);

        public CidHardwareService(
            ILogger<CidHardwareService> logger,
            IOptions<CallerIdSettings> settings,
            IConfiguration configuration,
            IHubContext<CallerIdHUB> hubContext)
        {
            _logger = logger;
            _settings = settings.Value;
            _configuration = configuration;
            _hubContext = hubContext;

            // Get API endpoints from configuration
            _callerIdEndpointTest = _configuration["ApiSettings:CallerIdEndpointTest"]
                ?? "https://localhost:7297/transactions/v1/integrations/caller-id";
            // Each endpoint takes the configuration value when the key exists and the built-in
            // fallback only when the lookup returns null; an empty string in configuration is kept
            // as is.
            _callerIdEndpoint = _configuration["ApiSettings:CallerIdEndpoint"]
                ?? "https://cloud-transactionsapi.pos-vendor.example/transactions/v1/integrations/caller-id";

            // Initialize HTTP client
            _httpClient = new HttpClient(new HttpClientHandler());
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Returning here still runs the finally block, where shutdown finds no form or
                // thread and only clears _isRunning.
                if (!_settings.Enabled)
                {
                    _logger.LogInformation("CID service disabled in settings");
                    return;
                }

                _logger.LogInformation("Starting CID hardware service...");

                // Register COM DLLs first
                RegisterComDlls();

                // Start the STA thread
                StartCidHardwareOnStaThread();

                // Wait for initialization to complete with timeout
                if (!_initCompletedEvent.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    // After a timeout the finally block runs shutdown even though the STA thread
                    // has not signalled yet.
                    _logger.LogError("CID hardware initialization timed out");
                    return;
                }

                // Ends when the token is cancelled or when the STA thread reports failure; a
                // cancellation during the delay surfaces as an OperationCanceledException, which
                // the catch below logs.
                while (!stoppingToken.IsCancellationRequested && _isRunning)
                {
                    await Task.Delay(1000, stoppingToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in CID hardware service");
            }
            finally
            {
                // Runs on every exit path: disabled, timed out, failed, or stopped.
                ShutdownCidHardware();
                _logger.LogInformation("CID hardware service stopped");
            }
        }

        private void RegisterComDlls()
        {
            try
            {
                _logger.LogInformation("COM bileşenlerini kaydediyorum...");

                // DLL dosyalarının yolu
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string libFolder = Path.Combine(currentDir, "lib");

                if (!Directory.Exists(libFolder))
                {
                    _logger.LogWarning("Lib klasörü bulunamadı: " + libFolder);
                    // Without the lib folder no registration is attempted, but ExecuteAsync still
                    // goes on to create the control.
                    return;
                }

                string interopDllPath = Path.Combine(libFolder, "Interop.cidv5callerid.dll");
                string axInteropDllPath = Path.Combine(libFolder, "AxInterop.cidv5callerid.dll");

                // Yöntem 1: Doğrudan COM CLI API ile kayıt
                bool registered = RegisterComDll(interopDllPath) && RegisterComDll(axInteropDllPath);

                // Because && short-circuits, a failure on the interop DLL skips the ActiveX DLL,
                // and the regsvr32 fallback then retries both from the start.
                if (!registered)
                {
                    // Yöntem 2: regsvr32 ile kayıt
                    _logger.LogInformation("Programatik kayıt başarısız oldu, regsvr32 ile deniyorum...");
                    registered = RegisterDllWithRegsvr32(interopDllPath) && RegisterDllWithRegsvr32(axInteropDllPath);
                }

                if (registered)
                {
                    _logger.LogInformation("COM bileşenleri başarıyla kaydedildi.");
                }
                else
                {
                    // Failure is only logged; the STA thread is still started, and creating the
                    // control then fails if the classes are unknown.
                    _logger.LogWarning("COM bileşenleri kaydedilemedi. Uygulama çalışmayabilir.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "COM bileşenlerini kaydederken hata oluştu");
            }
        }

        private bool RegisterComDll(string dllPath)
        {
            if (!File.Exists(dllPath))
            {
                _logger.LogWarning("DLL bulunamadı: " + dllPath);
                return false;
            }

            // Starts at zero so the finally block frees the module only when LoadLibrary actually
            // returned a handle.
            IntPtr dllHandle = IntPtr.Zero;
            try
            {
                // DLL'i yükle
                dllHandle = LoadLibrary(dllPath);
                if (dllHandle == IntPtr.Zero)
                {
                    // GetLastWin32Error is meaningful here because the imports declare
                    // SetLastError = true.
                    int errorCode = Marshal.GetLastWin32Error();
                    _logger.LogError($"DLL yüklenemedi: {dllPath}, Hata Kodu: {errorCode}");
                    return false;
                }

                // DllRegisterServer fonksiyonunu al
                IntPtr registerPtr = GetProcAddress(dllHandle, "DllRegisterServer");
                if (registerPtr == IntPtr.Zero)
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    _logger.LogError($"DllRegisterServer fonksiyonu bulunamadı: {dllPath}, Hata Kodu: {errorCode}");
                    return false;
                }

                // Fonksiyonu delegate olarak al
                var registerFunction = Marshal.GetDelegateForFunctionPointer<DllRegisterServerFunction>(registerPtr);

                // DllRegisterServer'ı çağır
                int result = registerFunction();
                // DllRegisterServer returns an HRESULT; any nonzero value is treated as failure,
                // including positive success codes, and it is logged in eight hex digits.
                if (result != 0) // 0 = S_OK
                {
                    _logger.LogError($"DLL kaydı başarısız oldu: {dllPath}, HRESULT: 0x{result:X8}");
                    return false;
                }

                _logger.LogInformation("DLL başarıyla kaydedildi: " + dllPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DLL kaydederken hata: " + dllPath);
                return false;
            }
            finally
            {
                if (dllHandle != IntPtr.Zero)
                {
                    // The module is only needed while DllRegisterServer runs, so it is unloaded on
                    // both success and failure.
                    FreeLibrary(dllHandle);
                }
            }
        }

        private bool RegisterDllWithRegsvr32(string dllPath)
        {
            if (!File.Exists(dllPath))
            {
                _logger.LogWarning("DLL bulunamadı: " + dllPath);
                return false;
            }

            try
            {
                using var process = new Process();
                process.StartInfo.FileName = "regsvr32.exe";
                // Silent mode keeps regsvr32 from showing a result dialog, which would otherwise
                // leave WaitForExit blocked until someone dismissed it.
                process.StartInfo.Arguments = $"/s \"{dllPath}\""; // /s = silent mode
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.Verb = "runas";
                process.Start();
                // Waits with no timeout; exit code 0 is the only value accepted as success.
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    _logger.LogError($"regsvr32 ile kayıt başarısız oldu: {dllPath}, Çıkış Kodu: {process.ExitCode}");
                    return false;
                }

                _logger.LogInformation("DLL regsvr32 ile başarıyla kaydedildi: " + dllPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "regsvr32 ile kayıt sırasında hata: " + dllPath);
                return false;
            }
        }

        private void StartCidHardwareOnStaThread()
        {
            try
            {
                // _isRunning is set before initialization so the polling loop sees true once the
                // event is signalled; if initialization throws, the catch clears it before
                // signalling.
                _staThread = new Thread(() =>
                {
                    try
                    {
                        _isRunning = true;
                        InitializeAxControl();
                        // Signalled before Application.Run so ExecuteAsync can continue while this
                        // thread stays inside the message loop until the form closes.
                        _initCompletedEvent.Set();
                        Application.Run(_hostForm);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in STA thread");
                        _isRunning = false;
                        _initCompletedEvent.Set();
                    }
                });

                // Apartment state must be set before Start; the ActiveX control requires STA.
                _staThread.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the process alive if the join in
                // ShutdownCidHardware times out.
                _staThread.IsBackground = true;
                _staThread.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating STA thread");
                _isRunning = false;
                _initCompletedEvent.Set();
            }
        }

        private void InitializeAxControl()
        {
            try
            {
                // A zero-size, minimized form with no taskbar entry exists only to parent the
                // control and give it a window.
                _hostForm = new Form
                {
                    Width = 0,
                    Height = 0,
                    ShowInTaskbar = false,
                    WindowState = FormWindowState.Minimized
                };

                try
                {
                    _axCidControl = new AxCIDv5();
                    ((System.ComponentModel.ISupportInitialize)_axCidControl).BeginInit();
                    // The control is parented first and then CreateControl makes its window, so
                    // the event subscription and Start work on a live control.
                    _hostForm.Controls.Add(_axCidControl);
                    _axCidControl.CreateControl();

                    _axCidControl.OnCallerID += AxCidControl_OnCallerID;

                    ((System.ComponentModel.ISupportInitialize)_axCidControl).EndInit();
                    // Monitoring starts only after EndInit completes the control's initialization.
                    _axCidControl.Start();
                    _logger.LogInformation("CID monitor started successfully");
                }
                catch (COMException comEx) when (comEx.HResult == -2147221164)
                {
                    // This HRESULT is the one the log labels as class-not-registered; it is logged
                    // separately and rethrown to the outer catch.
                    _logger.LogError(comEx, "COM Class Not Registered error");
                    throw;
                }

                // Showing and then hiding forces the form's window handle to exist, which
                // InvokeRequired and Invoke in ShutdownCidHardware depend on.
                _hostForm.Show();
                _hostForm.Hide();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing AxCIDv5 control");
                // Rethrown so the STA thread's catch clears _isRunning and releases the waiting
                // ExecuteAsync.
                throw;
            }
        }

        private void ShutdownCidHardware()
        {
            try
            {
                _isRunning = false;

                if (_hostForm != null && !_hostForm.IsDisposed)
                {
                    // Called from ExecuteAsync this is true, so Invoke runs cleanup and Close on
                    // the STA thread that owns the control; closing the form ends Application.Run
                    // and lets the thread exit.
                    if (_hostForm.InvokeRequired)
                    {
                        _hostForm.Invoke(new Action(() =>
                        {
                            CleanupResources();
                            _hostForm.Close();
                        }));
                    }
                    else
                    {
                        CleanupResources();
                        _hostForm.Close();
                    }
                }

                if (_staThread != null && _staThread.IsAlive)
                {
                    // Waits at most five seconds; on timeout only a warning is logged and the
                    // background thread is left behind.
                    if (!_staThread.Join(5000))
                    {
                        _logger.LogWarning("STA thread did not terminate gracefully");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error shutting down CID hardware");
            }
        }

        private void CleanupResources()
        {
            try
            {
                if (_axCidControl != null)
                {
                    // Unsubscribing before Dispose stops events reaching the handler during
                    // teardown; nulling the field makes a second call do nothing.
                    _axCidControl.OnCallerID -= AxCidControl_OnCallerID;
                    ((System.ComponentModel.ISupportInitialize)_axCidControl).BeginInit();
                    _axCidControl.Dispose();
                    ((System.ComponentModel.ISupportInitialize)_axCidControl).EndInit();
                    _axCidControl = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing CID control");
            }
        }

        /// <summary>
        /// An async void handler has no caller to observe exceptions, so every step is wrapped in
        /// try/catch.
        /// </summary>
        private async void AxCidControl_OnCallerID(object sender, ICIDv5Events_OnCallerIDEvent e)
        {
            try
            {
                // A null or empty number causes no broadcast and no OnCallerDetected event.
                string phoneNumber = e.phoneNumber;
                _logger.LogInformation(e.ToString());
                // Valid phone number
                if (!string.IsNullOrEmpty(phoneNumber))
                {
                    try
                    {
                        // This JSON goes only to the log; the SignalR payload is a separate object
                        // with its own DateTime.Now reading, so the two times can differ. HH is
                        // 24-hour, so a call at 2:05:09 PM reads 14:05:09.
                        var requestData = new
                        {
                            CallTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            PhoneNumber = phoneNumber
                        };

                        var json = System.Text.Json.JsonSerializer.Serialize(requestData);
                        _logger.LogInformation($"Sending caller ID data to API: {json}");

                        // Broadcasts to every connected client of the hub under the method name
                        // callerIdHub.
                        await _hubContext.Clients.All.SendAsync("callerIdHub", 
                            new
                            {
                                PhoneNumber = phoneNumber,
                                CallTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            });


                        _logger.LogInformation($"SignalR üzerinden bildirim gönderildi: {phoneNumber}");
                    }
                    catch (Exception apiEx)
                    {
                        // A broadcast failure is only logged; ProcessCallerID below still runs.
                        _logger.LogError(apiEx, "Error sending caller ID data to API");
                    }

                    ProcessCallerID(phoneNumber);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AxCidControl_OnCallerID");
            }
        }

        private void ProcessCallerID(string phoneNumber)
        {
            try
            {
                _logger.LogInformation("Caller detected: " + phoneNumber);

                // Raised on the STA thread with CallTime as a local DateTime; an exception from a
                // subscriber is caught and logged here.
                OnCallerDetected?.Invoke(this, new CallerIdData
                {
                    PhoneNumber = phoneNumber,
                    CallTime = DateTime.Now,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing caller ID");
            }
        }

        // DllRegisterServer için delegate tanımı
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllRegisterServerFunction();
    }

    /// <summary>
    /// Payload passed to OnCallerDetected subscribers.
    /// </summary>
    public class CallerIdData
    {
        public string PhoneNumber { get; set; }
        public DateTime CallTime { get; set; }
    }

    /// <summary>
    /// Bound from the CallerIdSettings configuration section in Program.cs.
    /// </summary>
    public class CallerIdSettings
    {
        /// <summary>
        /// Defaults to true, so the service runs when the configuration key is missing.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string LogPath { get; set; } = @"C:\Logs";
    }
}
