/*
 * Bundles native and managed HUD render timing counters into one immutable value; the native
 * fields and ManagedSlowCount are uint, the other managed maxima long.
 */
namespace ValraLor.Client.Diagnostics;

/// <summary>
/// A readonly record struct, so instances compare by value across all twenty-one fields.
/// </summary>
internal readonly record struct HudRenderTimingDiagnostic(
    uint NativeSlowDelta,
    uint NativeSlowTotal,
    uint NativeBackend,
    uint NativeFlags,
    uint NativeTickLow,
    uint NativeHookUs,
    uint NativeComposeUs,
    uint NativeUploadUs,
    uint NativePresentUs,
    uint NativeSwapPolicyUs,
    uint NativeMaxHookUs,
    uint NativeMaxComposeUs,
    uint NativeMaxUploadUs,
    uint NativeMaxPresentUs,
    uint NativeMaxSwapPolicyUs,
    uint ManagedSlowCount,
    long ManagedTickGapMaxUs,
    long ManagedTickWorkMaxUs,
    long ManagedWpfRenderMaxUs,
    long ManagedCopyPixelsMaxUs,
    long ManagedPublishMaxUs);
