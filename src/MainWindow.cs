/*
 * Checks whether an Android device reachable through a bundled adb.exe is connected and
 * authorised, then reads its build display ID and maps it to a label through a fixed dictionary.
 * The constructor and each refresh click call RefreshStatus. RefreshStatus puts both labels into a
 * grey scanning state, yields briefly, then runs GetAdbData on a thread-pool thread. GetAdbData
 * checks that the adb files sit next to the executable, runs "adb devices", inspects the first
 * device line and runs getprop, with every adb call going through RunAdbCmd. The returned (State,
 * Message) pair sets the badge text and a colour scheme chosen by exact comparison of State.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace m36_check
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keys are matched with the default ordinal, case-sensitive comparer against the trimmed
        /// getprop output, so a build ID must match exactly; a miss yields the unrecognised state
        /// that shows the raw ID.
        /// </summary>
        private readonly Dictionary<string, string> BUILD_MESSAGES = new Dictionary<string, string>
        {
            // קובוט (Cubot)
            { "CUBOT_KINGKONG_MINI_4_F051C_V19_20260205", "מכשיר קובוט (Cubot)" },
            
            // M36 Plus
            { "R02_62_4_32_4.02inch_M417B_F_20250928", "M36 Plus" },
            
            // M36 OTG V3
            { "R02_62_3_16_4.1inch_M412_F_20250812", "M36 OTG V3" },
            
            { "R02_62_3_16_4.1inch_M412_F_20240710", "M36 (ללא OTG)" }
        };

        /// <summary>
        /// Every resource and adb dependency is resolved against this directory, and adb also runs
        /// with it as working directory.
        /// </summary>
        private readonly string exeDir = AppContext.BaseDirectory;

        public MainWindow()
        {
            // Set proper taskbar grouping for Windows 10/11
            try
            {
                // The returned HRESULT is discarded and any exception from the native call is
                // swallowed, so a failure here only affects taskbar grouping.
                _ = SetCurrentProcessExplicitAppUserModelID("brareria.m36checker.v4");
            }
            catch { }

            // Must run before BadgeLabel and InfoLabel are touched below.
            InitializeComponent();
            
            // Load logo icon if exists
            string iconPath = ResourcePath("logo.ico");
            if (File.Exists(iconPath))
            {
                try
                {
                    // If the file exists but cannot be loaded as an image, the exception is
                    // swallowed and the default icon stays.
                    Icon = new BitmapImage(new Uri(iconPath));
                }
                catch { }
            }

            // Initial state before checking
            BadgeLabel.Content = "סורק...";
            InfoLabel.Text = "ממתין...";
            
            // Run initial scan
            _ = RefreshStatus();
        }

        /// <summary>
        /// Helper to construct path for relative resource files.
        /// </summary>
        private string ResourcePath(string relativePath)
        {
            // Path.Combine returns relativePath unchanged if it is rooted.
            return Path.Combine(exeDir, relativePath);
        }

        /// <summary>
        /// Checks if required ADB dependencies are present.
        /// </summary>
        private string[] VerifyAdbFiles()
        {
            // All three must be present; missing ones are reported by name in this order.
            string[] requiredFiles = { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" };
            List<string> missingFiles = new List<string>();

            foreach (string file in requiredFiles)
            {
                if (!File.Exists(ResourcePath(file)))
                {
                    missingFiles.Add(file);
                }
            }

            // An empty array means nothing is missing, which GetAdbData tests by Length.
            return missingFiles.ToArray();
        }

        /// <summary>
        /// Executes ADB synchronously, completely hiding the console window.
        /// </summary>
        private string RunAdbCmd(string[] args)
        {
            string adbExePath = ResourcePath("adb.exe");
            if (!File.Exists(adbExePath))
            {
                // Empty output is the single failure signal; missing exe, timeout and exceptions
                // all map to it.
                return string.Empty;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = adbExePath,
                    Arguments = string.Join(" ", args),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = exeDir
                };

                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Reading stdout asynchronously before waiting keeps the pipe drained while
                    // adb runs, so a full buffer cannot stall the process until the timeout.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    
                    // 5 second timeout
                    if (!process.WaitForExit(5000))
                    {
                        // On timeout the process is killed, ignoring errors, and the caller sees
                        // the same empty result as any other failure.
                        try { process.Kill(); } catch { }
                        return string.Empty;
                    }

                    // Blocks until the read task holds the whole stdout text; an exception from it
                    // lands in the catch below.
                    return outputTask.Result;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Performs ADB device discovery and identification.
        /// </summary>
        private (string State, string Message) GetAdbData()
        {
            string[] missingFiles = VerifyAdbFiles();
            if (missingFiles.Length > 0)
            {
                // Missing dependencies short-circuit before any adb process is started.
                return ("שגיאה", "חסרים קבצי מערכת:\n" + string.Join(", ", missingFiles));
            }

            string devicesOutput = RunAdbCmd(new[] { "devices" });
            // Requiring the header line separates a working adb from empty or error output.
            if (string.IsNullOrEmpty(devicesOutput) || !devicesOutput.ToLower().Contains("list of devices attached"))
            {
                return ("שגיאה", "לא ניתן לתקשר עם ADB\nנסה להפעיל כמנהל");
            }

            string[] lines = devicesOutput.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length <= 1)
            {
                // Only the header present means no device is listed.
                return ("מנותק", "נא לחבר נגן למחשב\nוודא שהכבל תקין");
            }

            // Only the first listed device is examined; any others are ignored.
            string deviceLine = lines[1];
            if (deviceLine.ToLower().Contains("unauthorized"))
            {
                return ("ממתין לאישור", "אשר את הודעת ה-USB בנגן\n(סמן 'אפשר תמיד')");
            }

            if (!deviceLine.ToLower().Contains("device"))
            {
                // Reached for lines such as "SERIAL\toffline"; a ready device line reads
                // "SERIAL\tdevice".
                return ("מנותק", "המכשיר מחובר אך לא מזוהה");
            }

            // Get Build ID
            string buildOutput = RunAdbCmd(new[] { "shell", "getprop", "ro.build.display.id" }).Trim();
            if (string.IsNullOrEmpty(buildOutput))
            {
                // Empty here means adb failed, timed out or printed nothing for the property.
                return ("שגיאה", "המכשיר מחובר אך לא ניתן\nלקרוא נתוני מערכת");
            }

            // Check dictionary
            if (BUILD_MESSAGES.TryGetValue(buildOutput, out string? message))
            {
                return ("זוהה", message);
            }

            // For an unlisted build the raw ID appears after "Build: ".
            return ("לא מוכר", "דגם לא ברשימה\nBuild: " + buildOutput);
        }

        /// <summary>
        /// Button handler for manual refresh.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Awaiting here keeps the continuation on the UI thread, where RefreshStatus writes
            // the labels.
            await RefreshStatus();
        }

        /// <summary>
        /// Scans device connection status and updates UI.
        /// </summary>
        private async Task RefreshStatus()
        {
            // Set scanning state
            InfoLabel.Text = "בודק חיבור...";
            BadgeLabel.Content = "סורק...";
            // BrushConverter parses the hex colour into a brush; the ! only silences the nullable
            // warning. These greys match the fallback branch below.
            BadgeLabel.Background = (Brush)new BrushConverter().ConvertFromString("#f0f2f5")!;
            BadgeLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#7f8c8d")!;
            InfoLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#34495e")!;

            // Await 50ms so UI updates
            await Task.Delay(50);

            // Run blocking ADB calls in background thread
            var result = await Task.Run(() => GetAdbData());

            // Update UI on main thread
            BadgeLabel.Content = result.State.ToUpper();
            // ToUpper on the line above changes only Latin letters, so the Hebrew state strings
            // pass unchanged and still compare equal below.
            InfoLabel.Text = result.Message;

            // These comparisons must match the literals GetAdbData returns exactly; any other
            // state takes the grey branch.
            if (result.State == "זוהה")
            {
                BadgeLabel.Background = (Brush)new BrushConverter().ConvertFromString("#E8F5E9")!;
                BadgeLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#2E7D32")!;
                InfoLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#2E7D32")!;
            }
            else if (result.State == "שגיאה")
            {
                // Error state: red badge and red message text.
                BadgeLabel.Background = (Brush)new BrushConverter().ConvertFromString("#FFEBEE")!;
                BadgeLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#C62828")!;
                InfoLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#C62828")!;
            }
            else if (result.State == "ממתין לאישור")
            {
                // Awaiting-authorisation state: orange badge, but the message keeps the default
                // dark text.
                BadgeLabel.Background = (Brush)new BrushConverter().ConvertFromString("#FFF3E0")!;
                BadgeLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF6C00")!;
                InfoLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#34495e")!;
            }
            else
            {
                // Covers the disconnected and unrecognised-model states, reusing the scanning
                // colours.
                BadgeLabel.Background = (Brush)new BrushConverter().ConvertFromString("#f0f2f5")!;
                BadgeLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#7f8c8d")!;
                InfoLabel.Foreground = (Brush)new BrushConverter().ConvertFromString("#34495e")!;
            }
        }

        /// <summary>
        /// Button handler for closing the application.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the only window ends the app under WPF's default shutdown mode.
            Close();
        }

        /// <summary>
        /// Marshals AppID as a UTF-16 string and returns an HRESULT, which the constructor ignores.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);
    }
}
