/*
 * Reasons for a forced client exit, with Unknown as 0.
 */
namespace ValraLor.ServerCommon;

public enum ForceExitKind
{
    Unknown = 0,
    Disconnect = 1,
    Maintenance = 2,
    Ban = 3,
    LoginReplaced = 4,
}
