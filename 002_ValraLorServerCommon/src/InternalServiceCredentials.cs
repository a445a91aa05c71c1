/*
 * Exposes GameHostControlToken as a public compile-time constant, which is copied into referencing
 * assemblies when they are built.
 */
namespace ValraLor.ServerCommon;

public static class InternalServiceCredentials
{
    public const string GameHostControlToken = "<GAME_HOST_CONTROL_TOKEN>";
}
