/*
 * Defines immutable records that carry game-session events, per-player session state, state
 * changes and room system messages. The event record has two constructors, so the one used for
 * JSON binding is marked explicitly and ten-argument deconstruction keeps working. The other
 * records are plain positional records with value equality and no extra logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValraLor.ServerCommon {
    /// <summary>
    /// Trailing parameters default to null, so callers can build an event from the first seven
    /// values alone.
    /// </summary>
    public sealed record GameSessionEventDto(
        GameSessionRef Session,
        GameSessionEventKind Kind,
        GameSessionEventSource Source,
        int Uid,
        IReadOnlyList<int> RosterUids,
        long Sequence,
        DateTimeOffset OccurredAt,
        GameEndReason? FailureReason = null,
        int?            Progress       = null,
        long?           ConnectionEpoch = null,
        string?         FailureDetail  = null) {
        /// <summary>
        /// Marks this ten-parameter overload as the one System.Text.Json binds to; it forwards null
        /// for FailureDetail to the primary constructor.
        /// </summary>
        [JsonConstructor]
        public GameSessionEventDto(
            GameSessionRef Session,
            GameSessionEventKind Kind,
            GameSessionEventSource Source,
            int Uid,
            IReadOnlyList<int> RosterUids,
            long Sequence,
            DateTimeOffset OccurredAt,
            GameEndReason? FailureReason,
            int? Progress,
            long? ConnectionEpoch)
            : this(Session, Kind, Source, Uid, RosterUids, Sequence, OccurredAt,
                  FailureReason, Progress, ConnectionEpoch, null) {
        }

        /// <summary>
        /// Lets callers deconstruct into ten variables, leaving out FailureDetail, alongside the
        /// eleven-part form the positional record already provides.
        /// </summary>
        public void Deconstruct(
            out GameSessionRef Session,
            out GameSessionEventKind Kind,
            out GameSessionEventSource Source,
            out int Uid,
            out IReadOnlyList<int> RosterUids,
            out long Sequence,
            out DateTimeOffset OccurredAt,
            out GameEndReason? FailureReason,
            out int? Progress,
            out long? ConnectionEpoch) {
            Session         = this.Session;
            Kind            = this.Kind;
            Source          = this.Source;
            Uid             = this.Uid;
            RosterUids      = this.RosterUids;
            Sequence        = this.Sequence;
            OccurredAt      = this.OccurredAt;
            FailureReason   = this.FailureReason;
            Progress        = this.Progress;
            ConnectionEpoch = this.ConnectionEpoch;
        }
    }

    /// <summary>
    /// Progress and FailureReason default to null, so a state can be built from Milestone and
    /// Health alone.
    /// </summary>
    public sealed record PlayerSessionStateDto(
        PlayerMilestone      Milestone,
        PlayerHealth         Health,
        int?                 Progress      = null,
        GameEndReason?        FailureReason = null);

    /// <summary>
    /// Milestone, Health, Progress and FailureReason are nullable but have no defaults, so every
    /// caller must pass each of them, even as null.
    /// </summary>
    public sealed record GameSessionStateChangedDto(
        GameSessionRef Session,
        GameSessionPhase GlobalPhase,
        int Uid,
        PlayerMilestone?     Milestone,
        PlayerHealth?        Health,
        int?                 Progress,
        GameEndReason?        FailureReason,
        int                  ElapsedSeconds);

    /// <summary>
    /// Session defaults to null, so a message can be built without naming a session.
    /// </summary>
    public sealed record RoomSystemMessageDto(
        string MessageKey,
        int RoomId,
        RoomSystemMessageScope Scope,
        RoomSystemMessageLevel Level,
        string Text,
        GameSessionRef? Session = null);
}
