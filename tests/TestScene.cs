using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program's scene as the README starts it, in one working folder for the whole run
/// (the log path is chosen once a process). Each test quits its scene when it ends.
/// </summary>
public abstract class SceneTest : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tuner-tests-" + Environment.ProcessId);
    public static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Sample.augee");

    // Starts as a new process would: no saved prefs, no config loaded, no simulation, no ECU, tuning off.
    protected static void Fresh(bool dyno = false)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "log"));
        Directory.CreateDirectory(Path.Combine(Folder, "Assets", "Resources"));
        foreach (string name in new[] { "Sample.augee", "sfx_beep.wav", "rollin.wav" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Folder, "Assets", "Resources", name), true);
        Directory.SetCurrentDirectory(Folder);
        File.Delete("PlayerPrefs.txt");
        File.Delete("dynotuner.txt");
        if (dyno)
            File.WriteAllText("dynotuner.txt", string.Empty);
        GridFlags.config = null;
        GridFlags.simulateDataLogger = false;
        GridFlags.dynoInterfaceEnabled = false;
        GridFlags.syncedWithECU = false;
        VelrotroConfigDataHandler.serialHandler = null;
        GridFlags.mTuningMode = false;
        GridFlags.gridDataChanged = false;
    }

    protected static string Text(string objectName)
    {
        return GameObject.Find(objectName).GetComponent<TextMesh>().text;
    }

    protected static USARTLiveDataPacket_001 Packet(ushort engineSpeed, ushort manifoldPressure)
    {
        USARTLiveDataPacket_001 packet = new USARTLiveDataPacket_001 { analogue_values = new byte[8], sensor_values = new ushort[8] };
        packet.engineSpeed = engineSpeed;
        packet.sensor_values[3] = manifoldPressure;
        return packet;
    }

    public void Dispose()
    {
        ScenePlayer.Run("quit");
    }
}
