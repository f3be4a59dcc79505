using System.Globalization;
using UnityEngine;

/// <summary>
/// A draggable window showing one stream's latest value, its unit and its min/max stats, with an
/// alarm that is on while it is enabled and the value lies outside its min..max. The stream is
/// found by ID when the dial draws, so a dial saved for a dyno stream works too.
/// </summary>
public class Dial : DragMenu
{
    const int width = 180;
    const int height = 150;

    private int mID;
    private bool mAlarmEnabled;
    private float mAlarmMin;
    private float mAlarmMax;
    private string mAlarmMinText = "0";
    private string mAlarmMaxText = "0";
    private Rect mBackgroundRect;
    //------------------------------------------------------------------------------------------

    public bool isInAlarm
    {
        get
        {
            // Without an item there is no alarm, even when it is enabled. A value equal to min or
            // max counts as inside. With min above max, say 10 and 5, every value alarms.
            VelroTroLiveDataStreamItem_001 item = VelroTroLiveDataManager_001.GetDataItemFromLiveDataType((LiveDataTypes)mID);
            return mAlarmEnabled && item != null && (item.liveDataValue < mAlarmMin || item.liveDataValue > mAlarmMax);
        }
    }
    //------------------------------------------------------------------------------------------

    public void Init(int x, int y, bool isDragging, int streamID)
    {
        mX = x;
        mY = y;
        dragging = isDragging;
        mID = streamID;

        // mMenuRect covers only the top 20 pixels of the 180-by-150 window.
        mMenuRect = new Rect(mX, mY, width, 20);
        mBackgroundRect = new Rect(mX, mY, width, height);
    }
    //------------------------------------------------------------------------------------------

    public int GetID() { return mID; }
    public int GetX() { return mX; }
    public int GetY() { return mY; }
    public float GetAlarmMin() { return mAlarmMin; }
    public float GetAlarmMax() { return mAlarmMax; }
    public bool GetAlarmEnabled() { return mAlarmEnabled; }
    public void SetAlarmEnabled(bool enabled) { mAlarmEnabled = enabled; }
    //------------------------------------------------------------------------------------------

    public void SetAlarmMin(float min)
    {
        // The text is set as well because OnGUI parses the field text on every draw, and a stale
        // "0" there would put the minimum back to 0. The invariant culture matches that parse.
        mAlarmMin = min;
        mAlarmMinText = min.ToString(CultureInfo.InvariantCulture);
    }
    //------------------------------------------------------------------------------------------

    public void SetAlarmMax(float max)
    {
        // As in SetAlarmMin, the text must follow the value, or the next draw parses the old text
        // back in.
        mAlarmMax = max;
        mAlarmMaxText = max.ToString(CultureInfo.InvariantCulture);
    }
    //------------------------------------------------------------------------------------------

    private void OnGUI()
    {
        GUI.depth = 40;

        Drag();

        // This takes mX and mY after Drag(), so the window moves in the same frame.
        mBackgroundRect.x = mX;
        mBackgroundRect.y = mY;

        VelroTroLiveDataStream_001 stream = VelroTroLiveDataManager_001.GetDataStreamFromLiveDataType((LiveDataTypes)mID);
        VelroTroLiveDataStreamItem_001 item = VelroTroLiveDataManager_001.GetLatestDataItemFromStream(stream);

        // A missing stream still gets a window, titled with its ID, such as "Stream 7".
        GUILayout.BeginArea(mBackgroundRect, stream == null ? "Stream " + mID : stream.streamName, GUI.skin.window);
        GUILayout.BeginVertical();
        if (item == null)
        {
            GUILayout.Label("No data");
        }
        else
        {
            // This uses the current culture, unlike the alarm fields, so 3.14159 shows as "3.14".
            // Trim drops the trailing space when the unit is empty.
            GUILayout.Label((item.liveDataValue.ToString("0.##") + " " + stream.streamUnitString).Trim());
            GUILayout.Label("Min " + stream.dataMin.ToString("0.##") + "  Max " + stream.dataMax.ToString("0.##"));
        }

        mAlarmEnabled = GUILayout.Toggle(mAlarmEnabled, "Alarm");

        // The fields keep what was typed; the alarm takes a value once it reads as a number.
        GUILayout.BeginHorizontal();
        mAlarmMinText = GUILayout.TextField(mAlarmMinText, GUILayout.Width(60));
        mAlarmMaxText = GUILayout.TextField(mAlarmMaxText, GUILayout.Width(60));
        GUILayout.EndHorizontal();
        float value;
        if (float.TryParse(mAlarmMinText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            mAlarmMin = value;
        if (float.TryParse(mAlarmMaxText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            mAlarmMax = value;

        if (GUILayout.Button("X", GUILayout.Width(30)))
        {
            // The area is still closed below, which keeps BeginArea and EndArea paired in this
            // pass.
            DialManager.RemoveDial(this);
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
    //------------------------------------------------------------------------------------------
}
