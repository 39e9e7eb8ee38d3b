using System;
using System.IO;
using System.Linq;
using AlgoWinW25.Example;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlgoWinW25.Tests
{
    /// <summary>
    /// Runs the example host on a fresh simulated part, with the flows' files in a folder of its own.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("w25-").FullName;

        public static TheoryData<string> All =>
            new TheoryData<string>("AlgoW25 AlgoW25QxxBx AlgoW25QxxEw AlgoW25QxxFx AlgoW25QxxRx AlgoW25XxxCl AlgoW25Q512Xx AlgoW25QxxPW AlgoW25R064Xx".Split(' '));

        public string Output { get; private set; }

        /// <summary>
        /// Runs "Algorithm options flows"; region=file names the files in this bench's folder.
        /// </summary>
        public int Run(string commandLine)
        {
            var args = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => char.IsDigit(a[0]) && a.Contains('=') ? a.Replace("=", "=" + _folder + "/") : a).ToArray();
            var output = new StringWriter();
            var exitCode = Host.Run(args, output);
            Output = output.ToString();
            return exitCode;
        }

        public byte[] Write(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(_folder, name), data);
            return data;
        }

        public byte[] Read(string name)
        {
            return File.ReadAllBytes(Path.Combine(_folder, name));
        }

        /// <summary>
        /// The device info report of the nth job (from 0).
        /// </summary>
        public JObject DeviceInfo(int job)
        {
            return JObject.Parse(Output.Split('\n').Where(l => l.StartsWith("Device info: ")).ElementAt(job).Substring(13));
        }

        public static byte[] Pattern(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed * 13 + (i >> 8))).ToArray();
        }

        public static bool Blank(byte[] data, int from = 0)
        {
            return data.Skip(from).All(b => b == 0xFF);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
