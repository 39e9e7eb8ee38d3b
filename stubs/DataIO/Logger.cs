// Stand-in for the device-programmer host framework's logger: writes each message to the console.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name)
        {
            _name = name;
        }

        public void Info(string format, params object[] args)
        {
            Console.WriteLine("[{0}] {1}", _name, args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        /// <summary>
        /// A logger named after the class whose static initializer asks for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "Algo");
        }
    }
}
