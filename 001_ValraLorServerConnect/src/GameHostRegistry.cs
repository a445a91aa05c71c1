/*
 * Declares the immutable records that GameHost registry code passes around: an active session,
 * expiration work carrying its handle result, and diagnostics.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

internal sealed record GameHostActiveSession(
    string SessionKey,
    GameHostSession Session,
    ArchiveUserLocal RepresentativeUser);

internal sealed record GameHostExpirationWork(
    string SessionKey,
    GameHostSession Session,
    ArchiveUserLocal RepresentativeUser,
    GameHostHandleResult Result);

/// <summary>
/// Phase is nullable, so a diagnostics value can report a State without any phase.
/// </summary>
internal readonly record struct GameHostRegistryDiagnostics(string State, GameHostPhase? Phase, bool CanAcceptConnection, bool CanDispatch);
