using System;

/// <summary>
/// One config image (layout "2"): the ECU options in bytes 0-31, then the tables as little-endian
/// UInt16 values. The same bytes are the ECU's EEPROM and the .augee file on disk.
/// </summary>
public class VelroTroConfigData_001
{
    public const int ECUOptionsSize = 32;

    public byte[] data;
    public byte[] ECUOptions;

    public VelroTroConfigData_001(byte[] image)
    {
        data = (byte[])image.Clone();
        ECUOptions = new byte[ECUOptionsSize];
        Array.Copy(data, ECUOptions, ECUOptionsSize);
    }
}
