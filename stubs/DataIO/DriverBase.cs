// Stand-in for the device-programmer host framework's memory region base classes. Written from
// the plug-in's callers.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A region of the part: its slices, the operations that program, verify and read it, and the
    /// blank check operations.
    /// </summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSizeBytes { get; }
        public byte BlankValue { get; }
        public IDictionary<string, string> RegionFeatures { get; }
        public IList<IOperation> Operations { get; } = new List<IOperation>();
        public IList<IOperation> BlankCheckOperation { get; } = new List<IOperation>();

        public MemoryRegionV3(string name, long numberOfSlices, long sliceSizeBytes, byte blankValue,
            IDictionary<string, string> regionFeatures)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            BlankValue = blankValue;
            RegionFeatures = regionFeatures ?? new Dictionary<string, string>();
        }
    }

    public class MemoryRegionV4 : MemoryRegionV3
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankValue,
            long pageSize, bool readOnly, long startSlice, IDictionary<string, string> regionFeatures)
            : base(name, numberOfSlices, sliceSizeBytes, blankValue, regionFeatures)
        {
        }
    }
}
