using System;

/// <summary>
/// One table of the config image: its X steps, its Z steps (null for a 2D table) and its values,
/// all raw, X fastest. Update works out where the latest live values of its axes fall between the
/// steps: lerpX and lerpZ are fractional step indices.
/// </summary>
public class GridData
{
    public string gridName;
    public LiveDataTypes xStepType;
    public LiveDataTypes zStepType;
    public LiveDataTypes valueType;

    public ushort[] xStepArrayRaw;
    public ushort[] zStepArrayRaw;
    public ushort[] valueArrayRaw;

    public float lerpX;
    public float lerpZ;

    // Where the values start in the config image, so that an edit can be written back.
    private int mValueOffset;
    //------------------------------------------------------------------------------------------

    public GridData(string name, LiveDataTypes xType, LiveDataTypes? zType, LiveDataTypes type, int xSteps, int zSteps, byte[] image, ref int offset)
    {
        gridName = name;
        xStepType = xType;
        valueType = type;

        xStepArrayRaw = ReadRaw(image, ref offset, xSteps);
        if (zType.HasValue)
        {
            zStepType = zType.Value;
            zStepArrayRaw = ReadRaw(image, ref offset, zSteps);
        }
        mValueOffset = offset;
        valueArrayRaw = ReadRaw(image, ref offset, xSteps * Math.Max(zSteps, 1));
    }
    //------------------------------------------------------------------------------------------

    private static ushort[] ReadRaw(byte[] image, ref int offset, int count)
    {
        ushort[] values = new ushort[count];
        for (int i = 0; i < count; i++, offset += 2)
            values[i] = BitConverter.ToUInt16(image, offset);
        return values;
    }
    //------------------------------------------------------------------------------------------

    public void Update()
    {
        lerpX = LerpPoint(xStepArrayRaw, xStepType);
        if (zStepArrayRaw != null)
            lerpZ = LerpPoint(zStepArrayRaw, zStepType);
    }
    //------------------------------------------------------------------------------------------

    private static float LerpPoint(ushort[] steps, LiveDataTypes type)
    {
        float value = VelroTroLiveDataManager_001.GetLatestDataItemFromLiveDataType(type);
        if (value <= RawToHuman(type, steps[0]))
            return 0;
        for (int i = 0; i < steps.Length - 1; i++)
        {
            float low = RawToHuman(type, steps[i]);
            float high = RawToHuman(type, steps[i + 1]);
            if (value < high)
                return i + (value - low) / (high - low);
        }
        return steps.Length - 1;
    }
    //------------------------------------------------------------------------------------------

    public int GetValueRaw(int x, int z)
    {
        return valueArrayRaw[z * xStepArrayRaw.Length + x];
    }
    //------------------------------------------------------------------------------------------

    public float GetValueHuman(int x, int z)
    {
        return RawToHuman(valueType, GetValueRaw(x, z));
    }
    //------------------------------------------------------------------------------------------

    // Writes the cell's new raw value into the table and into the active config image.
    public void SetValueRaw(int x, int z, int raw)
    {
        int index = z * xStepArrayRaw.Length + x;
        valueArrayRaw[index] = (ushort)Math.Clamp(raw, ushort.MinValue, ushort.MaxValue);
        byte[] bytes = BitConverter.GetBytes(valueArrayRaw[index]);
        Array.Copy(bytes, 0, VelrotroConfigDataHandler.activeConfigData.data, mValueOffset + index * 2, 2);
    }
    //------------------------------------------------------------------------------------------

    public static float RawToHuman(LiveDataTypes type, int raw)
    {
        switch (type)
        {
            case LiveDataTypes.BatteryVoltage:
                return VelroTroRawValueConverter_001.BatteryVoltageRawToHuman(raw);
            case LiveDataTypes.CoolantTemperature:
                return VelroTroRawValueConverter_001.CoolantTemperatureRawToHuman(raw);
            case LiveDataTypes.BaseFuelTime:
                return VelroTroRawValueConverter_001.FuelTimeRawToHuman(raw);
            case LiveDataTypes.BaseIgnitionAdvance:
                return VelroTroRawValueConverter_001.IgnitionAdvanceRawToHuman(raw);
            case LiveDataTypes.InjectorDeadTime:
                return VelroTroRawValueConverter_001.InjectorDeadTimeRawToHuman(raw);
            default:
                // Engine speed, manifold pressure and the percent compensations are raw already.
                return raw;
        }
    }
    //------------------------------------------------------------------------------------------
}
