/*
 * Keeps a local server process running by trying a TCP connection to its port every 15 seconds,
 * and killing and restarting the process when the connection fails. The constructor reads the
 * address and port, starts the timer, and runs one check at once. After a restart, checks are
 * skipped for a minute, giving the new process time before it is tested again.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Timers;

namespace SourceServerWatchdog
{
    class Watchdog
    {
        private Timer timer;
        private DateTime ignoreUntilTime;
        private CConsole console;

        private string localip;
        private int port;

        public Watchdog()
        {
            localip = File.ReadAllText("localip.txt").Trim();
            string parametertext = File.ReadAllText("parameters.txt");

            string[] split = parametertext.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                // The port is the value after the first "-port" token in the space-separated
                // parameters; with no such token it stays 0.
                if (split[i] == "-port")
                {
                    port = Int32.Parse(split[i + 1]);
                    break;
                }
            }

            console = new CConsole();

            ignoreUntilTime = DateTime.Now;

            timer = new Timer(15000);
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            timer.Start();

            Timer_Elapsed(null, null);
        }

        private bool IsPortOpen()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(localip, port);
                client.Close();
                return true;
            }
            catch (Exception)
            {
                client.Close();
                return false;
            }
        }

        private void KillProcess(string name)
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name);
            for (int i = 0; i < processes.Length; i++)
            {
                processes[i].Kill();
            }
        }

        private void StartSrcds()
        {
            // The whole parameters text is passed unsplit as the command-line arguments.
            System.Diagnostics.Process.Start("srcds.exe", File.ReadAllText("parameters.txt"));
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now >= ignoreUntilTime)
            {
                console.UpdateLine("Checking port...");

                if (IsPortOpen())
                {
                    console.UpdateLine("Checking port... Success!");
                }
                else
                {
                    // This is set before the kill and restart, so timer ticks within the next
                    // minute, such as the one 15 seconds later, skip the check.
                    ignoreUntilTime = DateTime.Now + new TimeSpan(0, 1, 0);

                    console.WriteLine("Port closed! [" + DateTime.Now.ToString() + "]");
                    console.WriteLine("Killing process...");
                    KillProcess("srcds");
                    console.WriteLine("Starting process...");
                    StartSrcds();
                    console.WriteLine("Restarted!");
                }
            }
        }
    }
}
