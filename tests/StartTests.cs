/*
 * Runs each algorithm through Bench on the simulated part and checks the main-array jobs: program
 * and read back, verify only, erase, blank check, smart erase, and a read with no region. The exit
 * code of each run marks pass (0) or failure (1), and the printed output carries the failure codes
 * and messages that the asserts search for. In these tests, --bce 1 leaves the array blank, 2 adds
 * a blank check, 4 skips the erase on a blank part, 3 comes before programming, and 0 is used for
 * verify-only jobs.
 */
using System.Linq;
using Xunit;

namespace AlgoWinW25.Tests
{
    /// <summary>
    /// Program, verify, erase, blank check and read of the flash array, for each algorithm, run
    /// through the example host on the simulated part.
    /// </summary>
    public class StartTests
    {
        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void ProgramThenReadGivesTheImageAndBlankBeyond(string algorithm)
        {
            using var bench = new Bench();
            var image = bench.Write("img.bin", Bench.Pattern(1000, 1));

            // The image is 1000 bytes, so the read must hold it at offsets 0 to 999 and blank
            // bytes from offset 1000 on.
            Assert.Equal(0, bench.Run($"{algorithm} --job 0 --bce 3 program 0=img.bin read 0=out.bin"));

            var read = bench.Read("out.bin");
            Assert.Equal(image, read.Take(image.Length));
            Assert.True(Bench.Blank(read, image.Length));
        }

        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void VerifyOnlyFailsAtTheFirstDifferingAddressAndPassesOnTheSameData(string algorithm)
        {
            using var bench = new Bench();
            var image = bench.Write("img.bin", Bench.Pattern(1000, 1));
            var other = image.ToArray();
            // Flipping bit 0x40 of byte 0x105 creates the one differing address that the failure
            // message must name.
            other[0x105] ^= 0x40;
            bench.Write("other.bin", other);

            // With the same image in both jobs, the --job 1 run only verifies and passes.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 program 0=img.bin --job 1 --bce 0 program 0=img.bin"));
            // With the changed image, the verify reports 0x00000105, the first differing address,
            // in eight hex digits.
            Assert.Equal(1, bench.Run($"{algorithm} --bce 3 program 0=img.bin --job 1 --bce 0 program 0=other.bin"));
            Assert.Contains("FAILED DevVerify", bench.Output);
            Assert.Contains("verify failed at 0x00000105", bench.Output);
        }

        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void EraseLeavesTheArrayBlank(string algorithm)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(5000, 2));

            // The second job erases without programming, and the read of the whole array must then
            // be blank.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 program 0=img.bin --bce 1 program read 0=out.bin"));

            Assert.True(Bench.Blank(bench.Read("out.bin")));
        }

        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void BlankCheckPassesOnABlankPartAndFailsOnAProgrammedOne(string algorithm)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(300, 3));

            // On a fresh part, the blank check alone passes.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 2 program"));
            // After the first job programs 300 bytes, the second job's blank check finds data and
            // fails.
            Assert.Equal(1, bench.Run($"{algorithm} --bce 3 program 0=img.bin --bce 2 program"));
            Assert.Contains("FAILED DevVerifyBlank", bench.Output);
        }

        [Theory]
        [MemberData(nameof(Bench.All), MemberType = typeof(Bench))]
        public void SmartEraseSkipsTheEraseOnlyWhenBlank(string algorithm)
        {
            using var bench = new Bench();
            bench.Write("img.bin", Bench.Pattern(300, 4));
            var second = bench.Write("second.bin", Bench.Pattern(300, 5));

            Assert.Equal(0, bench.Run($"{algorithm} --bce 4 program 0=img.bin program 0=second.bin read 0=out.bin"));

            // Output sections follow the "== " markers. Section 1 is the first job, which finds
            // the part blank and skips its erase. Section 2 meets the first image and must erase
            // before programming second.bin.
            var jobs = bench.Output.Split("== ");
            Assert.Contains("skipped: already blank", jobs[1]);
            Assert.DoesNotContain("skipped", jobs[2]);
            Assert.Equal(second, bench.Read("out.bin").Take(second.Length));
        }

        /// <summary>
        /// The refusal message is the same for every algorithm, including plain AlgoW25, but each
        /// reports a different error code, and each case pins that code.
        /// </summary>
        [Theory]
        [InlineData("AlgoW25", "BadOption")]
        [InlineData("AlgoW25QxxBx", "InvalidConfiguration")]
        [InlineData("AlgoW25QxxEw", "InvalidConfiguration")]
        [InlineData("AlgoW25QxxFx", "ViperThirdPartyInitialization")]
        [InlineData("AlgoW25QxxRx", "InternalError")]
        [InlineData("AlgoW25XxxCl", "RequestedOperationInvalidOrNotSupported")]
        [InlineData("AlgoW25Q512Xx", "InvalidRegion")]
        [InlineData("AlgoW25QxxPW", "AlgoCsmFailureGeneralFailure")]
        [InlineData("AlgoW25R064Xx", "HardwareError")]
        public void ReadWithoutARegionIsRefused(string algorithm, string errorCode)
        {
            using var bench = new Bench();

            // A read with no region=file pair leaves the job without a region, so the run fails
            // with exit code 1.
            Assert.Equal(1, bench.Run($"{algorithm} read"));

            Assert.Contains($"FAILED {errorCode}: ConstructOperationQueue has been called without a region enabled.", bench.Output);
        }
    }
}
