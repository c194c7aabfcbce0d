/*
 * Runs a bundled vx.exe command in a chosen folder and shows its output, one command at a time. A
 * button click reaches Execute, which reads the button's Tag as the action, checks the matching
 * input box and builds the argument list, then calls Run. Run starts the process, disables the
 * workspace and shows Cancel while it waits, then writes the output and an outcome line. The field
 * current holds the running process: Run will not start another while it is set, and Stop and
 * window closing kill it through StopRunning.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace VxDesktop;

public partial class MainWindow : Window {
    /// <summary>
    /// Set only while Run awaits a process; it is both the one-command guard and the target of
    /// cancellation.
    /// </summary>
    private Process? current;

    public MainWindow() {
        InitializeComponent();
        Closed += (_, _) => StopRunning();
        string[] args = Environment.GetCommandLineArgs();
        // Exactly one argument naming an existing folder (args[0] is the program itself) opens
        // that folder and runs status once the window has loaded.
        if (args.Length == 2 && Directory.Exists(args[1])) {
            Folder.Text = Path.GetFullPath(args[1]);
            Loaded += async (_, _) => await Run("status");
        }
    }

    private async void ChooseFolder(object sender, RoutedEventArgs e) {
        // Ignored while a command runs, so the working folder cannot change under it.
        if (current != null) return;
        OpenFolderDialog dialog = new() { Title = "VX repository folder" };
        if (dialog.ShowDialog(this) != true) return;
        Folder.Text = dialog.FolderName;
        // A folder with a .vx subfolder is treated as a repository; any other folder becomes a
        // clone destination.
        if (Directory.Exists(Path.Combine(Folder.Text, ".vx"))) await Run("status");
        else {
            Log.Text = "Folder selected. Enter the repository URL and click Clone.";
            Status.Text = "Clone destination";
        }
    }

    private void StopRunning() {
        // The process can exit between the HasExited check and Kill, which then throws
        // InvalidOperationException; that case is ignored.
        try {
            if (current != null && !current.HasExited) current.Kill(entireProcessTree: true);
        } catch (InvalidOperationException) {}
    }

    private void Stop(object sender, RoutedEventArgs e) {
        StopRunning();
    }

    private async void Execute(object sender, RoutedEventArgs e) {
        if (!Directory.Exists(Folder.Text)) {
            Status.Text = "Choose a folder first.";
            return;
        }
        string action = (string)((FrameworkElement)sender).Tag!;
        switch (action) {
            case "clone":
                if (!Uri.TryCreate(Url.Text.Trim(), UriKind.Absolute, out Uri? uri)
                    || uri.UserInfo != "" || (uri.Scheme != Uri.UriSchemeHttps
                    && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
                    || uri.AbsolutePath == "/")) {
                    Status.Text = "Use a VX HTTPS URL without credentials or a local address.";
                    return;
                }
                await Run("clone", Url.Text.Trim(), Folder.Text);
                break;
            case "commit":
                if (string.IsNullOrWhiteSpace(Message.Text)) {
                    Status.Text = "Enter a commit message.";
                    return;
                }
                if (MessageBox.Show(this, "Include all local changes in this commit?", "VX",
                    MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // The message box is cleared only when commit exits with code 0.
                if (await Run("commit", "-a", "-m", Message.Text)) Message.Clear();
                break;
            case "create":
            case "switch":
                string branch = Branch.Text.Trim();
                // A name with a leading dash could be read by the tool as an option, so it is
                // rejected.
                if (branch.Length == 0 || branch.StartsWith('-')) {
                    Status.Text = "Enter a branch name.";
                    return;
                }
                if (action == "create") await Run("switch", "-c", branch);
                else await Run("switch", branch);
                break;
            case "lock":
            case "unlock":
                OpenFileDialog chooser = new() { InitialDirectory = Folder.Text };
                if (chooser.ShowDialog(this) != true) return;
                // Makes the path relative to the folder with forward slashes, so a file above the
                // folder starts with "../" and one on another drive stays rooted; "--" keeps the
                // path from being read as an option.
                string path = Path.GetRelativePath(Folder.Text,
                    chooser.FileName).Replace('\\', '/');
                if (path.StartsWith("../") || Path.IsPathRooted(path)) {
                    Status.Text = "This file is outside the repository.";
                    return;
                }
                await Run(action, "--", path);
                break;
            default:
                await Run(action);
                break;
        }
    }

    private async Task<bool> Run(params string[] args) {
        // Returns false without starting anything while another command is running.
        if (current != null) return false;
        Workspace.IsEnabled = false;
        Cancel.Visibility = Visibility.Visible;
        Log.Clear();
        string action = "vx " + args[0];
        Status.Text = action + " in progress…";
        try {
            ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "vx.exe")) {
                WorkingDirectory = Folder.Text,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["VX_NO_PROMPT"] = "1";
            start.Environment["NO_COLOR"] = "1";
            using Process proc = Process.Start(start) ?? throw new InvalidOperationException("Could not start VX");
            current = proc;
            // Both streams are read at the same time, before waiting for exit, so a full pipe
            // cannot stall the child.
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            Task<string> errors = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            Log.Text = await output + "\n" + await errors;
            Status.Text = proc.ExitCode == 0 ? action + " completed" : action + " failed";
            return proc.ExitCode == 0;
        } catch (Exception exception) {
            Status.Text = exception.Message;
            return false;
        } finally {
            // Runs on every path, start failures included, so the UI is always unlocked again.
            current = null;
            Workspace.IsEnabled = true;
            Cancel.Visibility = Visibility.Collapsed;
        }
    }
}
