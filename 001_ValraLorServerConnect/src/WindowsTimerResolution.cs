/*
 * Asks Windows for a 1 ms system timer period through winmm while a caller says it is needed, and
 * gives it back when no longer needed or on dispose. On builds 22000 and later it also sets the
 * process power-throttling policy so that Windows does not ignore the process's timer resolution
 * request. Two flags record which of these changes actually took effect, so release undoes only
 * those. A failed or unavailable timer request turns support off, so later requests return early.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ValraLor.ServerConnect;

internal sealed class WindowsTimerResolution : IDisposable {
    /// <summary>
    /// The same period must be passed to timeBeginPeriod and timeEndPeriod so that each release
    /// matches its request.
    /// </summary>
    private const uint RequestedPeriodMs = 1;
    private const uint TimerrNoError = 0;
    private const int ProcessPowerThrottling = 4;
    private const uint ProcessPowerThrottlingCurrentVersion = 1;
    private const uint ProcessPowerThrottlingIgnoreTimerResolution = 0x4;
    private readonly ILogger _logger;
    /// <summary>
    /// Starts true only on Windows and is cleared after a failed or unavailable timer request, so
    /// later SetRequired(true) calls return early.
    /// </summary>
    private bool _supported = OperatingSystem.IsWindows();
    private bool _active;
    /// <summary>
    /// Set only after SetProcessInformation succeeds, so Release knows whether the policy still has
    /// to be reset.
    /// </summary>
    private bool _powerThrottlingOverrideActive;
    private bool _disposed;

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int SetProcessInformation(
        nint process,
        int processInformationClass,
        ref ProcessPowerThrottlingState processInformation,
        uint processInformationSize);

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeBeginPeriod(uint periodMs);

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeEndPeriod(uint periodMs);

    public WindowsTimerResolution(ILogger logger) {
        _logger = logger;
    }

    /// <summary>
    /// Repeated true calls acquire once while _active; false releases whatever is held; every call
    /// does nothing after Dispose.
    /// </summary>
    public void SetRequired(bool required) {
        if (_disposed) {
            return;
        }
        if (!required) {
            Release();
            return;
        }
        if (!_supported || _active) {
            return;
        }
        try {
            // The policy is applied before the timer request, and it is rolled back on either
            // failure path below so that no half-applied state remains.
            SetTimerResolutionPowerPolicy(true);
            var result = timeBeginPeriod(RequestedPeriodMs);
            if (result != TimerrNoError) {
                _supported = false;
                SetTimerResolutionPowerPolicy(false);
                _logger.LogWarning(
                    "windows high-resolution timer request failed result={Result} resolutionMs={ResolutionMs}",
                    result,
                    RequestedPeriodMs);
                return;
            }
            _active = true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            _supported = false;
            SetTimerResolutionPowerPolicy(false);
            _logger.LogWarning(ex, "windows high-resolution timer unavailable");
        }
    }

    public void Dispose() {
        if (_disposed) {
            return;
        }
        Release();
        _disposed = true;
    }

    /// <summary>
    /// Clears _active before calling timeEndPeriod, so a failed or throwing release is not tried
    /// again.
    /// </summary>
    private void Release() {
        if (!_active && !_powerThrottlingOverrideActive) {
            return;
        }
        var wasActive = _active;
        _active = false;
        if (wasActive) {
            try {
                var result = timeEndPeriod(RequestedPeriodMs);
                if (result != TimerrNoError) {
                    _logger.LogWarning(
                        "windows high-resolution timer release failed result={Result} resolutionMs={ResolutionMs}",
                        result,
                        RequestedPeriodMs);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
                _logger.LogWarning(ex, "windows high-resolution timer release unavailable");
            }
        }
        // Runs even when the timer was not active, which covers the case where only the policy
        // override is still set.
        SetTimerResolutionPowerPolicy(false);
    }

    private void SetTimerResolutionPowerPolicy(bool enabled) {
        // On older builds this returns without setting the flag, so Release never tries to reset
        // the policy there.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) {
            return;
        }
        // A request that matches the current state makes no system call, so repeated enable or
        // disable calls are cheap.
        if (enabled == _powerThrottlingOverrideActive) {
            return;
        }
        try {
            // Enabling sets the IgnoreTimerResolution bit in ControlMask with StateMask 0, which
            // turns off that throttling. Disabling passes ControlMask 0, which hands the choice
            // back to the system.
            var state = new ProcessPowerThrottlingState {
                Version = ProcessPowerThrottlingCurrentVersion,
                ControlMask = enabled ? ProcessPowerThrottlingIgnoreTimerResolution : 0,
                StateMask = 0
            };
            var ok = SetProcessInformation(
                GetCurrentProcess(),
                ProcessPowerThrottling,
                ref state,
                (uint)Marshal.SizeOf<ProcessPowerThrottlingState>());
            // A zero result means failure; the flag stays unchanged, so a later call tries again.
            if (ok == 0) {
                _logger.LogWarning(
                    "windows timer-resolution power policy update failed enabled={Enabled} error={Error}",
                    enabled,
                    Marshal.GetLastWin32Error());
                return;
            }
            _powerThrottlingOverrideActive = enabled;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            _logger.LogWarning(ex, "windows timer-resolution power policy unavailable enabled={Enabled}", enabled);
        }
    }

    /// <summary>
    /// Field order and uint sizes must match the native layout, because Marshal.SizeOf of this
    /// struct is passed as the buffer size.
    /// </summary>
    private struct ProcessPowerThrottlingState {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
}
