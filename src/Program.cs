using System;
using System.Threading;

namespace SourceServerWatchdog
{
    class Program
    {
        static void Main(string[] args)
        {
            Watchdog watchdog = new Watchdog();

            // The watchdog runs on timer threads, so Main only blocks here until "exit" is typed.
            // At the end of input, "exit" can no longer come, so it blocks for good instead of spinning.
            string line;
            while((line = Console.ReadLine()) != "exit") { if (line == null) { Thread.Sleep(Timeout.Infinite); } Console.WriteLine("Type exit to close."); }
        }
    }
}
