using ValraLor.ServerCommon;
using System.Runtime.CompilerServices;

namespace ValraLor.ServerConnect;

/// <summary>
/// Every field has its own backing store, so `with` copies all of them, including
/// _terminalReason, which the constructor never sets.
/// </summary>
public sealed record GameHostHandleResult
{
    private readonly bool _handled;
    private readonly System.Collections.Generic.IReadOnlyList<GameHostOutboundFrame> _outboundFrames;
    private readonly string _reason;
    private readonly System.Collections.Generic.IReadOnlyList<GameHostControlCommand> _controlCommands;
    private readonly System.Collections.Generic.IReadOnlyList<GameHostEventFact> _eventFacts;
    private readonly GameHostActionBatch _actionBatch;
    private readonly long? _dispatchSequence;
    /// <summary>
    /// This is set only through the TerminalReason initializer, so it stays null unless a caller
    /// sets it explicitly.
    /// </summary>
    private readonly GameEndReason? _terminalReason;
    /// <summary>初始化处理结果。</summary>
    /// <param name="Handled">是否由 Host 处理生命周期帧。</param>
    /// <param name="OutboundFrames">Host 产生的下行帧。</param>
    /// <param name="Reason">人类可读理由。</param>
    /// <param name="ControlCommands">Host 要求 Game 执行的控制命令。</param>
    /// <param name="EventFacts">Host 观测到的 typed 事实。</param>
    /// <param name="ActionBatch">Host 产出的本 Cell action batch。</param>
    /// <param name="DispatchSequence">Cell 对该输入返回的单调 dispatch sequence。</param>
    public GameHostHandleResult(bool Handled, System.Collections.Generic.IReadOnlyList<GameHostOutboundFrame> OutboundFrames, string Reason, System.Collections.Generic.IReadOnlyList<GameHostControlCommand>? ControlCommands = null, System.Collections.Generic.IReadOnlyList<GameHostEventFact>? EventFacts = null, GameHostActionBatch? ActionBatch = null, long? DispatchSequence = null)
    {
        // The lists are stored as passed in. The optional lists may stay null, and Controls and
        // Facts read null as empty.
        _handled = Handled;
        _outboundFrames = OutboundFrames;
        _reason = Reason;
        _controlCommands = ControlCommands;
        _eventFacts = EventFacts;
        _actionBatch = ActionBatch;
        _dispatchSequence = DispatchSequence;
    }

    /// <summary>是否已由 GameHost 消费。</summary>
    public bool Handled { get => _handled; init => _handled = value; }

    /// <summary>Host 产生的下行帧。</summary>
    public System.Collections.Generic.IReadOnlyList<GameHostOutboundFrame> OutboundFrames { get => _outboundFrames; init => _outboundFrames = value; }

    /// <summary>人类可读原因。</summary>
    public string Reason { get => _reason; init => _reason = value; }

    /// <summary>Host 请求 Game 执行的控制命令。</summary>
    public System.Collections.Generic.IReadOnlyList<GameHostControlCommand>? ControlCommands { get => _controlCommands; init => _controlCommands = value; }

    /// <summary>Host 生成的 typed 观测事实。</summary>
    public System.Collections.Generic.IReadOnlyList<GameHostEventFact>? EventFacts { get => _eventFacts; init => _eventFacts = value; }

    /// <summary>Host 产出的 typed 本 Cell action batch。</summary>
    public GameHostActionBatch? ActionBatch { get => _actionBatch; init => _actionBatch = value; }

    /// <summary>Node 记录的 Cell dispatch sequence。</summary>
    public long? DispatchSequence { get => _dispatchSequence; init => _dispatchSequence = value; }

    /// <summary>控制命令只读视图。</summary>
    public System.Collections.Generic.IReadOnlyList<GameHostControlCommand> Controls => ControlCommands ?? [];

    /// <summary>观测事实只读视图。</summary>
    public System.Collections.Generic.IReadOnlyList<GameHostEventFact> Facts => EventFacts ?? [];

    /// <summary>Host 观测到的 typed 终局。</summary>
    public GameEndReason? TerminalReason { get => _terminalReason; init => _terminalReason = value; }

    /// <summary>追加 typed 观测事实。</summary>
    public GameHostHandleResult WithFacts(params GameHostEventFact[] facts)
    {
        // With no facts, the same instance is returned rather than a copy.
        if (facts.Length == 0)
        {
            return this;
        }

        // Existing facts come first and new ones follow. For example, two existing plus one new
        // gives three in that order. `with` leaves this instance unchanged.
        return this with { EventFacts = [.. Facts, .. facts] };
    }

    /// <summary>创建未处理结果。</summary>
    public static GameHostHandleResult NotHandled(string reason) => new(false, [], reason);

    /// <summary>创建无下行帧的处理成功结果。</summary>
    public static GameHostHandleResult HandledNoOutput(string reason) => new(true, [], reason);

    /// <summary>创建带下行帧的处理成功结果。</summary>
    public static GameHostHandleResult HandledWithFrames(string reason, System.Collections.Generic.IReadOnlyList<GameHostOutboundFrame> outboundFrames) => new(true, outboundFrames, reason);

    /// <summary>创建带控制命令的处理成功结果。</summary>
    public static GameHostHandleResult HandledWithControls(string reason, System.Collections.Generic.IReadOnlyList<GameHostControlCommand> controls) => new(true, [], reason, controls);
}
