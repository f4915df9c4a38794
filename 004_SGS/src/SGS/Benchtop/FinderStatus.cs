/*
 * Two finder status enums. FinderStatus names acquisition and waiting phases, while the
 * byte-backed FinderStatusType is the type that IDevice.SetFinderStatus takes.
 */
namespace Obrinex.SGS.Benchtop
{
    public enum FinderStatus
    {
        AcquireInternalDark,
        AcquireInternalWhite,
        Recalibration,
        AcquireBlackReference,
        AcquireWhiteReference,
        AcquireTransflectanceInsert,
        AcquireSample,
        Waiting,
        Idle,
    }

    public enum FinderStatusType : byte
    {
        Busy,
        Idle,
        Sleep,
        Error,
        Acquisition,
        FastWarmup,
        Parking,
    }
}
