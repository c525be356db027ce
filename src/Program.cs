using System;

namespace SourceServerWatchdog
{
    class Program
    {
        static void Main(string[] args)
        {
            Watchdog watchdog = new Watchdog();

            // The watchdog runs on timer threads, so Main only blocks here until "exit" is typed.
            while(Console.ReadLine() != "exit") { Console.WriteLine("Type exit to close."); }
        }
    }
}
