// Device stand-in for the ECU. It is not part of the tuner: it plays the ECU end of the serial
// link on a pseudo-terminal pair, using the project's packet structs and CRC.
//
//   dotnet run --project stubs/EcuStandIn -- [image file] [--code-version N] [--layout N]
//
// The first line on stdout is the port to give the tuner (e.g. /dev/pts/3). RAM and EEPROM start
// from the image file (default Assets/Resources/Sample.augee); a save writes RAM back to it.
// Standard input takes "set FIELD VALUE" and "set FIELD INDEX VALUE" for the live packet.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public static class Program
{
    [DllImport("libc.so.6", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

    [DllImport("libc.so.6")]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc.so.6")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc.so.6")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc.so.6")]
    private static extern int tcsetattr(int fd, int when, byte[] termios);

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern IntPtr read(int fd, ref byte buffer, IntPtr count);

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

    private static readonly object mLock = new object();
    private static USARTLiveDataPacket_001 mLive;
    private static byte[] mRam;
    private static byte[] mEeprom;
    private static string mFile = "Assets/Resources/Sample.augee";
    private static ushort mCodeVersion = 107;
    private static ushort mLayout = 2;
    private static int mMaster;
    //------------------------------------------------------------------------------------------

    public static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--code-version")
                mCodeVersion = ushort.Parse(args[++i]);
            else if (args[i] == "--layout")
                mLayout = ushort.Parse(args[++i]);
            else
                mFile = args[i];
        }

        if (!File.Exists(mFile))
        {
            Console.Error.WriteLine("config image not found: " + Path.GetFullPath(mFile));
            return 1;
        }
        mEeprom = File.ReadAllBytes(mFile);
        mRam = (byte[])mEeprom.Clone();
        mLive = DefaultLivePacket();

        // The slave fd stays open here too, so the tuner can close and reopen the port without the
        // master seeing a hang-up. Raw mode keeps the pty from echoing or changing any byte.
        if (openpty(out mMaster, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
        {
            Console.Error.WriteLine("openpty failed: " + Marshal.GetLastWin32Error());
            return 1;
        }
        byte[] termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);

        Console.WriteLine(Marshal.PtrToStringAnsi(ptsname(mMaster)));
        Console.Out.Flush();
        Console.Error.WriteLine("ECU stand-in: " + mFile + " (" + mEeprom.Length + " bytes), code version " + mCodeVersion + ", layout " + mLayout);

        Thread input = new Thread(ReadCommands);
        input.IsBackground = true;
        input.Start();

        Serve();
        return 0;
    }
    //------------------------------------------------------------------------------------------

    private static USARTLiveDataPacket_001 DefaultLivePacket()
    {
        USARTLiveDataPacket_001 p = new USARTLiveDataPacket_001();
        p.analogue_values = new byte[] { 141, 100, 20, 80, 60, 100, 0, 0 };
        // Battery 13.8 V, air 25 C, throttle 5.0, MAP 1000 mBar, coolant 80 C, AFR 14.7, -, EGT 80 C.
        p.sensor_values = new ushort[] { 1380, 650, 50, 1000, 1200, 147, 0, 320 };
        p.injectorDeadTime = 50;
        p.fuelMapBaseValue = 1000;
        p.cylinderRequiredFuel = 1000;
        p.fuelCoolantTemperatureCompensation = 100;
        p.fuelAirTemperatureCompensation = 100;
        p.startupEnrichment = 100;
        p.ignitionMapAdvance = 32;
        p.ignitionCompensatedAdvance = 32;
        p.dwellTime = 30;
        p.closedLoopFuelCorrection = 100;
        p.engineSpeed = 900;
        return p;
    }
    //------------------------------------------------------------------------------------------

    // "set FIELD VALUE" or "set FIELD INDEX VALUE". End of input only ends this thread.
    private static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3 || words[0] != "set")
            {
                if (words.Length > 0)
                    Console.WriteLine("usage: set FIELD VALUE | set FIELD INDEX VALUE");
                continue;
            }
            try
            {
                FieldInfo field = typeof(USARTLiveDataPacket_001).GetField(words[1]);
                if (field == null)
                {
                    Console.WriteLine("no live data field " + words[1]);
                    continue;
                }
                lock (mLock)
                {
                    if (field.FieldType.IsArray)
                    {
                        Array array = (Array)field.GetValue(mLive);
                        array.SetValue(Convert.ChangeType(words[3], field.FieldType.GetElementType()), int.Parse(words[2]));
                    }
                    else
                    {
                        object boxed = mLive;
                        field.SetValue(boxed, Convert.ChangeType(words[2], field.FieldType));
                        mLive = (USARTLiveDataPacket_001)boxed;
                    }
                }
                Console.WriteLine("set " + string.Join(" ", words, 1, words.Length - 1));
            }
            catch (Exception e)
            {
                Console.WriteLine("cannot " + line + ": " + e.GetType().Name);
            }
        }
    }
    //------------------------------------------------------------------------------------------

    // Reads requests from the master fd and answers each; a bad size or CRC drops one byte.
    private static void Serve()
    {
        // Twice the largest packet, so a whole packet always fits after the bytes before it.
        byte[] buffer = new byte[USARTPacketUtil_001.MaxPacketSize * 2];
        int count = 0;

        while (true)
        {
            int n = (int)read(mMaster, ref buffer[count], (IntPtr)(buffer.Length - count));
            if (n <= 0)
            {
                Thread.Sleep(10);
                continue;
            }
            count += n;

            for (byte[] packet; (packet = USARTPacketUtil_001.TakePacket(buffer, ref count, RequestSizeOk)) != null;)
            {
                if (packet.Length == 0)
                    Console.WriteLine("bad packet: byte dropped");
                else
                    Answer(packet);
            }
        }
    }
    //------------------------------------------------------------------------------------------

    // Every request is a bare header except write to RAM, which carries its data.
    private static bool RequestSizeOk(byte command, int size)
    {
        if (command == 4)
            return size >= Marshal.SizeOf<USARTWriteToRamHeader_001>() && size <= USARTPacketUtil_001.MaxPacketSize;
        return size == USARTPacketUtil_001.HeaderSize;
    }
    //------------------------------------------------------------------------------------------

    private static void Answer(byte[] request)
    {
        byte command = request[4];
        USARTCommandHeader_001 header = new USARTCommandHeader_001();
        header.command = command;
        byte[] reply = null;

        switch (command)
        {
            case 1:
                USARTECUDataPacket_001 ecu = new USARTECUDataPacket_001();
                ecu.commandHeader = header;
                ecu.codeVersion = mCodeVersion;
                ecu.configDataLayout = mLayout;
                reply = USARTPacketUtil_001.MakePacket(ecu);
                Console.WriteLine("ECU data request: code version " + mCodeVersion + ", layout " + mLayout);
                break;
            case 2:
                reply = USARTPacketUtil_001.MakePacket(header, mEeprom);
                Console.WriteLine("read config: " + mEeprom.Length + " bytes");
                break;
            case 3:
                lock (mLock)
                {
                    mLive.commandHeader = header;
                    reply = USARTPacketUtil_001.MakePacket(mLive);
                }
                break;
            case 4:
                USARTWriteToRamHeader_001 ram = USARTPacketUtil_001.BytesToStruct<USARTWriteToRamHeader_001>(request);
                int dataStart = Marshal.SizeOf<USARTWriteToRamHeader_001>();
                if (ram.startByte + ram.count <= mRam.Length && dataStart + ram.count <= request.Length)
                {
                    Array.Copy(request, dataStart, mRam, ram.startByte, ram.count);
                    Console.WriteLine("write to RAM: " + ram.count + " bytes at " + ram.startByte);
                }
                else
                {
                    Console.WriteLine("write to RAM out of range: " + ram.count + " bytes at " + ram.startByte);
                }
                reply = USARTPacketUtil_001.MakePacket(header);
                break;
            case 5:
                mEeprom = (byte[])mRam.Clone();
                File.WriteAllBytes(mFile, mEeprom);
                Console.WriteLine("saved " + mFile);
                reply = USARTPacketUtil_001.MakePacket(header);
                break;
            default:
                Console.WriteLine("unknown command " + command);
                return;
        }

        write(mMaster, reply, (IntPtr)reply.Length);
    }
}
