/*
 * Writes timestamped lines to the console, where consecutive UpdateLine calls keep overwriting one
 * status line and WriteLine always starts a new one.
 */
using System;

namespace SourceServerWatchdog
{
    class CConsole
    {
        private bool lastLineUpdateLine;

        public void UpdateLine(string line)
        {
            if (lastLineUpdateLine)
            {
                // Each update ends with a newline, so the line being replaced is one row above the
                // cursor; the blank run clears only its first 60 columns.
                int linePos = Console.CursorTop - 1;
                if (linePos < 0) { linePos = 0; }
                Console.SetCursorPosition(0, linePos);
                Console.Write("                                                            ");
                Console.SetCursorPosition(0, linePos);
                Console.Write("[" + DateTime.Now.ToString() + "]\t\t" + line + "\n");
            }
            else
            {
                Console.WriteLine("[" + DateTime.Now.ToString() + "]\t\t" + line);
            }
            lastLineUpdateLine = true;
        }

        public void WriteLine(string line)
        {
            Console.WriteLine("[" + DateTime.Now.ToString() + "]\t\t" + line);
            lastLineUpdateLine = false;
        }
    }
}
