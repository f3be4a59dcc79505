using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Tuner end of the ECU serial link. Main polls ProcessNewSerialData every 10 ms on the main
/// thread, so nothing here waits: reads take only what BytesToRead says is there, and a reply
/// that does not come in 500 ms is given up.
/// </summary>
public class VelroTroECUInterface_001
{
    private const byte CommandECUData = 1;
    private const byte CommandReadConfig = 2;
    private const byte CommandLiveData = 3;
    private const byte CommandWriteToRam = 4;
    private const byte CommandSaveToEEPROM = 5;

    private const long ReplyTimeoutTicks = 500L * TimeSpan.TicksPerMillisecond;

    public string serialPortNamePublic;
    public long serialCloseTime;
    public bool eepromReceivedPub;

    // The config image from the read config reply; null until it arrives.
    public byte[] configDataImage;

    private readonly string mGivenPortName;
    private readonly int mBaud;
    private readonly string[] mPortNames;
    private int mPortIndex;
    private SerialPort mPort;
    private bool mSerialPortError;

    private readonly byte[] mBuffer = new byte[USARTPacketUtil_001.MaxPacketSize * 2];
    private int mBufferCount;

    private byte mPendingCommand;
    private long mRequestTicks;
    private int mPacketCount;

    private USARTLiveDataPacket_001 mLiveDataPacket;
    private bool mLiveDataPacketReceived;
    //------------------------------------------------------------------------------------------

    /// <summary>
    /// Opens the port and asks for the ECU data. An empty name scans the ports of
    /// SerialPort.GetPortNames in turn; a named port is a scan of one.
    /// </summary>
    public VelroTroECUInterface_001(string portName, int baud)
    {
        mGivenPortName = portName;
        mBaud = baud;
        serialPortNamePublic = portName;
        mPortNames = string.IsNullOrEmpty(portName) ? SerialPort.GetPortNames() : new string[] { portName };
        mPortIndex = -1;
        OpenNextPort();
    }
    //------------------------------------------------------------------------------------------

    public bool SerialPortIsOpen
    {
        get { return mPort != null && mPort.IsOpen; }
    }
    //------------------------------------------------------------------------------------------

    public bool SerialPortError
    {
        get { return mSerialPortError; }
    }
    //------------------------------------------------------------------------------------------

    public bool ECUProcessingCommand
    {
        get { return mPendingCommand != 0; }
    }
    //------------------------------------------------------------------------------------------

    public bool LiveDataPacketReceived
    {
        get { return mLiveDataPacketReceived; }
    }
    //------------------------------------------------------------------------------------------

    /// <summary>
    /// The latest live reply. Reading it clears LiveDataPacketReceived.
    /// </summary>
    public USARTLiveDataPacket_001 LiveDataPacket
    {
        get
        {
            mLiveDataPacketReceived = false;
            return mLiveDataPacket;
        }
    }
    //------------------------------------------------------------------------------------------

    public int GetPacketCount
    {
        get { return mPacketCount; }
    }
    //------------------------------------------------------------------------------------------

    /// <summary>
    /// Sends the whole config image to the ECU's RAM. The reply is a header ack.
    /// </summary>
    public void UpdateConfigData(VelroTroConfigData_001 config)
    {
        USARTWriteToRamHeader_001 header = new USARTWriteToRamHeader_001();
        header.commandHeader.command = CommandWriteToRam;
        header.startByte = 0;
        header.count = (UInt16)config.data.Length;
        SendPacket(CommandWriteToRam, USARTPacketUtil_001.MakePacket(header, config.data));
    }
    //------------------------------------------------------------------------------------------

    public void SaveConfigDataToEEPROM()
    {
        SendRequest(CommandSaveToEEPROM);
    }
    //------------------------------------------------------------------------------------------

    public void GetLiveData()
    {
        SendRequest(CommandLiveData);
    }
    //------------------------------------------------------------------------------------------

    /// <summary>
    /// Reads what has arrived, handles each whole packet and checks the reply time-out.
    /// </summary>
    public void ProcessNewSerialData()
    {
        if (!SerialPortIsOpen)
        {
            return;
        }

        try
        {
            // The byte count fails (-1) once the other end is gone, e.g. a closed pty master.
            int available = mPort.BytesToRead;
            if (available < 0)
            {
                throw new System.IO.IOException("port lost");
            }

            available = Math.Min(available, mBuffer.Length - mBufferCount);
            if (available > 0)
            {
                mBufferCount += mPort.Read(mBuffer, mBufferCount, available);
            }
        }
        catch (Exception e)
        {
            Debug.Log("Serial read failed: " + e.Message);
            ClosePortWithError();
            return;
        }

        ParsePackets();

        if (mPendingCommand != 0 && DateTime.Now.Ticks - mRequestTicks > ReplyTimeoutTicks)
        {
            Debug.Log("ECU reply time-out, command " + mPendingCommand);
            GridFlags.serialErrors++;
            mPendingCommand = 0;

            // Until the config image has arrived there is no connected ECU: try the next port.
            if (configDataImage == null)
            {
                OpenNextPort();
            }
        }
    }
    //------------------------------------------------------------------------------------------

    // A bad size or CRC drops one byte, so the parse finds the next packet start.
    private void ParsePackets()
    {
        byte[] packet;
        while (SerialPortIsOpen && (packet = USARTPacketUtil_001.TakePacket(mBuffer, ref mBufferCount, ReplySizeOk)) != null)
        {
            if (packet.Length == 0)
            {
                GridFlags.serialErrors++;
            }
            else
            {
                HandlePacket(packet);
            }
        }
    }
    //------------------------------------------------------------------------------------------

    // The size each reply must have; the read config reply carries an image of any length.
    private static bool ReplySizeOk(byte command, int size)
    {
        switch (command)
        {
            case CommandECUData:
                return size == Marshal.SizeOf<USARTECUDataPacket_001>();
            case CommandReadConfig:
                return size > USARTPacketUtil_001.HeaderSize && size <= USARTPacketUtil_001.MaxPacketSize;
            case CommandLiveData:
                return size == Marshal.SizeOf<USARTLiveDataPacket_001>();
            case CommandWriteToRam:
            case CommandSaveToEEPROM:
                return size == USARTPacketUtil_001.HeaderSize;
        }
        return false;
    }
    //------------------------------------------------------------------------------------------

    private void HandlePacket(byte[] packet)
    {
        mPacketCount++;
        mPendingCommand = 0;

        switch (packet[4])
        {
            case CommandECUData:
                USARTECUDataPacket_001 ecuData = USARTPacketUtil_001.BytesToStruct<USARTECUDataPacket_001>(packet);
                GridFlags.ECUCodeVersion = ecuData.codeVersion.ToString();
                GridFlags.ECUCodeVersionInt = ecuData.codeVersion;
                GridFlags.ECUConfigDataLayoutVersion = ecuData.configDataLayout.ToString();
                PlayerPrefs.SetString("COMPORT", serialPortNamePublic);
                Debug.Log("ECU on " + serialPortNamePublic + ": code version " + GridFlags.ECUCodeVersion + ", config data layout " + GridFlags.ECUConfigDataLayoutVersion);
                SendRequest(CommandReadConfig);
                break;

            case CommandReadConfig:
                configDataImage = new byte[packet.Length - USARTPacketUtil_001.HeaderSize];
                Array.Copy(packet, USARTPacketUtil_001.HeaderSize, configDataImage, 0, configDataImage.Length);
                eepromReceivedPub = true;
                Debug.Log("ECU config data received: " + configDataImage.Length + " bytes");
                break;

            case CommandLiveData:
                mLiveDataPacket = USARTPacketUtil_001.BytesToStruct<USARTLiveDataPacket_001>(packet);
                mLiveDataPacketReceived = true;
                break;

            case CommandSaveToEEPROM:
                Debug.Log("ECU EEPROM saved");
                break;
        }
    }
    //------------------------------------------------------------------------------------------

    // Closes the current port and opens the next one to try. With none left the scan has failed:
    // the name goes back to the given one, so a reopen on serialPortNamePublic scans again.
    private void OpenNextPort()
    {
        ClosePort();
        mPortIndex++;

        while (mPortIndex < mPortNames.Length)
        {
            string name = mPortNames[mPortIndex];
            try
            {
                mPort = new SerialPort(name, mBaud, Parity.None, 8, StopBits.One);
                // A write that cannot go out in time throws and counts as an I/O error.
                mPort.WriteTimeout = 500;
                mPort.Open();
                serialPortNamePublic = name;
                mBufferCount = 0;
                Debug.Log("Serial port " + name + " open");
                SendRequest(CommandECUData);
                return;
            }
            catch (Exception e)
            {
                Debug.Log("Serial port " + name + " failed to open: " + e.Message);
                ClosePort();
                mPortIndex++;
            }
        }

        serialPortNamePublic = mGivenPortName;
        Debug.Log("No ECU found");
        ClosePortWithError();
    }
    //------------------------------------------------------------------------------------------

    private void SendRequest(byte command)
    {
        USARTCommandHeader_001 header = new USARTCommandHeader_001();
        header.command = command;
        SendPacket(command, USARTPacketUtil_001.MakePacket(header));
    }
    //------------------------------------------------------------------------------------------

    private void SendPacket(byte command, byte[] packet)
    {
        if (!SerialPortIsOpen)
        {
            return;
        }

        try
        {
            mPort.Write(packet, 0, packet.Length);
            mPendingCommand = command;
            mRequestTicks = DateTime.Now.Ticks;
        }
        catch (Exception e)
        {
            Debug.Log("Serial write failed: " + e.Message);
            ClosePortWithError();
        }
    }
    //------------------------------------------------------------------------------------------

    private void ClosePortWithError()
    {
        ClosePort();
        mSerialPortError = true;
        serialCloseTime = DateTime.Now.Ticks;
    }
    //------------------------------------------------------------------------------------------

    private void ClosePort()
    {
        mPendingCommand = 0;
        if (mPort == null)
        {
            return;
        }

        try
        {
            mPort.Close();
        }
        catch (Exception)
        {
        }
        mPort = null;
    }
}
