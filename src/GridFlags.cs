using UnityEngine;

/// <summary>
/// Static flags and settings shared by the managers, the menus and the serial link.
/// </summary>
public static class GridFlags
{
    public const string TunerVersion = "1.0";

    public static string appDirectory = string.Empty;
    public static TunerConfig config;

    public static bool simulateDataLogger;
    public static bool dynoInterfaceEnabled;
    public static volatile int UDPPackets;

    public static bool syncedWithECU;
    public static int serialErrors;
    public static string ECUCodeVersion = string.Empty;
    public static int ECUCodeVersionInt;
    public static string ECUConfigDataLayoutVersion = string.Empty;

    /// <summary>
    /// GridRenderer copies this into its manip mode only when it loads a grid. After that, a loaded
    /// grid changes mode only through SetGridManipMode.
    /// </summary>
    public static bool mTuningMode;
    public static bool gridDataChanged;
    public static bool playbackMode;
    public static bool labelAllPoints;
    public static float zoomFactor;

    public static bool message;
    public static string messageText = string.Empty;
}
