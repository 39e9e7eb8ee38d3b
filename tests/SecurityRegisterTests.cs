/*
 * Programs, reads, verifies, erases and blank-checks the three security registers, which the
 * command lines address as regions 1 to 3, through Bench on the simulated part. Locking comes from
 * the StatusReg2 setting, so the lock tests rely on the order of jobs within one run: the first
 * job can still program register 1, and later jobs find it locked.
 */
using System.Linq;
using Xunit;

namespace AlgoWinW25.Tests
{
    /// <summary>
    /// The three security registers, regions 1 to 3, of the seven algorithms that have them.
    /// </summary>
    public class SecurityRegisterTests
    {
        /// <summary>
        /// The algorithm names are split on spaces into one theory case each.
        /// </summary>
        public static TheoryData<string> WithSecurityRegisters =>
            new TheoryData<string>("AlgoW25QxxBx AlgoW25QxxEw AlgoW25QxxFx AlgoW25QxxRx AlgoW25Q512Xx AlgoW25QxxPW AlgoW25R064Xx".Split(' '));

        [Theory]
        [MemberData(nameof(WithSecurityRegisters))]
        public void ProgrammedRegistersReadBackAndTheOtherStaysBlank(string algorithm)
        {
            using var bench = new Bench();
            var a = bench.Write("a.bin", Bench.Pattern(200, 1));
            var c = bench.Write("c.bin", Bench.Pattern(256, 3));

            // Regions 1 and 3 get data and region 2 is left untouched; all three are then read
            // into files.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 program 1=a.bin 3=c.bin read 1=x.bin 2=y.bin 3=z.bin"));

            Assert.Equal(a, bench.Read("x.bin").Take(200));
            // a is 200 bytes, so register 1 must be blank from offset 200 to its end. z.bin must
            // equal the 256-byte c exactly.
            Assert.True(Bench.Blank(bench.Read("x.bin"), 200));
            Assert.True(Bench.Blank(bench.Read("y.bin")));
            Assert.Equal(c, bench.Read("z.bin"));
        }

        [Theory]
        [InlineData("AlgoW25QxxBx", "CoddCwspInfo", "ProgrammedBytes", "Failures")]
        [InlineData("AlgoW25QxxRx", "Info", "ProgrammedBytes", "Failures")]
        [InlineData("AlgoW25QxxPW", "keysValues", "programmedBytes", "failures")]
        public void VerifyCountsTheVerifiedBytesAndRecordsTheFailingOffset(string algorithm, string group, string programmedBytes, string failures)
        {
            using var bench = new Bench();
            var a = bench.Write("a.bin", Bench.Pattern(200, 1));
            // Flipping the lowest bit of byte 5 makes other.bin differ from the data the first job
            // wrote into register 1 at offset 5 only.
            a[5] ^= 0x01;
            bench.Write("other.bin", a);
            bench.Write("c.bin", Bench.Pattern(256, 3));

            // The second job is a --job 1 run without erase that checks register 1 against
            // other.bin, so it fails and the run returns 1.
            Assert.Equal(1, bench.Run($"{algorithm} --bce 3 program 1=a.bin 3=c.bin --job 1 --bce 0 program 1=other.bin"));

            // The counts are zero-padded decimal. Job 0 verified all 200 bytes, and job 1 stopped
            // after the 5 bytes that come before the difference.
            Assert.Equal("00000200", (string)bench.DeviceInfo(0)[group][programmedBytes]);
            Assert.Equal("None", (string)bench.DeviceInfo(0)[group][failures]);
            Assert.Equal("00000005", (string)bench.DeviceInfo(1)[group][programmedBytes]);
            // The failing address 0x00001005 is offset 5 within security register 1, which the
            // expected text places at 0x1000.
            Assert.StartsWith("Security Register 1 Verify ERROR: verify failed at 0x00001005", (string)bench.DeviceInfo(1)[group][failures]);
        }

        [Theory]
        [MemberData(nameof(WithSecurityRegisters))]
        public void ALockedRegisterRefusesProgrammingBeforeTheEraseAndTheOthersStillProgram(string algorithm)
        {
            using var bench = new Bench();
            var image = bench.Write("img.bin", Bench.Pattern(1000, 1));
            var a = bench.Write("a.bin", Bench.Pattern(256, 1));
            var b = bench.Write("b.bin", Bench.Pattern(256, 2));

            // StatusReg2 0x0A: QE and LB1, the lock bit of security register 1.
            Assert.Equal(1, bench.Run($"{algorithm} --bce 3 --set StatusReg2=0x0A program 0=img.bin 1=a.bin --bce 1 program 1=b.bin"));
            Assert.Contains("FAILED DeviceHasErrors", bench.Output);
            // In this run the second job programs the unlocked register 2 without an erase. The
            // reads must show the image, a still in register 1, and b in register 2.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 --set StatusReg2=0x0A program 0=img.bin 1=a.bin --bce 0 program 2=b.bin read 0=out.bin 1=x.bin 2=y.bin"));

            Assert.Equal(image, bench.Read("out.bin").Take(image.Length));
            Assert.Equal(a, bench.Read("x.bin"));
            Assert.Equal(b, bench.Read("y.bin"));
        }

        [Theory]
        [InlineData("AlgoW25QxxBx")]
        [InlineData("AlgoW25QxxRx")]
        [InlineData("AlgoW25Q512Xx")]
        [InlineData("AlgoW25R064Xx")]
        public void EraseSkipsLockedRegistersAndErasesTheOthers(string algorithm)
        {
            using var bench = new Bench();
            var a = bench.Write("a.bin", Bench.Pattern(256, 1));
            bench.Write("b.bin", Bench.Pattern(256, 2));

            // The second job erases without an image. Locked register 1 keeps a, while register 2
            // is erased.
            Assert.Equal(0, bench.Run($"{algorithm} --bce 3 --set StatusReg2=0x0A program 1=a.bin 2=b.bin --bce 1 program read 1=x.bin 2=y.bin"));

            Assert.Equal(a, bench.Read("x.bin"));
            Assert.True(Bench.Blank(bench.Read("y.bin")));
        }

        [Fact]
        public void BlankCheckOfARegisterPassesWhenErasedAndFailsWhenProgrammed()
        {
            using var bench = new Bench();
            bench.Write("a.bin", Bench.Pattern(256, 1));

            // Two jobs each blank-check register 1 before programming it. The first finds it blank
            // and programs a.bin; the second finds that data and fails.
            Assert.Equal(1, bench.Run("AlgoW25QxxBx --bce 2 program 1=a.bin program 1=a.bin"));

            // The number of "BlankCheck: 1" lines is the number of split pieces minus one, so 2
            // means both jobs reached the check.
            Assert.Equal(2, bench.Output.Split("BlankCheck: 1").Length - 1);
            Assert.Contains("FAILED DevVerifyBlank: Security Register 1 BlankCheck", bench.Output);
        }
    }
}
