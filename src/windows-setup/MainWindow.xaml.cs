/*
 * Runs a per-user install from one window: it checks that the WebView2 runtime is present, lets
 * the user pick a folder, unpacks a zip embedded in this assembly into it, writes shortcuts and
 * records an uninstall entry under the current user's registry hive. Install_Click is the single
 * path that runs these steps in order. Only extraction runs on a worker thread, and its progress
 * reaches the UI through an IProgress callback. The _busy flag blocks closing, changing folder and
 * re-entry during an install. _installDir is normalised before extraction, shortcuts, registration
 * and launch all read it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SeraSetup;

public partial class MainWindow : Window
{
    /// <summary>
    /// One progress update: Percent drives both the bar and the percent label, Status the line
    /// beneath them, on a 0 to 100 scale.
    /// </summary>
    private readonly record struct InstallProgress(int Percent, string Status);

    /// <summary>
    /// True only while an install runs; Close_Click, Change_Click and Install_Click return early
    /// while it is set.
    /// </summary>
    private bool _busy;
    private bool _installed;
    /// <summary>
    /// Set once the app has been started, so Launch_Click then only closes the window.
    /// </summary>
    private bool _launched;
    /// <summary>
    /// Result of the last prerequisite probe; it gates both the Install button and Install_Click.
    /// </summary>
    private bool _webView2Installed;
    private string _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SeraBrowser");

    public MainWindow()
    {
        InitializeComponent();
        PathText.Text = _installDir;
        // Both branches report ready because the window is already running on some .NET runtime;
        // only the label differs for major version 8.
        RuntimePill.Text = Environment.Version.Major == 8 ? ".NET 8 ready" : "Runtime ready";
        CheckPrereqs();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // DragMove throws if the left button is no longer down when it runs, so that exception is
        // ignored.
        try { DragMove(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Close();
    }

    private void DoneClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Starts the picker at the current folder; a cancelled dialog leaves _installDir
        // unchanged.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose where SeraBrowser is installed",
            SelectedPath = _installDir,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        _installDir = dialog.SelectedPath;
        PathText.Text = _installDir;
        // Clears any earlier error, such as an unwritable-folder message, because it may refer to
        // the old folder.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the flag, pill text and colours, help link and Install button from a single probe; runs
    /// at startup and on Recheck.
    /// </summary>
    private void CheckPrereqs()
    {
        _webView2Installed = IsWebView2Installed();
        WebView2Pill.Text = _webView2Installed ? "WebView2 ready" : "WebView2 required";
        WebView2Dot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_webView2Installed ? "#86EFAC" : "#FBBF24"));
        WebView2Pill.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_webView2Installed ? "#C7C0D4" : "#FBBF24"));
        WebView2Help.Visibility = _webView2Installed ? Visibility.Collapsed : Visibility.Visible;
        InstallButton.IsEnabled = _webView2Installed;
    }

    /// <summary>
    /// Looks for a version value under both the user and machine hives, in the 64-bit and 32-bit
    /// registry views, then falls back to any subfolder of the runtime's folder under Program Files
    /// (x86). Any registry or file error makes it report false.
    /// </summary>
    private static bool IsWebView2Installed()
    {
        try
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var sub in new[] {
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" })
                {
                    using var key = root.OpenSubKey(sub);
                    // A missing, blank or all-zero pv value counts as absent, so the loop moves on
                    // to the next key.
                    if (key?.GetValue("pv") is string version && !string.IsNullOrWhiteSpace(version) && version != "0.0.0.0")
                        return true;
                }
            }
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application");
            return Directory.Exists(fallback) && Directory.EnumerateDirectories(fallback).Any();
        }
        catch { return false; }
    }

    private void OpenWebView2_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute opens the page in the default browser; a failure is shown as an error
            // only.
            Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
        CheckPrereqs();
        // The error is cleared only once the runtime is found, so the WebView2 message stays until
        // then.
        if (_webView2Installed) ErrorText.Visibility = Visibility.Collapsed;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!_webView2Installed)
        {
            ShowError("SeraBrowser needs the Microsoft WebView2 Runtime. Install it from the link, then press Recheck.");
            return;
        }
        // Refuses while a process with this name runs, since extraction overwrites its files and
        // those may be in use.
        if (Process.GetProcessesByName("SeraBrowser").Length > 0)
        {
            ShowError("SeraBrowser is still open. Close it, then press Install SeraBrowser again.");
            return;
        }

        string installDir;
        try
        {
            // Trims and resolves the path to an absolute one; an empty or malformed path makes
            // GetFullPath throw, which lands in the same folder error.
            installDir = Path.GetFullPath(_installDir.Trim());
            if (string.IsNullOrWhiteSpace(installDir)) throw new InvalidOperationException("Choose an install folder.");
            Directory.CreateDirectory(installDir);
            // Writing and deleting a probe file proves the folder accepts new files before any UI
            // changes; on failure nothing else happens.
            var test = Path.Combine(installDir, ".sera-write-test");
            File.WriteAllText(test, "ok");
            File.Delete(test);
        }
        catch (Exception ex)
        {
            ShowError("That folder is not writable: " + ex.Message);
            return;
        }

        // Stores the normalised path so extraction, shortcuts, registration and launch all use the
        // same folder.
        _installDir = installDir;
        _busy = true;
        CloseButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        WelcomePanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        Progress.Value = 0;
        PercentText.Text = "0%";
        StatusText.Text = "Preparing...";
        // Checkbox values are read here on the UI thread, before any await.
        bool desktop = DesktopCheck.IsChecked == true;
        bool launch = LaunchCheck.IsChecked == true;

        // Progress<T> captures the UI synchronization context when created, so reports from the
        // worker thread update controls on the UI thread.
        IProgress<InstallProgress> progress = new Progress<InstallProgress>(p =>
        {
            Progress.Value = p.Percent;
            PercentText.Text = p.Percent + "%";
            StatusText.Text = p.Status;
        });

        try
        {
            // After this await the remaining steps run back on the UI thread.
            await Task.Run(() => ExtractPayload(_installDir, progress));
            progress.Report(new InstallProgress(90, "Creating shortcuts..."));
            CreateShortcuts(_installDir, desktop);
            progress.Report(new InstallProgress(95, "Registering SeraBrowser..."));
            RegisterUninstall(_installDir);
            progress.Report(new InstallProgress(100, "Finishing..."));
            // Gives the 100% state a moment on screen before the panel switches.
            await Task.Delay(180);

            _installed = true;
            _busy = false;
            CloseButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
            DonePathText.Text = "Installed at " + _installDir;
            DoneText.Text = "SeraBrowser 1.0.0 is installed. Your existing profile, if present, moves across on first launch.";
            LaunchButton.Content = "Launch SeraBrowser";
            // A launch failure here is ignored; the Launch button stays, and Launch_Click reports
            // its errors.
            if (launch)
            {
                try
                {
                    StartApp();
                    _launched = true;
                    LaunchButton.Content = "Close";
                    DoneCloseButton.Visibility = Visibility.Collapsed;
                    DoneText.Text = "SeraBrowser is installed and running. Your existing profile, if present, moves across on first launch.";
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Returns to the welcome panel for a retry; files already extracted stay in place and
            // are overwritten on the next attempt.
            _busy = false;
            CloseButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            WelcomePanel.Visibility = Visibility.Visible;
            ShowError("Setup could not finish: " + ex.Message);
        }
    }

    /// <summary>
    /// Rejects any entry that resolves outside installDir, and fails unless both the main
    /// executable and the uninstaller exist afterwards.
    /// </summary>
    private static void ExtractPayload(string installDir, IProgress<InstallProgress> progress)
    {
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("SeraSetup.payload.zip")
            ?? throw new InvalidOperationException("The app payload is missing from this setup.");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        var entries = archive.Entries;
        var destination = Path.GetFullPath(installDir);
        // The trailing separator makes the prefix check exact: without it, a sibling such as
        // ...\SeraBrowser2 would also start with ...\SeraBrowser.
        if (!destination.EndsWith(Path.DirectorySeparatorChar)) destination += Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);
        var extracted = 0;
        foreach (var entry in entries)
        {
            // Converts zip slashes and strips leading separators so Combine never treats an entry
            // as rooted; a name that becomes empty is skipped.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative)) continue;
            var target = Path.GetFullPath(Path.Combine(destination, relative));
            // An entry with .. segments resolves outside destination after GetFullPath and aborts
            // the whole install.
            if (!target.StartsWith(destination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The setup payload contains an invalid path.");

            // Zip directory entries end in a slash and carry no data, so only the folder is
            // created.
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
            extracted++;
            // Reports on the first entry and every twelfth, mapping onto 5 to 85 percent: with 120
            // entries, entry 12 gives 5 + 8 = 13 and entry 120 gives 85.
            if (extracted == 1 || extracted % 12 == 0)
            {
                int pct = 5 + (int)(80.0 * extracted / Math.Max(1, entries.Count));
                progress.Report(new InstallProgress(Math.Min(85, pct), "Installing app files..."));
            }
        }
        // Checked after extraction so a payload lacking either file fails before shortcuts or the
        // registry point at it.
        if (!File.Exists(Path.Combine(destination, "SeraBrowser.exe")))
            throw new InvalidOperationException("SeraBrowser.exe was not installed.");
        if (!File.Exists(Path.Combine(destination, "Uninstall.exe")))
            throw new InvalidOperationException("The uninstaller was not installed.");
        progress.Report(new InstallProgress(86, "App files are in place."));
    }

    /// <summary>
    /// The Start menu link is rewritten on each install; the desktop link is created or deleted to
    /// match the checkbox, so a reinstall without it removes an old one.
    /// </summary>
    private static void CreateShortcuts(string installDir, bool desktop)
    {
        var exe = Path.Combine(installDir, "SeraBrowser.exe");
        var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        Directory.CreateDirectory(startMenuDir);
        DeleteIfExists(Path.Combine(startMenuDir, "SeraBrowser.lnk"));
        CreateShortcut(Path.Combine(startMenuDir, "SeraBrowser.lnk"), exe, installDir);
        var desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SeraBrowser.lnk");
        if (desktop) CreateShortcut(desktopLink, exe, installDir);
        else DeleteIfExists(desktopLink);
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object, late-bound with dynamic, using icon
    /// index 0 of the target.
    /// </summary>
    private static void CreateShortcut(string linkPath, string target, string workingDir)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell == null) throw new InvalidOperationException("Could not create the shortcut.");
            shortcut = shell.CreateShortcut(linkPath);
            if (shortcut == null) throw new InvalidOperationException("Could not create the shortcut.");
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = workingDir;
            shortcut.IconLocation = target + ",0";
            shortcut.Description = "SeraBrowser";
            shortcut.Save();
        }
        finally
        {
            // Releases both COM objects even when Save throws, rather than leaving them to
            // finalisation.
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    private static void DeleteIfExists(string path)
    {
        // Failures are ignored, so a locked or protected link never aborts the install.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Writes the per-user uninstall entry, pointing it at Uninstall.exe in the install folder.
    /// </summary>
    private static void RegisterUninstall(string installDir)
    {
        var exe = Path.Combine(installDir, "SeraBrowser.exe");
        var uninstaller = Path.Combine(installDir, "Uninstall.exe");
        long size = 0;
        try
        {
            // Sums file sizes for EstimatedSize; an enumeration error keeps whatever was counted
            // so far.
            foreach (var file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
                size += new FileInfo(file).Length;
        }
        catch { }
        // Converts bytes to whole KB, at least 1 and capped to int range: 500 bytes gives 0,
        // raised to 1; 10,240,000 bytes gives 10,000.
        int sizeKb = (int)Math.Min(int.MaxValue, Math.Max(1, size / 1024));
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SeraBrowser")
            ?? throw new InvalidOperationException("Could not register the uninstaller.");
        key.SetValue("DisplayName", "SeraBrowser");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("Publisher", "GarroNo");
        key.SetValue("InstallLocation", installDir);
        key.SetValue("DisplayIcon", exe + ",0");
        // Quoted so a path containing spaces is read as one executable.
        key.SetValue("UninstallString", "\"" + uninstaller + "\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    /// <summary>
    /// After a launch a second press only closes; otherwise it starts the app and closes, leaving
    /// the window open with an error if the start fails.
    /// </summary>
    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (_launched) { Close(); return; }
        try { StartApp(); _launched = true; Close(); }
        catch (Exception ex) { ShowError("Could not launch SeraBrowser: " + ex.Message); }
    }

    private void StartApp()
    {
        var exe = Path.Combine(_installDir, "SeraBrowser.exe");
        // This check gives a clear message instead of a shell error.
        if (!File.Exists(exe)) throw new FileNotFoundException("SeraBrowser.exe was not installed.");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _installDir });
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
