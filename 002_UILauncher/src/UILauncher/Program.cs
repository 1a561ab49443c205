/*
 * Entry point. It shows a splash window on its own STA thread with its own dispatcher while
 * Velopack's startup handling runs. It then closes that splash, shuts down its dispatcher, and
 * runs the WPF App on the main thread.
 */
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using Velopack;

namespace UILauncher
{
    public class Program
    {
        private static SplashWindow? _splashWindow;
        private static Dispatcher? _splashDispatcher;
        private static TaskCompletionSource<bool> _splashReadyTcs = new();
        [STAThread]
        public static void Main(string[] args)
        {
            Thread splashThread = new Thread(() =>
            {
                // The splash thread's dispatcher is stored so the main thread can later close the
                // splash on the thread that owns it.
                _splashDispatcher = Dispatcher.CurrentDispatcher;
                _splashWindow = new SplashWindow();
                _splashWindow.Show();
                _splashReadyTcs.SetResult(true);
                Dispatcher.Run(); // keep UI thread alive
            });
            splashThread.SetApartmentState(ApartmentState.STA);
            splashThread.IsBackground = true;
            splashThread.Start();

            // Blocks the main thread until the splash window has been shown.
            _splashReadyTcs.Task.Wait();

            try
            {
                var baseDir = AppContext.BaseDirectory;
                var tempFolder = Path.Combine(baseDir, "updates");
                Directory.CreateDirectory(tempFolder);
                // Redirects TEMP and TMP to an updates folder under the application, so temp-path
                // lookups later in this process use that folder.
                Environment.SetEnvironmentVariable("TEMP", tempFolder);
                Environment.SetEnvironmentVariable("TMP", tempFolder);
                // Velopack's startup handling runs here, before any application window is created.
                VelopackApp.Build().Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi cập nhật hoặc khởi chạy: {ex}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Closing and dispatcher shutdown are sent to the splash thread, because only that
                // thread may touch the window.
                if (_splashDispatcher != null && !_splashDispatcher.HasShutdownStarted)
                {
                    _splashDispatcher.Invoke(() =>
                    {
                        _splashWindow?.Close();
                        Dispatcher.CurrentDispatcher.InvokeShutdown();
                    });
                }
            }

            var app = new App();
            app.Run();
        }
    }
}
