/*
 * Five device entry kinds with fixed values; the default value zero is FromList.
 */
namespace SeggerEDP;

public enum DeviceEntryType
{
    FromList = 0,
    AutoOK = 1,
    AutoMissing = 2,
    ManualMissing = 3,
    AutoSubstituted = 4
}
