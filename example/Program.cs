/*
 * Runs Host with the command line, printing to the console, and returns its exit code.
 */
using System;

namespace AlgoWinW25.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Host.Run(args, Console.Out);
        }
    }
}
