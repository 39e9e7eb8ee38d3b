using AlgoApi;
using AlgoEvroliaBase.StdOperations;

namespace AlgoWinW25
{
  public partial class AlgoW25
  {
    /// <summary>
    /// The FPGA API every operation receives; null when FpgaApi is another type.
    /// </summary>
    public AlgoFpgaApiv04 FpgaApiV04 { get; set; }

    /// <summary>
    /// The flash array region, region 0.
    /// </summary>
    public FlashOperationCrc32 FlashCrc32 { get; set; }

    /// <summary>
    /// One bit per security register chosen for programming: 0x08, 0x10, 0x20 for registers 1 to 3.
    /// </summary>
    public int OtpDataFlags { get; set; }
  }

  /// <summary>
  /// Blank check / erase selections as AlgoW25QxxFx names them.
  /// </summary>
  public enum W25BceProcessEnum
  {
    EraseOnly = 1,
    ProgramOnly = 2,
    EraseSR = 3,
    ProgramEraseSR = 4
  }
}
