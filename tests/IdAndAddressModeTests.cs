/*
 * Runs whole jobs through Bench, a host on a simulated part, and checks the ID check, unique-ID
 * reporting, parts that start in 4-byte address mode, the clearing of block locks and parts with
 * several dies. Most tests pass a command line to Bench.Run, which returns 0 or 1, and then
 * inspect the printed output, the files read back or the device info of a job, fetched by its
 * index in the run. Two tests instead build an algorithm directly on a SimulatedW25Part, so that
 * they can run one of its operations alone.
 */
using System.Linq;
using AlgoApi;
using AlgoApi.Simulation;
using AlgoFoundation;
using ViperExceptions;
using Xunit;

namespace AlgoWinW25.Tests
{
    /// <summary>
    /// ID check, unique ID, 4-byte address mode, block-lock clearing and multi-die parts.
    /// </summary>
    public class IdAndAddressModeTests
    {
        /// <summary>
        /// Runs once for every algorithm that Bench.All lists.
        /// </summary>
        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void APartWithAnotherIdIsRefusedBeforeAnythingElseRuns(string algorithm)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(300, 1));

            // The part is given chip ID EF4017, which the algorithm does not expect, so the run
            // must end with exit code 1.
            Assert.Equal(1, bench.Run($"{algorithm} --chip EF4017 --bce 3 program 0=img.bin"));

            // The output is cut at each "== " marker, and section 1 is the first job. Its step
            // lines begin with two spaces, so a single entry shows that the ID check was the only
            // step that ran.
            var steps = bench.Output.Split("== ")[1].Split('\n').Where(l => l.StartsWith("  ")).ToArray();
            Assert.Single(steps);
            Assert.EndsWith(": ID Check", steps[0]);
            Assert.Contains("FAILED IdMismatch: Device ID Error -  Expected: ", bench.Output);
            // The ID read from the part is printed byte by byte, one space apart.
            Assert.Contains("From Chip: EF 40 17", bench.Output);
        }

        [Theory]
        [InlineData("AlgoW25QxxEw", "CoddCwspInfo.UniqueId", 16)]
        [InlineData("AlgoW25QxxFx", "Info.UniqueId", 16)]
        [InlineData("AlgoW25XxxCl", "Info.UniqueId", 16)]
        [InlineData("AlgoW25Q512Xx", "DeviceInformation.UniqueId", 8)]
        [InlineData("AlgoW25R064Xx", "Info.UniqueId", 16)]
        public void TheUniqueIdReadShowsInTheDeviceInfo(string algorithm, string path, int length)
        {
            using var bench = new Bench();

            Assert.Equal(0, bench.Run($"{algorithm} program"));

            // The ID is split on spaces into byte strings. The path differs per algorithm because
            // each names its info group differently, and AlgoW25Q512Xx reports 8 bytes where the
            // others report 16.
            var id = bench.DeviceInfo(0).SelectToken(path).ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(length, id.Length);
            // At least one byte other than 00 shows that an ID was really read, since a cleared
            // report holds only zero bytes.
            Assert.Contains(id, b => b != "00");
        }

        [Theory]
        [InlineData("AlgoW25QxxRx", "0x42")]
        [InlineData("AlgoW25Q512Xx", "0x62")]
        [InlineData("AlgoW25R064Xx", "0x22")]
        public void APartThatPowersUpIn4ByteModeIsStillProgrammedAndRead(string algorithm, string statusRegister3)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(700, 1));
            var other = bench.Write("other.bin", Bench.Pattern(700, 2));
            var a = bench.Write("a.bin", Bench.Pattern(256, 3));

            // The --set value holds for the whole run. The second job replaces region 0 with
            // other.bin and programs region 1, and the reads must return that new data rather than
            // the first image.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 --set StatusReg3={statusRegister3} program 0=img.bin program 0=other.bin 1=a.bin read 0=out.bin 1=x.bin"));

            // other is 700 bytes, so only the first 700 bytes of the read are compared.
            Assert.Equal(other, bench.Read("out.bin").Take(other.Length));
            Assert.Equal(a, bench.Read("x.bin"));
        }

        [Theory]
        [InlineData("AlgoW25QxxRx", "0x44", 0)]
        [InlineData("AlgoW25Q512Xx", "0x64", 1)]
        [InlineData("AlgoW25R064Xx", "0x24", 1)]
        public void IndividualBlockLocksAreClearedBeforeTheErase(string algorithm, string statusRegister3, int eraseJob)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(700, 1));

            // The first job programs with block locks set through status register 3, the second
            // erases with the job kind given per algorithm, and the last runs a blank check. Exit
            // code 0 needs the erase to have worked despite the locks.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 --set StatusReg3={statusRegister3} program 0=img.bin --job {eraseJob} --bce 1 program --job 1 --bce 2 program"));
        }

        [Theory]
        [InlineData(typeof(AlgoW25QxxRx))]
        [InlineData(typeof(W25R064Xx.AlgoW25R064Xx))]
        public void AStatusRegister3ThatCannotBeReadStopsTheBlockUnlock(System.Type type)
        {
            // The algorithm is built by reflection and wired to a simulated part sized
            // NumUserPages times PageSize, and Init then fills its operation lists. PowerUp is not
            // run here.
            var algo = (AlgoW25)System.Activator.CreateInstance(type);
            algo.FpgaApi = new AlgoFpgaApiv04(new SimulatedW25Part(algo.ChipId, algo.NumUserPages * algo.PageSize));
            algo.Init();
            // Single also checks that exactly one pre-region operation is the block unlock,
            // whichever of the two types the algorithm uses.
            var unlock = algo.PreRegionOperations.Single(o => o is W25QxxRx.AlgoW25QxxRx_ClearFlexBlocks || o is W25R064Xx.AlgoW25R064XxClearWriteProtection);

            // Not powered up, the part answers no read.
            Assert.Equal(ErrorCodes.IoFailure, Assert.Throws<ViperException>(unlock.Run).ErrorCode);
        }

        [Fact]
        public void ThePartNamesOfferTheDeviceOfTheMenu()
        {
            using var bench = new Bench();

            // A bare algorithm name with no job must still succeed and print the part names.
            Assert.Equal(0, bench.Run("AlgoW25R064Xx"));

            Assert.Contains("Part names: W25R512JVEIN", bench.Output);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(4)]
        public void EachDieReportsItsUniqueIdAndHasItsRegistersVerified(int dies)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(700, 1));

            // --dies gives the simulated part its die count and NumberOfDies gives it to the
            // algorithm. The first job programs, and the second, a --job 1 run, checks the same
            // image and reads region 1.
            Assert.Equal(0, bench.Run($"AlgoW25Q512Xx --dies {dies} --set NumberOfDies={dies} --bce 3 program 0=img.bin --job 1 --bce 0 program 0=img.bin read 1=x.bin"));

            // Each die's ID is kept under its own key: UniqueIdDie0, UniqueIdDie1 and so on.
            var ids = Enumerable.Range(0, dies).Select(die => (string)bench.DeviceInfo(0)["DeviceInformation"][$"UniqueIdDie{die}"]).ToArray();
            Assert.Equal(dies, ids.Distinct().Count());
            Assert.All(ids, id => Assert.Equal(24, id.Length));
            // There is no key for the index equal to dies, for example UniqueIdDie2 when dies is
            // 2, so only the dies that are present are reported.
            Assert.Null(bench.DeviceInfo(0)["DeviceInformation"][$"UniqueIdDie{dies}"]);
            // The second job reads the IDs again and must report the same values in the same
            // order.
            Assert.Equal(ids, Enumerable.Range(0, dies).Select(die => (string)bench.DeviceInfo(1)["DeviceInformation"][$"UniqueIdDie{die}"]));
        }
    }
}
