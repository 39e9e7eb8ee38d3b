// Stand-in for the device-programmer host framework's driver interface: the operation contracts
// the host runs, the queue entries, the flow and release enums and the configuration attribute.
// Written from the plug-in's callers; only the members they use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public enum ExecutionFlowType
    {
        TypeProgramming,
        TypeRead
    }

    /// <summary>
    /// Queue entry types. Entries that carry regions and no operation are acted on by the host by
    /// type (SmartEraseBlankCheck, BlankCheck, Program, Verify, Read); entries that carry an
    /// operation are run whatever their type.
    /// </summary>
    public enum DriverOperationType
    {
        SmartEraseBlankCheck,
        BlankCheck,
        Program,
        Verify,
        Read,
        RunPreRegionOperation,
        RunErase,
        Execute,
        Erase,
        RunOperation,
        RunSettingIndependant,
        PreRegionOps,
        RegionOps,
        Run,
        RegionIndependentRun,
        NonArrayOperation,
        EraseFlash
    }

    public enum DriverReleaseStatus
    {
        InDevelopment,
        Production
    }

    public enum ConfigurationAccess
    {
        AccessHidden,
        ReadWrite,
        ReadWriteConfiguration
    }

    public enum ConfigurationPresentation
    {
        Settings,
        DecimalByte,
        Hex
    }

    /// <summary>
    /// Marks a property the host lets the user set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ConfigurableAttribute : Attribute
    {
        public string DisplayName { get; }
        public ConfigurationAccess Access { get; }
        public string Description { get; }
        public ConfigurationPresentation Presentation { get; }

        public ConfigurableAttribute() : this(null, ConfigurationAccess.ReadWrite, null, ConfigurationPresentation.Settings)
        {
        }

        public ConfigurableAttribute(ConfigurationAccess access) : this(null, access, null, ConfigurationPresentation.Settings)
        {
        }

        public ConfigurableAttribute(string displayName, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation)
        {
            DisplayName = displayName;
            Access = access;
            Description = description;
            Presentation = presentation;
        }
    }

    public class DriverValidationError
    {
        public int Code { get; }
        public string Message { get; }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Code}: {Message}";
        }
    }

    public class DriverOperation
    {
        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }

        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>
    /// A part of the user data for one region: bytes from StartAddress, Length long.
    /// </summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; }
        public long StartAddress { get; }
        public long Length { get; }

        public MemoryRange(int memoryRegionIndex, long startAddress, long length)
        {
            MemoryRegionIndex = memoryRegionIndex;
            StartAddress = startAddress;
            Length = length;
        }
    }

    public interface IOperation
    {
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long NumberOfSlices { get; }
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// Consecutive slices of a region, handed to a slice operation with their data.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    public interface ISliceOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface ISliceOperationV3
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange(int[] rangeCrcs);
    }

    /// <summary>
    /// Writes the data the host hands it between BeginWrite and EndWrite.
    /// </summary>
    public interface IConsumeData : IOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    /// <summary>
    /// Compares the part against the data the host hands it between BeginWrite and EndWrite.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    /// <summary>
    /// Compares the part against RepeatData, repeated over each slice.
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    /// <summary>
    /// Reads a slice of the part into the slice's data.
    /// </summary>
    public interface IProduceData : IOperation
    {
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }
}
