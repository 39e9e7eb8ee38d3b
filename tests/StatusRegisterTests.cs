/*
 * Checks status register handling: the values a job writes from its settings and the check a
 * verify-only job makes of them, the registers shown in the device info before and after a job,
 * the settings validation that stops a job before it starts, and the clearing of the device info
 * report between parts. Most tests run command lines through Bench. The last test builds one
 * algorithm on a SimulatedW25Part, runs its PowerUp and one pre-region operation by hand, and then
 * collects the report twice.
 */
using AlgoApi;
using AlgoApi.Simulation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlgoWinW25.Tests
{
    /// <summary>
    /// Device register setup, the pre-run clear and read, settings validation and the device info
    /// report.
    /// </summary>
    public class StatusRegisterTests
    {
        /// <summary>
        /// 0x1C has no bit outside mask 0xFC (0x1C AND 0x03 is 0) or mask 0xBC (0x1C AND 0x43 is
        /// 0), so these settings pass the validation tested below.
        /// </summary>
        [Theory]
        [InlineData("AlgoW25XxxCl", "--set StatusReg1=0x1C")]
        [InlineData("AlgoW25QxxBx", "--set StatusReg1=0x1C --set StatusReg2=0x40")]
        [InlineData("AlgoW25QxxEw", "--set StatusReg1=0x1C --set StatusReg2=0x40")]
        [InlineData("AlgoW25QxxFx", "--set StatusReg1=0x1C --set StatusReg2=0x42 --set StatusReg3=0x20")]
        [InlineData("AlgoW25Q512Xx", "--set StatusReg1=0x1C --set StatusReg2=0x42 --set StatusReg3=0x20")]
        public void SetupWritesTheConfiguredValuesAndVerifyOnlyChecksThem(string algorithm, string settings)
        {
            using var bench = new Bench();

            // The first job writes the settings, and the --job 1 job checks the part against the
            // same settings and passes.
            Assert.Equal(0, bench.Run($"{algorithm} {settings} program --job 1 program"));
            // The verify job now expects 0x00 in status register 1, but the part holds the 0x1C
            // written by the first job, so it fails with that expected and actual pair.
            Assert.Equal(1, bench.Run($"{algorithm} {settings} program --job 1 --set StatusReg1=0x00 program"));
            Assert.Contains("Expected:0x0 - Actual:0x1C", bench.Output);
        }

        [Theory]
        [InlineData("AlgoW25QxxBx", "CoddCwspInfo", "StatusRegisterBeforeComma", "StatusRegisterAfterComma", "1C 00", "1C 00")]
        [InlineData("AlgoW25QxxRx", "Info", "StatusRegisterBefore", "StatusRegisterAfter", "1C 02 40", "1C 02 41")]
        [InlineData("AlgoW25QxxPW", "keysValues", "statusRegisterBeforeProgramming", "statusRegisterAfterProgramming", "1C 06 40", "1C 06 40")]
        public void TheRegistersAreReportedAsFoundBeforeTheJobAndAsReadAfterIt(string algorithm, string group, string before, string after,
            string foundBefore, string readAfter)
        {
            using var bench = new Bench();

            // Three jobs share the StatusReg1 setting. The report of job 1 gives the registers
            // found before it ran, which job 0 left behind, and the report of job 2, a read, gives
            // the registers read after it.
            Assert.Equal(0, bench.Run($"{algorithm} --set StatusReg1=0x1C program program read 1=x.bin"));

            // The string holds one hex byte per register the algorithm keeps: two for AlgoW25QxxBx
            // and three for the others here.
            Assert.Equal(foundBefore, (string)bench.DeviceInfo(1)[group][before]);
            Assert.Equal(readAfter, (string)bench.DeviceInfo(2)[group][after]);
        }

        /// <summary>
        /// Each refused value shares no bit with its mask: 0x03 AND 0xFC is 0, and 0x01 AND 0xE4,
        /// 0x7A or 0xBC is 0. StatusReg2=0x00 gives the same factory QE message as the
        /// W25CheckFactoryQeBit setting.
        /// </summary>
        [Theory]
        [InlineData("AlgoW25QxxBx", "--set StatusReg1=0x03", "Status Register 1 - Value:0x03 - Usable bit Mask:0xFC")]
        [InlineData("AlgoW25QxxEw", "--set W25CheckFactoryQeBit=true", "Status Register 2 - QE bit set by factory")]
        [InlineData("AlgoW25QxxFx", "--set StatusReg3=0x01", "Status Register 3 - Value:0x01 - Usable bit Mask:0xE4")]
        [InlineData("AlgoW25QxxFx", "--set StatusReg2=0x00", "Status Register 2 - QE bit set by factory")]
        [InlineData("AlgoW25QxxFx", "--set W25CheckFactoryAdpBit=true", "Status Register 3 - ADP bit set by factory")]
        [InlineData("AlgoW25Q512Xx", "--set StatusReg2=0x01", "Status Register 2 - Value:0x01 - Usable bit Mask:0x7A")]
        [InlineData("AlgoW25Q512Xx", "--set W25CheckFactoryAdpBit=true", "Status Register 3 - ADP bit set by factory")]
        [InlineData("AlgoW25XxxCl", "--set StatusReg1=0x01", "Status Register - Value:0x01 - Usable bit Mask:0xBC")]
        public void AnUnusableOrFactoryBitIsReportedAndTheJobDoesNotStart(string algorithm, string settings, string error)
        {
            using var bench = new Bench();

            Assert.Equal(1, bench.Run($"{algorithm} {settings} program"));

            // Validation code 200 names the register and its mask, and the missing ID Check step
            // shows that no job step ran.
            Assert.Contains($"Validation: 200: Invalid value in {error}", bench.Output);
            Assert.Contains("the job does not start", bench.Output);
            Assert.DoesNotContain("ID Check", bench.Output);
        }

        [Theory]
        [InlineData("AlgoW25Q512Xx")]
        [InlineData("AlgoW25R064Xx")]
        public void AnEraseInAVerifyOnlyJobIsOnlyAWarning(string algorithm)
        {
            using var bench = new Bench();

            // The --job 1 job here asks for an erase with --bce 1. For these two algorithms that
            // is only a warning: the erase step still runs and the job is still reported.
            Assert.Equal(0, bench.Run($"{algorithm} program --job 1 --bce 1 program"));

            Assert.Contains("Warning - BlankCheck/Erase Selection", bench.Output);
            Assert.Contains(": Winbond Erase Operation", bench.Output);
            Assert.NotNull(bench.DeviceInfo(1));
        }

        [Theory]
        [InlineData(typeof(AlgoW25QxxBx), "CoddCwspInfo", "DutId", "ManufacturerId", "DeviceId", "UniqueId", "Failures")]
        [InlineData(typeof(AlgoW25QxxRx), "Info", "DutId", "ManufacturerId", "DeviceId", "UniqueId", "Failures")]
        [InlineData(typeof(W25QxxPW.AlgoW25QxxPW), "keysValues", "dutId", "chipIdL", "chipIdH", "uniqueId", "failures")]
        public void TheReportCarriesThisPartAndIsClearedForTheNext(System.Type type, string group, string dut, string manufacturer, string device,
            string uniqueId, string failures)
        {
            // Built by reflection so that single operations can run without Bench. DutId 1 must
            // appear as "01" in the report.
            var algo = (AlgoW25)System.Activator.CreateInstance(type);
            var part = new SimulatedW25Part(algo.ChipId, algo.NumUserPages * algo.PageSize);
            algo.FpgaApi = new AlgoFpgaApiv04(part);
            algo.DutId = 1;
            algo.Init();
            // PowerUp runs first, since without it the simulated part answers no read. After the
            // pre-region operation at index 1 runs, the report must hold this part's IDs.
            algo.PowerUp.Run();
            algo.PreRegionOperations[1].Run();

            // The report is collected twice. The first holds the part's IDs, and the second must
            // come back cleared, with zero bytes and no failures.
            var first = JObject.Parse(algo.CollectDeviceInfo())[group];
            var second = JObject.Parse(algo.CollectDeviceInfo())[group];

            Assert.Equal("01", (string)first[dut]);
            // The manufacturer is ChipId byte 0 in two hex digits, and the device ID joins bytes 1
            // and 2 with a space.
            Assert.Equal($"{algo.ChipId[0]:X2}", (string)first[manufacturer]);
            Assert.Equal($"{algo.ChipId[1]:X2} {algo.ChipId[2]:X2}", (string)first[device]);
            // The expected unique ID is the part's own 8 bytes from ReadSpecial(0x4B, 8),
            // formatted by CreateStringFromBuffer and trimmed of its trailing space.
            Assert.Equal(algo.FpgaApi.CreateStringFromBuffer("", part.ReadSpecial(0x4B, 8)).TrimEnd(), (string)first[uniqueId]);
            Assert.Equal("00 00 00 00 00 00 00 00", (string)second[uniqueId]);
            Assert.Equal("None", (string)second[failures]);
        }
    }
}
