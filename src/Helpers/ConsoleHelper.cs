/*
 * Writes normal lines and overwritable progress text to the console, locking on the instance so
 * writes do not interleave. A flag marks pending progress text, so the next write blanks that line
 * first.
 */
using System;

namespace DotnetFtpDeploy.Helpers;

internal class ConsoleHelper
{
    private bool _isProgress;

    public void WriteLine(string value)
    {
        lock (this)
        {
            if (_isProgress)
                ClearCurrentLine();
            Console.WriteLine(value);
        }
    }
    
    public void WriteProgress(string value)
    {
        lock (this)
        {
            if (_isProgress)
                ClearCurrentLine();
            Console.Write(value);
            _isProgress = true;
        }
    }

    public void ClearCurrentLine()
    {
        lock (this)
        {
            // The cursor column is taken as the width to blank; at column 0 nothing is written.
            var width = Console.CursorLeft;
            if (width > 0)
            {
                Console.CursorLeft = 0;
                Console.Write(new string(' ', width));
                Console.CursorLeft = 0;
            }
            _isProgress = false;
        }
    }
}
