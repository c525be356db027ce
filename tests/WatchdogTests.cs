/*
 * Runs the watchdog under mono as a child process in the build folder, passes it a port through
 * parameters.txt, and checks its console output with regular expressions. Each test opens a
 * listener or frees a port, starts the watchdog, waits for the expected lines, then sends "exit"
 * and asserts a clean exit. Output is collected on a reader thread and read under a lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SourceServerWatchdog.Tests
{
    // One class, so that the tests, which share the folder and kill processes named srcds, run one at a time.
    public class WatchdogTests
    {
        // The build puts the program, its settings files and the srcds.exe stand-in here, as in a server's folder.
        private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly StringBuilder output = new StringBuilder();

        private static TcpListener Listen()
        {
            // Port 0 lets the system pick a free loopback port, so tests need no fixed port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port; }

        private Process Start(int port)
        {
            // Each call overwrites the shared parameters.txt with the port under test.
            File.WriteAllText(Path.Combine(folder, "parameters.txt"), "-console -port " + port);
            Process watchdog = Process.Start(new ProcessStartInfo("mono", "SourceServerWatchdog.exe")
            {
                WorkingDirectory = folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // This handler runs on another thread, so it takes the same lock as the Output getter.
            watchdog.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            watchdog.BeginOutputReadLine();
            return watchdog;
        }

        private string Output { get { lock (output) { return output.ToString(); } } }

        private void WaitFor(string pattern)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds, then asserts so that a failure
            // shows the whole output.
            for (int i = 0; i < 200 && !Regex.IsMatch(Output, pattern); i++) { Thread.Sleep(100); }
            Assert.Matches(pattern, Output);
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
            TcpListener server = Listen();
            Process watchdog = Start(Port(server));
            // Needs two lines: one ending in "Checking port..." and the next containing "Checking
            // port... Success!".
            WaitFor(@"Checking port\.\.\.\n.*Checking port\.\.\. Success!");
            Exit(watchdog);
            server.Stop();
            Assert.DoesNotContain("Port closed!", Output);
        }

        [Fact]
        public void ClosedPortKillsSrcdsAndRestartsIt()
        {
            TcpListener free = Listen();
            int port = Port(free);
            // Stopping the listener leaves a port that nothing listens on, so the watchdog's check
            // fails.
            free.Stop();
            Process old = Process.Start(new ProcessStartInfo(Path.Combine(folder, "srcds.exe"), "-port 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            old.StandardOutput.ReadLine();
            Process watchdog = Start(port);
            try
            {
                WaitFor(@"Port closed!.*\n.*Killing process\.\.\.\n.*Starting process\.\.\.\n.*Restarted!");
                Assert.True(old.WaitForExit(10000));
                Thread.Sleep(17000);
                new TcpClient("127.0.0.1", port).Close();
                Assert.Single(Regex.Matches(Output, "Checking port"));
                Exit(watchdog);
            }
            finally
            {
                // Kills every srcds process, including the restarted one, even when an assertion
                // fails.
                foreach (Process srcds in Process.GetProcessesByName("srcds")) { srcds.Kill(); }
            }
        }

        [Fact]
        public void AnyLineButExitIsAnsweredAndExitEnds()
        {
            TcpListener server = Listen();
            Process watchdog = Start(Port(server));
            watchdog.StandardInput.WriteLine("status");
            watchdog.StandardInput.WriteLine("");
            // The empty line must get the same reply as "status".
            WaitFor("Type exit to close.\nType exit to close.");
            Exit(watchdog);
            server.Stop();
        }
    }
}
