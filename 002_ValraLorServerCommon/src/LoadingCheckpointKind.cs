/*
 * Loading checkpoint kinds, where the warning threshold is 1 and the abort threshold is 2.
 */
namespace ValraLor.ServerCommon;

public enum LoadingCheckpointKind
{
    WarningThreshold = 1,
    AbortThreshold = 2,
}
