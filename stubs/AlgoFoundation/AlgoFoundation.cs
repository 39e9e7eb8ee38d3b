// Stand-in for the device-programmer host framework: error codes, device description enums,
// versioning and the device info report records. Written from the plug-in's callers.
namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        AlgoCsmFailureGeneralFailure,
        AlgoError,
        BadOption,
        ConstraintError,
        DevErase,
        DevVerify,
        DevVerifyBlank,
        DevWrite,
        DeviceHasErrors,
        DeviceIdNotMatched,
        EraseError,
        FailedToReadUniqueId,
        FailedToWrite,
        HardwareError,
        IdMismatch,
        InternalError,
        InvalidConfiguration,
        InvalidRegion,
        IoFailure,
        ParameterError,
        RequestedOperationInvalidOrNotSupported,
        SendCommandFailed,
        StandardAlgoFail,
        StandardAlgoVerifyFail,
        ValueDoNotMatch,
        VerificationError,
        VerifyDataFailed,
        ViperThirdPartyInitialization
    }

    public enum ManufacturerList
    {
        Macronix,
        Winbond
    }

    /// <summary>
    /// I/O voltage of the socket, in mV.
    /// </summary>
    public enum VoltageLevel
    {
        V1_8 = 1800,
        V3_3 = 3300
    }

    /// <summary>
    /// SPI clock, in kHz.
    /// </summary>
    public enum ClockFrequency
    {
        MHz1 = 1000,
        MHz6 = 6000,
        MHz20 = 20000,
        MHz24 = 24000,
        MHz25 = 25000,
        MHz33p3 = 33300
    }

    public class AlgoVersioning
    {
        public string ApiVersion { get; }

        public AlgoVersioning(string apiVersion)
        {
            ApiVersion = apiVersion;
        }
    }

    /// <summary>
    /// Device information group; empty unless a report fills its own records.
    /// </summary>
    public class DeviceInfo
    {
    }

    public class UniqueIdRecord<T>
    {
        public T UniqueId { get; }

        public UniqueIdRecord(T uniqueId)
        {
            UniqueId = uniqueId;
        }
    }

    public class DeviceInfoRecord<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public T1 DutId { get; }
        public T2 ManufacturerId { get; }
        public T3 DeviceId { get; }
        public T4 UniqueId { get; }
        public T5 StatusRegisterBefore { get; }
        public T6 StatusRegisterAfter { get; }
        public T7 ProgrammedBytes { get; }
        public T8 Failures { get; }

        public DeviceInfoRecord(T1 dutId, T2 manufacturerId, T3 deviceId, T4 uniqueId, T5 statusRegisterBefore,
            T6 statusRegisterAfter, T7 programmedBytes, T8 failures)
        {
            DutId = dutId;
            ManufacturerId = manufacturerId;
            DeviceId = deviceId;
            UniqueId = uniqueId;
            StatusRegisterBefore = statusRegisterBefore;
            StatusRegisterAfter = statusRegisterAfter;
            ProgrammedBytes = programmedBytes;
            Failures = failures;
        }
    }

    public class DeviceInfoReport<TInfo, TFormat>
    {
        public TInfo Info { get; }
        public TFormat Format { get; }

        public DeviceInfoReport(TInfo info, TFormat format)
        {
            Info = info;
            Format = format;
        }
    }

    public class DeviceInfoReport<TVersion, TInfo, TFormat> : DeviceInfoReport<TInfo, TFormat>
    {
        public TVersion Version { get; }

        public DeviceInfoReport(TVersion version, TInfo info, TFormat format) : base(info, format)
        {
            Version = version;
        }
    }
}
