// Stand-in for the device-programmer host framework: the job selections the host passes to every
// algorithm. Compared by value.
namespace AlgoBase
{
    /// <summary>
    /// Job process: program then verify, or verify only.
    /// </summary>
    public enum AlgorithmControlList
    {
        ProgramVerify = 0,
        Verify = 1
    }

    /// <summary>
    /// Blank check / erase selection; 0 is none.
    /// </summary>
    public enum JobBceProcessControlList
    {
        Erase = 1,
        ProgramVerify = 2,
        EraseProgram = 3,
        BlankCheckEraseProgramVerify = 4
    }
}
