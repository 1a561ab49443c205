/*
 * Manages application startup. It allows a single instance per AppMode through a named mutex,
 * shows a splash window, and checks for an update with Velopack. If an update is applied, it shuts
 * down so Velopack can restart the app. Otherwise it opens MainWindow sized for the current DPI.
 * Every update-check step is written to a timestamped log file, and any update failure falls back
 * to the installed version. The mutex taken at startup is released on exit.
 */
using RALRAREX;
using System.IO;
using System.Threading;
using System.Windows;
using System.Linq;
using Velopack;
using Velopack.Sources;
namespace UILauncher
{
    public class App : Application
    {
        /// <summary>
        /// Holds ownership of the instance mutex; it stays null when another instance already owned
        /// it, so OnExit releases nothing.
        /// </summary>
        private static Mutex? _appMutex;
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Prevent multiple instances
            if (!EnsureSingleInstance())
            {
                MessageBox.Show("Ứng dụng đã được mở!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Show loading screen
            var splash = new SplashWindow();
            splash.Show();

            try
            {
                // Returning true means Shutdown has already been requested, so no main window is
                // created.
                if (await TryUpdateAndRestartAsync())
                {
                    return; // Sẽ thoát app và Velopack sẽ restart handling
                }

                // If no update applied, create main window and show it as main window
                var mainWindow = new MyWpfLauncher.MainWindow();

                ConfigureDpiScaling(mainWindow);

                this.MainWindow = mainWindow;
                mainWindow.Show();
                // ensure on top then release
                mainWindow.Topmost = true;
                mainWindow.Activate();
                mainWindow.Topmost = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Đã xảy ra lỗi khi khởi động ứng dụng:\n{ex.Message}",
                    "Lỗi khởi động",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Đóng splash luôn
                splash.Close();
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // Giải phóng mutex khi thoát
            _appMutex?.ReleaseMutex();
            _appMutex?.Dispose();
            base.OnExit(e);
        }
        private static bool EnsureSingleInstance()
        {
            // Create unique mutex for application
            string appMode = Common.GetSettingWithDefault("AppMode", "ALVOVIA", false);
            string mutexName = "h2qsolution." + appMode.ToLower() + "appkyso" + ".version.1.0";
            // Requesting initial ownership succeeds only when the mutex is new. An existing mutex
            // means another instance with the same AppMode is running, so the handle is discarded
            // and startup is refused.
            _appMutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                _appMutex.Dispose();
                _appMutex = null;
            }
            return createdNew;
        }
        /// <summary>
        /// Returns true only after ApplyUpdatesAndRestart has been called and Shutdown requested. A
        /// missing update, or a failed check, download or apply, returns false and normal startup
        /// continues. Each failure except a missing update is shown to the user.
        /// </summary>
        private static async Task<bool> TryUpdateAndRestartAsync()
        {
            var updateUrl = Common.GetSettingWithDefault("UpdateAppUrl", "https://media.example/appkyso", false);

            // write diagnostic log to startup folder early
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs_velopack");
            try
            {
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
            }
            catch (Exception)
            {
                // If the base folder is not writable, logs go under the user's local application
                // data instead. A failure here is not caught and ends in OnStartup's error
                // message.
                logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torneria_appkyso", "logs");
                Directory.CreateDirectory(logDir);
            }

            var logFile = Path.Combine(logDir, $"update_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            try
            {
                Log("Starting update check. TempPath=" + Path.GetTempPath() + ", AppBase=" + AppDomain.CurrentDomain.BaseDirectory);

                // quick write check: temp folder and staging folder
                var staging = AppDomain.CurrentDomain.BaseDirectory;
                var tempParent = Path.GetTempPath();
                // The write test only records in the log whether the temp folder and the
                // application folder are writable; a failed write does not stop the update.
                foreach (var p in new[] { tempParent, staging })
                {
                    try
                    {
                        Log("Checking write on: " + p);
                        var testFile = Path.Combine(p, "__write_test_" + Guid.NewGuid() + ".tmp");
                        File.WriteAllText(testFile, "test");
                        File.Delete(testFile);
                        Log("Write OK: " + p);
                    }
                    catch (Exception we)
                    {
                        Log($"Write FAILED for {p}: {we.GetType().Name} {we.Message}");
                    }
                }
                var manager = new UpdateManager(updateUrl);
                Log("Created UpdateManager.");
                UpdateInfo? update;
                try
                {
                    update = await manager.CheckForUpdatesAsync();
                    Log("CheckForUpdatesAsync returned: " + (update == null ? "null" : "has update"));
                }
                catch (Exception ex)
                {
                    Log("CheckForUpdatesAsync failed: " + ex.ToString());
                    MessageBox.Show("Lỗi khi kiểm tra cập nhật:\n" + ex.Message,
                        "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // A null result means the installed version is current.
                if (update == null)
                {
                    return false;
                }

                try
                {
                    Log("Start DownloadUpdatesAsync");
                    await manager.DownloadUpdatesAsync(update);
                    Log("DownloadUpdatesAsync OK");
                }
                catch (Exception dex)
                {
                    Log("DownloadUpdatesAsync failed: " + dex.ToString());
                    MessageBox.Show("Lỗi khi tải bản cập nhật:\n" + dex.Message,
                        "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                try
                {
                    Log("Applying updates");
                    manager.ApplyUpdatesAndRestart(update);
                    Log("ApplyUpdatesAndRestart called");
                    // Shutdown lets the update apply and restart the app; true tells OnStartup not
                    // to open the main window.
                    Current.Shutdown();
                    return true;
                }
                catch (Exception aex)
                {
                    Log("ApplyUpdatesAndRestart failed: " + aex.ToString());
                    MessageBox.Show("Lỗi khi áp dụng cập nhật, ứng dụng sẽ chạy phiên bản hiện tại!\n\n" + aex.Message + "\n" + aex.ToString(),
                        "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Log error but continue with normal startup
                try { File.AppendAllText(logFile, ex.ToString()); } catch { }
                MessageBox.Show("Lỗi cập nhật, ứng dụng sẽ chạy phiên bản hiện tại!\n\n " + ex.Message,
                        "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Appends one ISO-8601 timestamped line per call to the file chosen above, and can
            // throw if that file is not writable.
            void Log(string s)
            {
                File.AppendAllText(logFile, $"[{DateTime.Now:O}] {s}{Environment.NewLine}");
            }
        }
        /// <summary>
        /// Closes a copy of the window list on the UI thread, so closing a window does not change
        /// the collection being looped over. The 300 ms delay then gives the windows time to finish
        /// closing.
        /// </summary>
        private static async Task CloseAllWindowsAndWaitAsync()
        {
            // Close all windows on UI thread
            await App.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (Window w in Application.Current.Windows.OfType<Window>().ToList())
                {
                    try { w.Close(); } catch { }
                }
            });

            // Tiny yield to ensure windows closed
            await Task.Delay(300);
        }
        /// <summary>
        /// Cấu hình DPI scaling cho ứng dụng
        /// </summary>
        private static void ConfigureDpiScaling(Window mainWindow)
        {
            var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
            double scaleX = dpiScale.DpiScaleX;
            // Divides fixed pixel sizes by the horizontal DPI scale, so the window covers about
            // 1720×940 physical pixels. At 150% scaling, scaleX is 1.5, giving 1146.7×626.7 DIPs.
            // Height uses the horizontal scale as well.
            mainWindow.Height = 940 / scaleX;
            mainWindow.Width = 1720 / scaleX;
        }
    }
}
