/*
 * Adds per-die unique ID buffers and a die count to the shared W25 settings.
 */
namespace AlgoWinW25.W25Q512Xx
{
    public class AlgoW25Q512XxAlgorithmSettings : AlgoW25AlgorithmSettings
    {
        public byte[][] UniqueIds = { new byte[8], new byte[8], new byte[8], new byte[8] };
        public uint NumberOfDies;

        public AlgoW25Q512XxAlgorithmSettings(AlgoW25 classRef) : base(classRef)
        {
        }
    }
}
