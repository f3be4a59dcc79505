/// <summary>
/// One live value: the converted value, the raw integer it came from and the Unity time it
/// arrived.
/// </summary>
public class VelroTroLiveDataStreamItem_001
{
    public float liveDataValue;
    public int rawValue;
    public float time;

    public VelroTroLiveDataStreamItem_001(float value, int raw, float t)
    {
        liveDataValue = value;
        rawValue = raw;
        time = t;
    }
}
