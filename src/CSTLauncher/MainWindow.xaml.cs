/*
 * Runs a launcher window that starts CarServiceTogether.exe from the folder above the launcher's
 * own folder. At startup it shows the assembly version and an optional changelog, and it selects
 * Direct3D 12 or 11 depending on whether d3d12.dll exists. On Play it builds a command line: first
 * the launcher's own arguments, then flags taken from the renderer, resolution, checkbox and
 * display-mode controls. The started process is kept in _gameProcess, where the exit handlers look
 * for it. Minimizing hides the window, and a tray command brings it back.
 */
using H.NotifyIcon;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CSTLauncher
{
    /// <summary>
    /// Each name encodes width x height. Combo box items carry these values in Tag, and Play_Click
    /// turns them into pixel sizes with a switch.
    /// </summary>
    public enum ResolutionPreset
    {
        R_1280x720, R_1366x768, R_1600x900, R_1920x1080, 
        R_2560x1440, R_3840x2160, R_2560x1080, R_3440x1440
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until a launch succeeds. Exit_Click checks it to decide whether to show the
        /// confirmation modal, and ConfirmExit_Click kills it.
        /// </summary>
        private Process? _gameProcess;


        public MainWindow()
        {
            // Must run first, because the helpers below use controls that are created here.
            InitializeComponent();
            CheckDxSupport();
            SetVersionText();
        }

        private void SetVersionText()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                txtVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
            }
            // The path is relative, so it is looked up in the current working directory, not the
            // launcher's folder.
            if (File.Exists("changelog.txt"))
            {
                string changes = File.ReadAllText("changelog.txt");
                txtVersion.ToolTip = changes;
                txtChangelog.Text = changes;
            }
        }

        private void CheckDxSupport()
        {
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The presence of the file is the only test. If it is missing, DX11 is selected and
            // the DX12 option is disabled.
            bool dx12Exists = File.Exists(Path.Combine(systemDir, "d3d12.dll"));
            rbDx12.IsChecked = dx12Exists;
            rbDx11.IsChecked = !dx12Exists;
            if (!dx12Exists) rbDx12.IsEnabled = false;
        }

        private void txtVersion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (File.Exists("changelog.txt"))
                Process.Start(new ProcessStartInfo("changelog.txt") { UseShellExecute = true });
        }

        private void Open_Discord(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://discord.gg/INVITE_CODE") { UseShellExecute = true });
        private void Open_Beta(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://beta.example/") { UseShellExecute = true });
        private void Open_Press(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://drive.google.com/drive/folders/FOLDER_ID") { UseShellExecute = true });

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The trailing separator is trimmed so GetParent goes up one level. For example,
                // C:\Game\Launcher\ becomes C:\Game\Launcher, whose parent is C:\Game.
                string currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string gameRootDir = Directory.GetParent(currentDir)?.FullName ?? "";
                string gameExe = Path.Combine(gameRootDir, "CarServiceTogether.exe");

                // If the executable is missing, nothing happens and no message is shown.
                if (File.Exists(gameExe))
                {
                    var originalArgs = Environment.GetCommandLineArgs();
                    // Skip(1) drops the launcher's own path. Arguments that contain a space are
                    // wrapped in quotes, and all others are joined unchanged.
                    string passThroughArgs = string.Join(" ", originalArgs.Skip(1).Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
                    // The DX12 flag is used whenever DX11 is not checked.
                    string args = rbDx11.IsChecked == true ? "-force-d3d11" : "-force-d3d12";

                    if (chkForceResolution.IsChecked == true)
                    {
                        var selectedItem = cbResolution.SelectedItem as ComboBoxItem;
                        if (selectedItem != null)
                        {
                            // If Tag is not a ResolutionPreset, the cast throws. The outer catch
                            // then shows the message in a message box.
                            var preset = (ResolutionPreset)selectedItem.Tag;
                            // These defaults apply to any value the switch does not list. For
                            // example, R_2560x1080 produces " -screen-width 2560 -screen-height
                            // 1080".
                            int width = 1920, height = 1080;
                            switch (preset)
                            {
                                case ResolutionPreset.R_1280x720: width = 1280; height = 720; break;
                                case ResolutionPreset.R_1366x768: width = 1366; height = 768; break;
                                case ResolutionPreset.R_1600x900: width = 1600; height = 900; break;
                                case ResolutionPreset.R_1920x1080: width = 1920; height = 1080; break;
                                case ResolutionPreset.R_2560x1440: width = 2560; height = 1440; break;
                                case ResolutionPreset.R_3840x2160: width = 3840; height = 2160; break;
                                case ResolutionPreset.R_2560x1080: width = 2560; height = 1080; break;
                                case ResolutionPreset.R_3440x1440: width = 3440; height = 1440; break;
                            }
                            args += $" -screen-width {width} -screen-height {height}";
                        }
                    }

                    if (chkVsync.IsChecked == true) args += " -vSyncCount 0";
                    if (chkStats.IsChecked == true) args += " -log-memory-performance-stats";
                    if (chkLogging.IsChecked == true) args += " -logfile \"Player_Debug.log\"";
                    if (chkReset.IsChecked == true) args += " -reset-config";

                    // Index 0 adds no screen-mode flag.
                    if (cbDisplayMode.SelectedIndex == 1) args += " -screen-mode 1";
                    else if (cbDisplayMode.SelectedIndex == 2) args += " -screen-mode 2";
                    else if (cbDisplayMode.SelectedIndex == 3) args += " -screen-mode 3";

                    // Passed-through arguments come first. Trim removes the leading space when
                    // there were none.
                    ProcessStartInfo startInfo = new ProcessStartInfo()
                    {
                        FileName = gameExe,
                        Arguments = (passThroughArgs + " " + args).Trim(),
                        WorkingDirectory = gameRootDir,
                        UseShellExecute = false
                    };

                    var gameProcess = new Process() { StartInfo = startInfo, EnableRaisingEvents = true };
                    // Exited only fires because EnableRaisingEvents is set. It fires off the UI
                    // thread, so the button is reset through Dispatcher.Invoke.
                    gameProcess.Exited += (s, ev) => Dispatcher.Invoke(() => { btnPlay.IsEnabled = true; btnPlay.Content = "PLAY NOW"; });
                    gameProcess.Start();
                    _gameProcess = gameProcess;
                    btnPlay.IsEnabled = false;
                    btnPlay.Content = "GAME IS RUNNING";
                    // Minimizing triggers Window_StateChanged, which hides the window.
                    WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

        private void Minimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            if (_gameProcess != null && !_gameProcess.HasExited)
            {
                // The window may be hidden, so it is shown and restored before the modal is made
                // visible.
                this.Show();
                this.WindowState = WindowState.Normal;
                CustomModal.Visibility = Visibility.Visible;
            }
            else { Application.Current.Shutdown(); }
        }

        private void CloseModal_Click(object sender, RoutedEventArgs e) { CustomModal.Visibility = Visibility.Hidden; }

        private void ConfirmExit_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from Kill, for example when the game has already exited, is ignored so
            // that shutdown still happens.
            try { _gameProcess?.Kill(); } catch { }
            Application.Current.Shutdown();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Hiding on minimize removes the window from the taskbar. OpenFromTray_Click reverses
            // this.
            if (WindowState == WindowState.Minimized)
            {
                this.Hide();
            }
        }

        private void OpenFromTray_Click(object sender, RoutedEventArgs e)
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }
    }
}
