/*
 * Hosts the local web backend inside a WebView2 window. StartWebApp runs in a fixed order: a
 * health check against the remote API (through the proxy mode set in appsettings.json), a check
 * that the port is free, starting the backend executable, polling its Ready endpoint, and then
 * pointing the WebView at it. Loading and network-error overlays show progress, and the retry
 * button runs the whole sequence again. On closing, a stop request is queued to the backend, and
 * OnClosed kills the started process tree. `_webProcess` and `port` are shared by all of these
 * steps.
 */
using RALRAREX;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
namespace MyWpfLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only when this window started the backend itself; it stays null if startup stopped
        /// early, so OnClosed kills nothing.
        /// </summary>
        private Process? _webProcess;
        const int WM_NCHITTEST = 0x0084;
        const int HTCLIENT = 1;
        const int HTCAPTION = 2;
        const int HTLEFT = 10;
        const int HTRIGHT = 11;
        const int HTTOP = 12;
        const int HTTOPLEFT = 13;
        const int HTTOPRIGHT = 14;
        const int HTBOTTOM = 15;
        const int HTBOTTOMLEFT = 16;
        const int HTBOTTOMRIGHT = 17;
        /// <summary>
        /// The same port is used for the port check, the readiness probe, the WebView address and
        /// the stop request.
        /// </summary>
        int port = Convertor.ToNumber(Common.GetSettingWithDefault("WebPort", "", false), 5000);
        private bool _isForceClosing = false;
        public MainWindow()
        {
            InitializeComponent();
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";
            var windowTitle = Common.GetSettingWithDefault("AppTitle", "KÝ SỐ TORNERIA", false);
            this.Title = windowTitle + " v" + version;
            StartWebApp();
        }
        /// <summary>
        /// This is async void, so every failure must be handled here: exceptions become a message
        /// box, and the finally block hides the loading overlay on every exit path, including the
        /// early returns.
        /// </summary>
        private async void StartWebApp()
        {
            ShowLoadingUI("");
            try
            {
                var config = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .Build();
                string? baseUrl = config.GetSection("ApiSettings").GetValue<string>("BaseUrl") ?? "https://notify-api.example/api/";
                // Returns false on any exception, a non-success status or the 2-second timeout. In
                // that case the network-error overlay stays up until the user retries.
                bool hasConnection = await HasIntranetConnectionAsync(baseUrl + "Common/Health", config);
                if (!hasConnection)
                {
                    ShowNetworkErrorUI();
                    return;
                }
                // Check port
                if (WebPortChecker.IsPortInUse(port))
                {
                    // If a backend already listens on the port, the launcher neither starts a
                    // second copy nor navigates the WebView. Any other owner of the port is
                    // reported as an error.
                    if (WebPortChecker.IsPortUsedByBackEnd(port))
                    {
#pragma warning disable 4014
                        Task.Run(() => MessageBox.Show($"Port {port} đã được sử dụng bởi BackEnd.exe.\nKhông khởi động lại.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information));
#pragma warning restore
                        return;
                    }
                    else
                    {
                        MessageBox.Show($"Port {port} đang bị chiếm bởi tiến trình khác.\nVui lòng giải phóng port.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                string exeFileName = Common.GetSettingWithDefault("AppMode", "ALVOVIA", false);
                // The backend executable is named by the AppMode setting and must sit in the
                // application base folder; with an AppMode of "ALVOVIA" it is ALVOVIA.exe.
                string serverExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{exeFileName}.exe");
                _webProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = serverExePath,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    }
                };
                _webProcess.Start();
                // Waits up to 60 seconds for the Ready endpoint before the WebView is created, so
                // the browser never loads a page that is not listening yet.
                bool isReady = await WaitUntilWebAppReadyAsync(port);
                if (!isReady)
                {
                    MessageBox.Show("Backend không khởi động đúng cách. Vui lòng khởi động lại ứng dụng.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                await InitWebView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khởi động backend: " + ex.Message);
            }
            finally
            {
                HideLoadingUI();
            }
        }
        private void ShowNetworkErrorUI()
        {
            NetworkErrorOverlay.Visibility = Visibility.Visible;
        }
        private void HideNetworkErrorUI()
        {
            NetworkErrorOverlay.Visibility = Visibility.Collapsed;
        }
        private void RetryNetworkCheck_Click(object sender, RoutedEventArgs e)
        {
            HideNetworkErrorUI();
            // Runs the full startup sequence again, including the port check. If an earlier
            // attempt already started the backend, the port now counts as used by it.
            StartWebApp(); // Gọi lại kiểm tra
        }
        /// <summary>
        /// Uses the Custom mode only when Address is set; with an empty address, or with Mode
        /// missing or None, the request goes out directly with no proxy. Credentials are attached
        /// only when both username and password are present.
        /// </summary>
        public static async Task<bool> HasIntranetConnectionAsync(string testUrl, IConfiguration config)
        {
            try
            {
                var proxySection = config.GetSection("ProxySettings");

                string proxyType = proxySection.GetValue<string>("Mode") ?? "None";
                var handler = new HttpClientHandler
                {
                    UseProxy = false
                };
                if (proxyType.Equals("Custom", StringComparison.OrdinalIgnoreCase))
                {
                    string? address = proxySection["Address"];
                    string? username = proxySection["Username"];
                    string? password = proxySection["Password"];
                    if (!string.IsNullOrEmpty(address))
                    {
                        // The second argument makes requests to local addresses bypass the proxy.
                        var proxy = new WebProxy(address, true);
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            proxy.Credentials = new NetworkCredential(username, password);
                        }
                        handler.Proxy = proxy;
                        handler.UseProxy = true;
                        handler.UseDefaultCredentials = false;
                    }
                }
                else if (proxyType.Equals("System", StringComparison.OrdinalIgnoreCase))
                {
                    // The System mode uses the process-wide default proxy with the current Windows
                    // credentials, and falls back to a direct connection when there is none.
                    handler.Proxy = WebRequest.DefaultWebProxy;
                    handler.UseProxy = handler.Proxy != null;
                    handler.UseDefaultCredentials = true;
                }
                // The short 2-second timeout keeps startup from stalling on an unreachable server;
                // the timeout throws and so ends up as false.
                using var httpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(2)
                };
                var response = await httpClient.GetAsync(testUrl);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Polls every 500 ms until a success status arrives or timeoutSeconds have passed. With
        /// requests that fail quickly, 60 seconds allows about 120 attempts. Connection errors are
        /// expected while the backend is still starting, so they are swallowed.
        /// </summary>
        private async Task<bool> WaitUntilWebAppReadyAsync(int port, int timeoutSeconds = 60)
        {
            using var httpClient = new HttpClient();
            var startTime = DateTime.UtcNow;
            string url = $"http://localhost:{port}/Account/Ready";
            while ((DateTime.UtcNow - startTime).TotalSeconds < timeoutSeconds)
            {
                try
                {
                    var response = await httpClient.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
                catch
                {
                }
                await Task.Delay(500);
            }
            return false;
        }
        /// <summary>
        /// Asks the backend to shut itself down over HTTP; failures are only written to the
        /// console.
        /// </summary>
        private async Task StopWebAppAsync()
        {
            try
            {
                string url = $"http://localhost:{port}/Account/Stop?access_token=YOUR_ACCESS_TOKEN";
                using (var client = new HttpClient())
                    await client.GetAsync(url);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error StopWebAppAsync: " + ex.Message);
            }
        }
        /// <summary>
        /// The CoreWebView2 runtime must finish initializing before Source is set.
        /// </summary>
        private async Task InitWebView()
        {
            await webView.EnsureCoreWebView2Async();
            string url = $"http://localhost:{port}";
            webView.Source = new Uri(url);
        }
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // The backend is asked to stop first, whether this launcher started it or found it
                // running; Task.Run keeps the wait off the UI thread's context.
                Task.Run(StopWebAppAsync).Wait();
                if (_webProcess != null && !_webProcess.HasExited)
                {
                    // Passing true kills the backend's child processes too; WaitForExit blocks
                    // until the main process has ended, before it is disposed.
                    _webProcess.Kill(true); // Kill cả process tree
                    _webProcess.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error OnClosed: " + ex.Message);
            }
            finally
            {
                _webProcess?.Dispose();
                _webProcess = null;
            }
            base.OnClosed(e);
        }
        /// <summary>
        /// Closing is not cancelled, so OnClosed still runs and sends the stop request itself. The
        /// overlay change and this stop request are queued at Background priority and run only
        /// once the dispatcher reaches that work.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                ShowLoadingUI("Đang dừng ứng dụng...");
                await StopWebAppAsync();
            }), DispatcherPriority.Background);
        }
        private void ShowLoadingUI(string message = "")
        {
            // An empty message keeps the text already shown, which is the XAML default on first
            // start.
            if (!Common.IsEmpty(message))
                LoadingText.Text = message;
            LoadingOverlay.Visibility = Visibility.Visible;
        }
        private void HideLoadingUI()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
        #region Click Move MainWindow
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
        }
        /// <summary>
        /// Answers every WM_NCHITTEST with HTCLIENT, so Windows sees every point of the window as
        /// client area. All other messages pass through with handled left false.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST)
            {
                handled = true;
                return new IntPtr(HTCLIENT);
            }
            return IntPtr.Zero;
        }
        #endregion
    }
}
