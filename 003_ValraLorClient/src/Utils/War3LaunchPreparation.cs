/*
 * Holds everything needed to start the game process and shape its window, and wraps it in a
 * success-or-failure result. A preparation step either returns Ok with a built request or returns
 * Fail with an error code and message. Callers test Success before reading Request, because a
 * failed result carries no request.
 */
using ValraLor.Client.Models;


namespace ValraLor.Client.Utils;

/// <summary>
/// Immutable launch settings: the init-only properties are set once, by the constructor or an
/// object initializer, and record with-expressions copy the request with selected values changed.
/// </summary>
public sealed record War3LaunchRequest
{
    public string GameExecutablePath { get; init; }
    public string Arguments { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public GameWindowMode WindowMode { get; init; }
    public bool EffectiveLockMouse { get; init; }
    public bool Topmost { get; init; }
    public int WindowedWidth { get; init; }
    public int WindowedHeight { get; init; }
    public int InitialClientWidth { get; init; }
    public int InitialClientHeight { get; init; }
    public bool WindowedLockMouse { get; init; }
    public bool WindowedTopmost { get; init; }
    public bool AltEnterEnabled { get; init; }
    public GameRenderMode RenderMode { get; init; }

    /// <summary>
    /// Assigns all fifteen parameters to their same-named properties in one tuple assignment. Both
    /// tuples must list members in the same order: swapping two same-typed entries, such as
    /// WindowedWidth and WindowedHeight, would still compile but store each value in the other
    /// property.
    /// </summary>
    public War3LaunchRequest(string GameExecutablePath, string Arguments, int Width, int Height,
        GameWindowMode WindowMode, bool EffectiveLockMouse, bool Topmost, int WindowedWidth,
        int WindowedHeight, int InitialClientWidth, int InitialClientHeight, bool WindowedLockMouse,
        bool WindowedTopmost, bool AltEnterEnabled, GameRenderMode RenderMode) =>
        (this.GameExecutablePath, this.Arguments, this.Width, this.Height, this.WindowMode,
            this.EffectiveLockMouse, this.Topmost, this.WindowedWidth, this.WindowedHeight,
            this.InitialClientWidth, this.InitialClientHeight, this.WindowedLockMouse,
            this.WindowedTopmost, this.AltEnterEnabled, this.RenderMode) =
            (GameExecutablePath, Arguments, Width, Height, WindowMode, EffectiveLockMouse,
                Topmost, WindowedWidth, WindowedHeight, InitialClientWidth, InitialClientHeight,
                WindowedLockMouse, WindowedTopmost, AltEnterEnabled, RenderMode);

    /// <summary>
    /// Lets callers unpack a request positionally, as in var (path, args, width, ...) = request, in
    /// the same order the constructor takes.
    /// </summary>
    public void Deconstruct(out string GameExecutablePath, out string Arguments, out int Width, out int Height,
        out GameWindowMode WindowMode, out bool EffectiveLockMouse, out bool Topmost, out int WindowedWidth,
        out int WindowedHeight, out int InitialClientWidth, out int InitialClientHeight, out bool WindowedLockMouse,
        out bool WindowedTopmost, out bool AltEnterEnabled, out GameRenderMode RenderMode) =>
        (GameExecutablePath, Arguments, Width, Height, WindowMode, EffectiveLockMouse,
            Topmost, WindowedWidth, WindowedHeight, InitialClientWidth, InitialClientHeight,
            WindowedLockMouse, WindowedTopmost, AltEnterEnabled, RenderMode) =
            (this.GameExecutablePath, this.Arguments, this.Width, this.Height, this.WindowMode,
                this.EffectiveLockMouse, this.Topmost, this.WindowedWidth, this.WindowedHeight,
                this.InitialClientWidth, this.InitialClientHeight, this.WindowedLockMouse,
                this.WindowedTopmost, this.AltEnterEnabled, this.RenderMode);
}

public sealed record War3LaunchPreparationResult(
    bool Success,
    War3LaunchRequest Request,
    War3LaunchError Error,
    string Message)
{
    /// <summary>
    /// Success leaves Message empty and sets Error to War3LaunchError.None.
    /// </summary>
    public static War3LaunchPreparationResult Ok(War3LaunchRequest request)
        => new(true, request, War3LaunchError.None, string.Empty);

    /// <summary>
    /// Request is null here, so reading it without checking Success yields null.
    /// </summary>
    public static War3LaunchPreparationResult Fail(War3LaunchError error, string message)
        => new(false, null, error, message);
}
