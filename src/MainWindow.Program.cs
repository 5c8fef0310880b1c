/*
 * Starts the application: Main makes the process DPI-aware, admits one instance per session
 * through a named mutex, deletes a leftover KINETIC.old.exe, installs a crash logger, then shows
 * MainWindow and runs WPF until that window closes. The MainWindow part refreshes the account
 * avatar: cached bytes are shown first, then the profile and image are fetched, and results are
 * dropped if the session changed during an await.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Windows.Documents;
using SdPoint = System.Drawing.Point;
using SdSize = System.Drawing.Size;
using SdBitmap = System.Drawing.Bitmap;
using SdImage = System.Drawing.Image;
using SdFont = System.Drawing.Font;
using SdPen = System.Drawing.Pen;
using SdBrush = System.Drawing.Brush;
using SdSolidBrush = System.Drawing.SolidBrush;
using SdGraphics = System.Drawing.Graphics;
using SdRect = System.Drawing.Rectangle;

namespace KineticApp
{
    public partial class MainWindow : Window
    {
        /// <summary>Refreshes the account avatar from the local cache, then from the online profile.</summary>
        private async void RefreshAvatar(bool forceHydrate = false)
        {
            // This method is async void, so this catch is all that keeps its exceptions from
            // reaching the dispatcher's unhandled-exception handler.
            try
            {
                // The session is captured once so that comparing it with _session after each await
                // shows whether the account changed.
                var session = _session;
                if (session == null) return;

                // The cached image is applied before any network work, on the calling thread,
                // because no await has run yet.
                var cachedBytes = AuthManager.LoadCachedAvatarBytes();
                if (cachedBytes != null)
                {
                    var cachedBmp = DecodeAvatarBitmap(cachedBytes);
                    if (cachedBmp != null)
                        ApplyAvatarBitmap(cachedBmp);
                }

                // Hydration runs when forced or when the session has no avatar URL; the URL is
                // checked again afterwards.
                if (forceHydrate || string.IsNullOrEmpty(session.AvatarUrl))
                {
                    var hydrated = await AuthManager.HydrateProfileFromSupabaseAsync(session);
                    if (_session != session) return; // Account changed while request was in flight.
                    if (hydrated) Dispatcher.Invoke(UpdateAccountPillVisual);
                }

                // With still no URL, null is passed to ApplyAvatarBitmap, replacing any cached
                // image applied above.
                if (string.IsNullOrEmpty(session.AvatarUrl))
                {
                    Dispatcher.Invoke(() => ApplyAvatarBitmap(null));
                    return;
                }

                var bytes = await AuthManager.DownloadAvatarBytesAsync(session.AvatarUrl);
                // After the download, a stale session, a null download or undecodable bytes all
                // leave the current image as it is.
                if (_session != session) return;
                if (bytes == null) return;

                var bmp = DecodeAvatarBitmap(bytes);
                if (bmp == null) return;
                Dispatcher.Invoke(() => ApplyAvatarBitmap(bmp));
            }
            catch
            {
                // Keep the last known account placeholder when refresh fails.
            }
        }
    }

    public static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static void EnableCrispDpiAwareness()
        {
            // A false result or an exception, such as a missing entry point on older Windows,
            // moves on to the next API.
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }
            // This step returns whatever the call's return code says; only an exception falls
            // through to SetProcessDPIAware.
            try { SetProcessDpiAwareness(2); return; } catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        /// <summary>
        /// Appends each unhandled dispatcher exception, timestamped, to crash.log, creating the
        /// data directory first; any logging error is swallowed.
        /// </summary>
        private static DispatcherUnhandledExceptionEventHandler OnUnhandled = (s, e) => {
            try {
                Directory.CreateDirectory(BackupStore.DataDir);
                File.AppendAllText(Path.Combine(BackupStore.DataDir, "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\r\n---\r\n");
            } catch { }
            // Marking it handled keeps the application running.
            e.Handled = true;
        };

        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before any WPF type initialises. GDI glyph metrics are
            // size-dependent, so a font created BEFORE DPI awareness is fixed
            // measures at the system bitmap scale: upscaling that makes it blurry,
            // downscaling it overflows its layout slot. A DPI-unaware launcher
            // leaves the process in that state.
            EnableCrispDpiAwareness();

            bool createdNew;
            // The mutex is held until Main returns after app.Run, so a second launch in the same
            // session gets createdNew false and exits.
            using (new Mutex(true, @"Local\KINETIC_SingleInstance_v2", out createdNew))
            {
                if (!createdNew) return;
                try
                {
                    var oldExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KINETIC.old.exe");
                    if (File.Exists(oldExe)) File.Delete(oldExe);
                }
                catch { }
                var app = new Application();
                app.DispatcherUnhandledException += OnUnhandled;
                // Closing the main window ends app.Run, and the using block then releases the
                // mutex.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                var win = new MainWindow();
                // The RunOnce entry the system repair registers starts the program with this
                // argument after a reboot.
                win.ResumeSfcRepair = args != null && args.Contains("--resume-sfc-repair");
                app.MainWindow = win;
                win.Show();
                app.Run();
            }
        }
    }

    // ─── Data model ───────────────────────────────────────────────────────────
    public enum TweakCategory { Windows, PowerCpu, GpuDisplay, Network, InputAudio }

    public enum ActionStyle { Primary, Ghost, Danger }
}
