/*
 * Extracts an archive embedded as a resource into a per-user cache folder named by a hash
 * constant, then launches the extracted entry executable with the caller's arguments re-quoted and
 * returns its exit code. Main drives this. Unpack reuses an existing cache folder, or extracts
 * into a random staging folder that PublishCache renames into place, so the cache folder appears
 * only once it is fully extracted. With the Simulator flag set, RunSimulator instead starts the
 * executable as a loopback HTTP server, waits for its ready line, opens a browser page and waits
 * for the server to exit. Any exception is shown in a message box and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Package {
    internal const string Name = "GarroVia.0";
    internal const string EntryPoint = "GarroVia.0.exe";
    /// <summary>
    /// Names the cache subfolder, so a new value causes a fresh extraction while a folder with the
    /// same value is reused.
    /// </summary>
    internal const string PayloadHash = "4759c250d72efc2a9d4bf0241364f778";
    internal static readonly bool Simulator = false;
}

internal static class Launcher {
    [STAThread]
    static int Main(string[] args) {
        try {
            var root = Unpack();
            var start = new ProcessStartInfo(Path.Combine(root, Package.EntryPoint)) {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory,
                Arguments = string.Join(" ", args.Select(Quote))
            };
            return Package.Simulator ? RunSimulator(start, args) : Run(start);
        }
        catch (Exception error) {
            MessageBox.Show(error.Message, Package.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static string Unpack() {
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // Falls back to the special-folder API when the environment variable is missing or blank.
        if (string.IsNullOrWhiteSpace(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var baseDir = Path.Combine(local, "DralaRa", "Portable", Package.Name);
        Directory.CreateDirectory(baseDir);
        var destination = Path.Combine(baseDir, Package.PayloadHash);
        // An existing destination is returned as it is; its contents are not checked again.
        if (Directory.Exists(destination)) return destination;

        // A unique staging folder per run keeps parallel launches from extracting into the same
        // directory.
        var stage = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("portable.zip"))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) archive.ExtractToDirectory(stage);
            if (!File.Exists(Path.Combine(stage, Package.EntryPoint))) throw new InvalidDataException("실행 파일이 패키지에 없습니다.");
            PublishCache(stage, destination);
            return destination;
        }
        finally {
            // After a successful move the stage no longer exists, so this only removes partial
            // extractions or a stage left behind when another process published first.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Tries ten moves at most, sleeping 100, 200, … 900 ms between them (4.5 s in total) before
    /// rethrowing. If the move fails but the destination now exists, another launch published it,
    /// and that counts as success.
    /// </summary>
    static void PublishCache(string stage, string destination) {
        for (var attempt = 0; ; attempt++) {
            try {
                Directory.Move(stage, destination);
                return;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                if (Directory.Exists(destination)) return;
                if (attempt == 9) throw;
                System.Threading.Thread.Sleep(100 * (attempt + 1));
            }
        }
    }

    static int Run(ProcessStartInfo start) {
        using (var process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static int RunSimulator(ProcessStartInfo start, string[] args) {
        var preferred = 8775;
        // Accepts no argument or exactly one port from 1 to 65535. For example, "8080" is used as
        // given without a probe, while no argument probes 8775.
        if (args.Length > 1 || args.Length == 1 && (!int.TryParse(args[0], out preferred) || preferred < 1 || preferred > IPEndPoint.MaxPort))
            throw new ArgumentException("포트는 1부터 65535 사이의 숫자 하나로 지정하세요.");
        if (args.Length == 0) preferred = AvailablePort(preferred);
        // Replaces the pass-through arguments: the server runs from the extracted folder with
        // start.cjs and the port.
        start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
        start.Arguments = "start.cjs " + preferred;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.EnvironmentVariables["DRALARA_SERVER_HOST"] = "127.0.0.1";
        start.EnvironmentVariables["DRALARA_EXIT_WHEN_PAGES_CLOSED"] = "1";

        var url = "http://127.0.0.1:" + preferred + "/";
        using (var ready = new System.Threading.ManualResetEventSlim())
        using (var server = new Process { StartInfo = start }) {
            var listening = false;
            string error = null;
            server.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs) {
                // Only this exact line counts as ready, so output naming any other address never
                // releases the wait.
                if (eventArgs.Data == "Open: " + url) {
                    listening = true;
                    ready.Set();
                }
            };
            server.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs) {
                // Keeps the first non-blank stderr line to use as the failure message.
                if (!string.IsNullOrWhiteSpace(eventArgs.Data) && error == null) error = eventArgs.Data;
            };
            server.Start();
            try {
                server.BeginOutputReadLine();
                server.BeginErrorReadLine();
                var started = Stopwatch.StartNew();
                // Waits in 100 ms slices so an early exit is noticed. After 20 s it throws, and
                // the finally block stops the server.
                while (!server.HasExited && !ready.Wait(100)) {
                    if (started.Elapsed.TotalSeconds >= 20) throw new IOException("3D 시뮬레이터 서버의 시작 시간이 초과됐습니다.");
                }
                if (server.HasExited || !listening) {
                    // Waiting for exit lets the asynchronous readers finish, so the stderr line is
                    // captured before it is used.
                    server.WaitForExit();
                    throw new IOException(error ?? "3D 시뮬레이터 서버를 시작할 수 없습니다.");
                }
                var open = new ProcessStartInfo(url + "2_3DSimulation/") { UseShellExecute = true };
                using (Process.Start(open)) {}
                server.WaitForExit();
                return server.ExitCode;
            }
            finally {
                if (!server.HasExited) {
                    // The process can exit between the check and Kill. The exception is rethrown
                    // only if the process is still running.
                    try { server.Kill(); } catch (InvalidOperationException) { if (!server.HasExited) throw; }
                    server.WaitForExit();
                }
            }
        }
    }

    /// <summary>
    /// First tries an exclusive loopback bind on the preferred port. If that port is in use or
    /// access is denied, it binds port 0 so the OS assigns a free port. Each listener is stopped
    /// before returning so the server can bind the port.
    /// </summary>
    static int AvailablePort(int preferred) {
        var listener = new TcpListener(IPAddress.Loopback, preferred);
        try {
            listener.ExclusiveAddressUse = true;
            listener.Start();
            return preferred;
        }
        catch (SocketException error) when (error.SocketErrorCode == SocketError.AddressAlreadyInUse || error.SocketErrorCode == SocketError.AccessDenied) {}
        finally {
            listener.Stop();
        }

        listener = new TcpListener(IPAddress.Loopback, 0);
        try {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally {
            listener.Stop();
        }
    }

    /// <summary>
    /// Wraps the value in quotes, doubles any backslashes that precede a quote or the end, and
    /// escapes the quote itself. For example, c:\dir\ becomes "c:\dir\\" and a"b becomes "a\"b".
    /// </summary>
    static string Quote(string value) {
        return "\"" + Regex.Replace(value, @"(\\*)(\""|\z)", match =>
            new string('\\', match.Groups[1].Length * 2) + (match.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
    }
}
