// Stand-in for the game's dedicated server (srcds.exe): it only opens the port given by "-port N"
// in its arguments, so that the watchdog's checks, kill and restart run for real.
using System;
using System.Net;
using System.Net.Sockets;

int port = int.Parse(args[Array.IndexOf(args, "-port") + 1]);
TcpListener listener = new TcpListener(IPAddress.Any, port);
listener.Start();
Console.WriteLine("srcds stand-in listening on " + port);
while (true)
{
    listener.AcceptTcpClient().Close();
}
