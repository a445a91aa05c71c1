using System.Runtime.InteropServices;

namespace ValraLor.Client.Utils;

/// <summary>
/// Resolutions of the primary display, written as "WIDTHXHEIGHT" with an upper-case X.
/// </summary>
internal static class Screen
{
    private const int EnumCurrentSettings = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    /// <summary>Current mode of the primary display; empty when it cannot be read.</summary>
    public static string GetDesktopResolution() =>
        TryGetMode(EnumCurrentSettings, out var mode) ? Format(mode) : string.Empty;

    /// <summary>Every distinct mode the primary display offers, in the driver's order.</summary>
    public static List<string> GetAllScreen()
    {
        var result = new List<string>();
        for (var i = 0; TryGetMode(i, out var mode); i++)
        {
            var text = Format(mode);
            if (!result.Contains(text))
                result.Add(text);
        }

        return result;
    }

    private static bool TryGetMode(int index, out DevMode mode)
    {
        mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettings(null, index, ref mode) && mode.PelsWidth > 0 && mode.PelsHeight > 0;
    }

    private static string Format(DevMode mode) => $"{mode.PelsWidth}X{mode.PelsHeight}";
}
