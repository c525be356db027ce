using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SourceServerWatchdog.Tests
{
    // One class, so that the tests that kill processes named srcds never run in parallel.
    public class WatchdogTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly StringBuilder output = new StringBuilder();

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Lays out the server's folder as a user has it and starts "mono SourceServerWatchdog.exe" there.
        private Process Start(int port)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*")
                .Where(f => Path.GetFileName(f).StartsWith("srcds") || f.EndsWith("SourceServerWatchdog.exe")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "localip.txt"), "127.0.0.1");
            File.WriteAllText(Path.Combine(folder, "parameters.txt"), "-console -port " + port);
            ProcessStartInfo info = new ProcessStartInfo("mono", "SourceServerWatchdog.exe")
            {
                WorkingDirectory = folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            Process watchdog = Process.Start(info);
            watchdog.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            watchdog.BeginOutputReadLine();
            return watchdog;
        }

        private string Output { get { lock (output) { return output.ToString(); } } }

        private void WaitFor(string text, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !Output.Contains(text); i++) { Thread.Sleep(100); }
            Assert.Contains(text, Output);
        }

        private static void Exit(Process watchdog)
        {
            watchdog.StandardInput.WriteLine("exit");
            Assert.True(watchdog.WaitForExit(10000));
            Assert.Equal(0, watchdog.ExitCode);
        }

        [Fact]
        public void OpenPortIsReportedAndNothingRestarts()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, FreePort());
            server.Start();
            Process watchdog = Start(((IPEndPoint)server.LocalEndpoint).Port);
            WaitFor("Checking port... Success!");
            Exit(watchdog);
            server.Stop();
            Assert.DoesNotContain("Port closed!", Output);
        }

        [Fact]
        public void ClosedPortKillsSrcdsAndRestartsIt()
        {
            int port = FreePort();
            Process watchdog = null;
            try
            {
                string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "srcds.exe");
                Process old = Process.Start(new ProcessStartInfo(standIn, "-port " + FreePort())
                {
                    UseShellExecute = false, RedirectStandardOutput = true
                });
                old.StandardOutput.ReadLine();
                Stopwatch clock = Stopwatch.StartNew();
                watchdog = Start(port);
                WaitFor("Restarted!");
                int at = 0;
                foreach (string line in new[] { "Port closed!", "Killing process...", "Starting process...", "Restarted!" })
                {
                    at = Output.IndexOf(line, at);
                    Assert.True(at >= 0, line);
                }
                Assert.True(old.WaitForExit(10000));
                bool accepts = false;
                for (int i = 0; i < 100 && !accepts; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); accepts = true; } catch (SocketException) { Thread.Sleep(100); }
                }
                Assert.True(accepts);
                Thread.Sleep(Math.Max(0, 17000 - (int)clock.ElapsedMilliseconds));
                Assert.Single(Regex.Matches(Output, "Checking port...").Cast<Match>());
                Exit(watchdog);
            }
            finally
            {
                foreach (Process srcds in Process.GetProcessesByName("srcds")) { srcds.Kill(); }
                if (watchdog != null && !watchdog.HasExited) { watchdog.Kill(); }
            }
        }

        [Fact]
        public void AnyLineButExitIsAnsweredAndExitEnds()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, FreePort());
            server.Start();
            Process watchdog = Start(((IPEndPoint)server.LocalEndpoint).Port);
            watchdog.StandardInput.WriteLine("status");
            watchdog.StandardInput.WriteLine("");
            WaitFor("Type exit to close.\nType exit to close.");
            Exit(watchdog);
            server.Stop();
        }
    }
}
