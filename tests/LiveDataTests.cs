/*
 * Checks the live data manager three ways: conversions from one ECU packet fed directly, dyno
 * values sent as a JSON datagram over UDP to the running scene, and the CSV log the scene writes
 * while it simulates an engine. Latest reads the newest value of a stream by its type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class LiveDataTests : SceneTest
{
    private static float Latest(LiveDataTypes type)
    {
        return VelroTroLiveDataManager_001.GetLatestDataItemFromLiveDataType(type);
    }

    [Fact]
    public void AnEcuPacketGivesConvertedValuesInjectorDutyAndFuelUsage()
    {
        VelroTroLiveDataManager_001.Initialise();
        byte[] image = new byte[VelrotroConfigDataHandler.ConfigImageSize];
        // An otherwise empty image with option 28 at 2, the injector count that the duty comment
        // below relies on.
        image[28] = 2;
        VelrotroConfigDataHandler.activeConfigData = new VelroTroConfigData_001(image);

        USARTLiveDataPacket_001 packet = Packet(3000, 1000);
        packet.sensor_values[0] = 1380;
        packet.sensor_values[4] = 1200;
        packet.sensor_values[5] = 147;
        packet.injectorDeadTime = 50;
        packet.cylinderRequiredFuel = 2500;
        packet.ignitionMapAdvance = 52;
        // 0xFC is -4 as a signed byte, so this advance comes out negative.
        packet.ignitionAirTempAdvance = 0xFC;
        VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(packet);

        Assert.Equal(13.8f, Latest(LiveDataTypes.BatteryVoltage), 3);
        Assert.Equal(80f, Latest(LiveDataTypes.CoolantTemperature), 3);
        Assert.Equal(1f, Latest(LiveDataTypes.Lambda), 3);
        Assert.Equal(20f, Latest(LiveDataTypes.BaseIgnitionAdvance), 3);
        Assert.Equal(-2f, Latest(LiveDataTypes.IgnitionAirTempAdvance), 3);
        Assert.Equal(10f, Latest(LiveDataTypes.CompensatedFuelTime), 3);
        // A 40 ms window at 3000 RPM; 10 ms fuel and 1 ms dead time on each of 2 injectors.
        Assert.Equal(30f, Latest(LiveDataTypes.InjectorDuty), 3);
        // Each pulse is half of the 10 ms fuel plus the 1 ms dead time: 5 + 1 = 6.
        Assert.Equal(6f, Latest(LiveDataTypes.InjectorPulseLength), 3);
        Assert.Equal(1000f, Latest(LiveDataTypes.FuelEconomy), 3);
    }

    [Fact]
    public void DynoDatagramsOnUdpFillTheDynoStreamsAndPlayTheClip()
    {
        Fresh(dyno: true);
        ScenePlayer.Load(false);
        ScenePlayer.Run("wait 1");
        // Engine speed 6000 against roller speed 3000 gives the ratio of 2 checked below.
        VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(Packet(6000, 1000));

        int before = GridFlags.UDPPackets;
        using (UdpClient dyno = new UdpClient())
        {
            byte[] datagram = Encoding.UTF8.GetBytes("{\"ES\":3000,\"ETS\":200,\"EAR\":1,\"EL\":10,\"ED\":3000,\"EC\":2,\"ETA\":50,\"CI\":1,\"CO\":2,\"Time\":1}");
            // The running scene listens for dyno datagrams on port 8001 of the loopback address.
            dyno.Send(datagram, datagram.Length, "127.0.0.1", 8001);
        }
        // Up to 200 frames, about 10 ms apart, give the listener time to deliver the datagram.
        for (int i = 0; i < 200 && Latest(LiveDataTypes.DynoRollerSpeed) == 0; i++)
        {
            Thread.Sleep(10);
            ScenePlayer.Run("wait 1");
        }
        ScenePlayer.Run("screen");

        Assert.Equal(before + 1, GridFlags.UDPPackets);
        Assert.Equal(3000f, Latest(LiveDataTypes.DynoRollerSpeed));
        Assert.Equal(2f, Latest(LiveDataTypes.DynoRollerEngineSpeedRatio));
        // ETS 200 times 0.737562 lb-ft per N·m is 147.5124. Dividing by the ratio of 2 gives the
        // flywheel's 73.7562, and power is roller speed times torque over 5252.
        Assert.Equal(147.5124f, Latest(LiveDataTypes.DynoRollerTorque), 3);
        Assert.Equal(73.7562f, Latest(LiveDataTypes.FlywheelTorque), 3);
        Assert.Equal(3000f * 147.5124f / 5252f, Latest(LiveDataTypes.DynoRollerPower), 3);
        Assert.Contains("audio playing \"rollin\"", ScenePlayer.Dump());

        // Averaging over 0 samples takes the latest value, and the rest of the packet still lands.
        GridFlags.config.averagingSamples = 0;
        VelroTroLiveDataManager_001.ProcessDynoDataPacket("{\"ETS\":100,\"Time\":2}");
        // ETS 100 converts to 73.7562 lb-ft, which the averaged stream reports as 74.
        Assert.Equal(74f, Latest(LiveDataTypes.DynoRollerTorqueAveraged));
        Assert.Equal(2f, Latest(LiveDataTypes.DynoTime));
    }

    [Fact]
    public void EditorModeLogsTheSimulatedEngineWithOneHeaderThenRows()
    {
        Fresh();
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A locale with decimal commas must not add columns to the rows.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            ScenePlayer.Load(true);
            ScenePlayer.Run("wait 60");
            ScenePlayer.Run("quit");
            VelroTroLiveDataManager_001.SaveLogData();
            ScenePlayer.Load(true);
            ScenePlayer.Run("wait 60");
            ScenePlayer.Run("quit");
            VelroTroLiveDataManager_001.SaveLogData();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Both sessions land in a single CSV file, and only its first line is a header.
        string[] lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(Folder, "log"), "*.csv").Single());
        Assert.Single(lines, l => l.StartsWith("Time (s), "));
        Assert.StartsWith("Time (s), ", lines[0]);
        string[] header = lines[0].Split(", ");
        // Every stream below the dyno ones appears in the header as name(unit).
        foreach (VelroTroLiveDataStream_001 stream in VelroTroLiveDataManager_001.dataStreams.Where(s => s.id < LiveDataTypes.DynoRollerSpeed))
            Assert.Contains(stream.streamName + "(" + stream.streamUnitString + ")", header);
        // Rows split on commas have two more fields than there are streams, which decimal commas
        // would break.
        Assert.Equal(VelroTroLiveDataManager_001.dataStreams.Count + 2, lines.Last().Split(',').Length);
        int speedColumn = Array.IndexOf(header, "Engine Speed(RPM)");
        string[] speeds = lines.Skip(1).Select(l => l.Split(',')[speedColumn]).ToArray();
        Assert.True(speeds.Length > 40);
        // More than 20 distinct speeds show that the simulated engine actually varied.
        Assert.True(speeds.Distinct().Count() > 20);
    }
}
