/*
 * Defines fixed byte layouts for packets sent over a serial link. Each packet nests the same
 * headers in order: a CRC, then the packet size, then a command byte, then the payload. Pack = 1
 * removes padding, so field order and widths alone set each byte offset used when marshalling.
 */
using System;
using System.Runtime.InteropServices;


/// <summary>
/// With no padding this header is exactly 4 bytes: 2 for crc, then 2 for packetSize.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTPacketHeader_001
{
    public USARTCRCHeader_001 crcHeader;
    public ushort packetSize;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTCRCHeader_001
{
    public UInt16 crc;
}

/// <summary>
/// The command header is 5 bytes: the 4-byte packet header, then the command byte.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTCommandHeader_001
{
    public USARTPacketHeader_001 packetHeader;
    public byte command;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTLiveDataPacket_001
{
    public USARTCommandHeader_001 commandHeader;

    /// <summary>
    /// ByValArray with SizeConst 8 marshals the array inline as 8 elements, here 8 bytes, rather
    /// than as a reference.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public Byte[] analogue_values;
    /// <summary>
    /// These 8 UInt16 values take 16 bytes inline.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public UInt16[] sensor_values;

    public byte injectorDeadTime;

    public UInt16 fuelMapBaseValue;
    public UInt16 cylinderRequiredFuel;

    public byte fuelCoolantTemperatureCompensation;
    public byte fuelAirTemperatureCompensation;
    public UInt16 startupEnrichment;
    public UInt16 transientEnrichment;

    public byte ignitionMapAdvance;
    public byte ignitionAirTempAdvance;
    public byte ignitionCoolantTempAdvance;
    public byte ignitionCompensatedAdvance;
    public byte dwellTime;

    public byte boostDuty;
    public byte pwmValveDuty;
    public UInt16 positionSensorErrors;

    public UInt16 engineSpeed;
    public Int16 engineAcceleration;
    public UInt16 engineRotations;
    public Int16 mapRateOfChange;
    public UInt16 knockCount;

    public byte closedLoopFuelCorrection;
    public Int32 errorFlags;

    public byte eepromSent;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTECUDataPacket_001
{
    public USARTCommandHeader_001 commandHeader;
    public UInt16 codeVersion;
    public UInt16 codeTree;
    public UInt16 configDataLayout;
}

/// <summary>
/// startByte and count follow the 5-byte command header, so they sit at byte offsets 5 and 7.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTWriteToRamHeader_001
{
    public USARTCommandHeader_001 commandHeader;
    public UInt16 startByte;
    public UInt16 count;
}
