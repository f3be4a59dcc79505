using System.Collections.Generic;

/// <summary>
/// One named stream of live values, with its unit, its range and the min/max seen since the last
/// reset.
/// </summary>
public class VelroTroLiveDataStream_001
{
    public string streamName;
    public string streamUnitString;
    public LiveDataTypes id;
    public float min;
    public float max;

    public float dataMin;
    public float dataMax;

    public List<VelroTroLiveDataStreamItem_001> streamItems = new List<VelroTroLiveDataStreamItem_001>();

    public VelroTroLiveDataStream_001(string name, string unit, LiveDataTypes liveDataType, float rangeMin, float rangeMax)
    {
        streamName = name;
        streamUnitString = unit;
        id = liveDataType;
        min = rangeMin;
        max = rangeMax;

        // As ResetDataStreamStats sets them, so the first reading replaces both.
        dataMax = min;
        dataMin = max;
    }
}
