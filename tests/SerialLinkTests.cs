/*
 * Drives the ECU serial interface over Linux pseudo-terminals opened through libc. One test runs a
 * separate ECU process with dotnet and checks that the scene connects, loads, follows live data,
 * tunes and saves to the file. The others feed hand-built packets, written in one write so they
 * arrive back to back, straight into an interface pumped by Poll.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

/// <summary>
/// The ECU serial link over pseudo-terminal pairs: against the ECU stand-in, and against raw bytes
/// the test writes on a pty master of its own.
/// </summary>
public class SerialLinkTests : SceneTest
{
    [DllImport("libc.so.6")]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

    [DllImport("libc.so.6")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc.so.6")]
    private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

    // A pty pair of the test's own: the tuner opens the slave, the test writes replies on the master.
    private static VelroTroECUInterface_001 OpenOnPty(out int master)
    {
        // openpty gives both ends, and ptsname on the master names the slave device, which the
        // interface opens at 19200 baud.
        openpty(out master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new VelroTroECUInterface_001(Marshal.PtrToStringAnsi(ptsname(master)), 19200);
    }

    private static void Send(int master, params byte[][] packets)
    {
        byte[] bytes = packets.SelectMany(p => p).ToArray();
        write(master, bytes, (IntPtr)bytes.Length);
    }

    private static byte[] EcuData(ushort codeVersion)
    {
        // A command 1 reply carrying the given code version and config layout 2, framed by
        // MakePacket.
        USARTECUDataPacket_001 p = new USARTECUDataPacket_001 { codeVersion = codeVersion, configDataLayout = 2 };
        p.commandHeader.command = 1;
        return USARTPacketUtil_001.MakePacket(p);
    }

    private static bool Poll(VelroTroECUInterface_001 ecu, Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Pumps the interface about every 10 ms for up to 5 seconds and returns whether the
        // condition finally held.
        while (!done() && watch.ElapsedMilliseconds < 5000)
        {
            ecu.ProcessNewSerialData();
            Thread.Sleep(10);
        }
        return done();
    }

    // Runs frames in real time until the condition holds, as the serial link needs.
    private static bool Frames(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
        {
            Thread.Sleep(10);
            ScenePlayer.Run("wait 1");
        }
        return done();
    }

    [Fact]
    public void TheTunerLoadsTunesAndSavesTheStandInEcu()
    {
        Fresh();
        string file = Path.Combine(Folder, "ecu.augee");
        // The ECU process works on a copy, so the test can read its saved bytes back.
        File.Copy(SamplePath, file, true);
        string dll = typeof(SerialLinkTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "EcuStandIn").Value;
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add(file);
        Process standIn = Process.Start(start);
        try
        {
            // The process's first output line names its port, and writing it as COMPORT lets the
            // scene find the ECU; a background thread queues every later line.
            File.WriteAllText("PlayerPrefs.txt", "COMPORT=" + standIn.StandardOutput.ReadLine());
            ConcurrentQueue<string> said = new ConcurrentQueue<string>();
            new Thread(() => { for (string line; (line = standIn.StandardOutput.ReadLine()) != null;) said.Enqueue(line); }) { IsBackground = true }.Start();
            ScenePlayer.Load(false);
            Assert.True(Frames(() => ScenePlayer.Dump().Contains("box \"ECU Connected\"")));
            Assert.Equal(107, GridFlags.ECUCodeVersionInt);
            Assert.Equal("2", GridFlags.ECUConfigDataLayoutVersion);

            ScenePlayer.Run("click Load ECU");
            Assert.True(Frames(() => Text("Graph Text") == "Base Fuel"));
            // A line on the process's standard input sets its engine speed, which must then reach
            // the live stream.
            standIn.StandardInput.WriteLine("set engineSpeed 3456");
            Assert.True(Frames(() => VelroTroLiveDataManager_001.GetLatestDataItemFromLiveDataType(LiveDataTypes.EngineSpeed) == 3456));

            // Base Fuel's first cell follows the options and its two step arrays.
            int before = BitConverter.ToUInt16(File.ReadAllBytes(file), 64);
            ScenePlayer.Run("click Tuning");
            ScenePlayer.Run("pick XAxis0");
            ScenePlayer.Run("pick ZAxis0");
            ScenePlayer.Run("hold UpArrow 3");
            // The edit goes out as a 416-byte RAM write at offset 0; Save EEPROM then persists it,
            // so the file cell rises by 3.
            Assert.True(Frames(() => said.Contains("write to RAM: 416 bytes at 0")));
            ScenePlayer.Run("click Save EEPROM");
            Assert.True(Frames(() => said.Any(l => l.StartsWith("saved"))));
            Assert.Equal(before + 3, BitConverter.ToUInt16(File.ReadAllBytes(file), 64));
        }
        finally
        {
            // The process is killed even when an assertion fails, so it does not outlive the test.
            standIn.Kill();
            standIn.WaitForExit();
        }
    }

    [Fact]
    public void BadCrcPacketIsDroppedAndCountedAndTheNextOneRead()
    {
        VelroTroECUInterface_001 ecu = OpenOnPty(out int master);
        int errors = GridFlags.serialErrors;
        byte[] bad = EcuData(99);
        // Inverting the first byte spoils the packet. It must be dropped and counted, while the
        // version 108 packet behind it is still read.
        bad[0] ^= 0xFF;
        Send(master, bad, EcuData(108));

        Assert.True(Poll(ecu, () => ecu.GetPacketCount > 0));
        Assert.Equal(1, ecu.GetPacketCount);
        Assert.Equal(108, GridFlags.ECUCodeVersionInt);
        Assert.True(GridFlags.serialErrors > errors);
    }

    [Fact]
    public void UnansweredRequestIsFreedAfterItsTimeOut()
    {
        VelroTroECUInterface_001 ecu = OpenOnPty(out int master);
        USARTCommandHeader_001 config = new USARTCommandHeader_001 { command = 2 };
        // An ECU data reply and a command 2 reply with 416 zero bytes bring the interface to the
        // state where the EEPROM image is received.
        Send(master, EcuData(107), USARTPacketUtil_001.MakePacket(config, new byte[416]));
        Assert.True(Poll(ecu, () => ecu.eepromReceivedPub));

        int errors = GridFlags.serialErrors;
        Stopwatch watch = Stopwatch.StartNew();
        ecu.GetLiveData();
        Assert.True(ecu.ECUProcessingCommand);
        Assert.True(Poll(ecu, () => !ecu.ECUProcessingCommand));
        // Nothing answers the live data request, so the busy flag must clear within 0.5 to 1.5
        // seconds, count one error and leave the port open.
        Assert.InRange(watch.ElapsedMilliseconds, 500, 1500);
        Assert.Equal(errors + 1, GridFlags.serialErrors);
        Assert.True(ecu.SerialPortIsOpen);
    }
}
