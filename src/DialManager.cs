/*
 * Keeps runtime-created dials as components on new GameObjects under the "Dials" object, persists
 * their stream, position and alarm settings to PlayerPrefs under indexed keys, and drives a shared
 * alarm effect. Initialise must run first because it creates the list, finds the parent transform
 * and binds the first AudioSource on "Grid" to the beep clip; the other methods assume these are
 * set. CheckAlarms is called each frame and, while any dial is in alarm, pulses the red channel of
 * the camera background and restarts the beep whenever it has stopped. Once no dial is in alarm,
 * it restores the stored background colour.
 */
using UnityEngine;
using System.Collections.Generic;

public static class DialManager
{
    /// <summary>
    /// Holds every dial from CreateDial until it is removed; SavePrefs writes dials in this list
    /// order, so a dial's position here becomes its key suffix.
    /// </summary>
    public static List<Dial> mlDialList;
    public static List<Dial> mlActiveDialList;
    private static Transform mpDialParent;

    private static AudioClip mAlarmAudio;
    private static AudioSource mAlarmSource;

    /// <summary>
    /// True while the red channel of the pulse is rising and false while it is falling; CheckAlarms
    /// flips it at the 1.0 and 0.4 bounds.
    /// </summary>
    private static bool colorDirection = false;
    /// <summary>
    /// Overwritten in Initialise with the camera's starting background, so CheckAlarms can put it
    /// back when alarms clear.
    /// </summary>
    private static Color initBGColour = Color.blue;
    //------------------------------------------------------------------------------------------

    public static void Initialise()
    {
        mlDialList = new List<Dial>();

        // Hack to allow runtime created dials to be children if the object is deactivated.
        mpDialParent = GameObject.Find("Dials").transform;

        // Captured before any alarm pulse has changed the background.
        initBGColour = Camera.main.backgroundColor;

        // Index 0 is taken as the alarm source, so this throws if "Grid" has no AudioSource.
        AudioSource[] sources = GameObject.Find("Grid").GetComponents<AudioSource>();
        mAlarmSource = sources[0];
        mAlarmAudio = Resources.Load("sfx_beep") as AudioClip;
        mAlarmSource.clip = mAlarmAudio;
        // Stays silent until CheckAlarms finds a dial in alarm.
        mAlarmSource.Stop();

        Debug.Log("Dial_initialise()");
    }
    //------------------------------------------------------------------------------------------

    public static void CheckAlarms()
    {
        bool inAlarm = false;
        // Every dial is scanned with no early exit; one alarmed dial is enough to start the
        // effect.
        foreach (Dial dial in mlDialList)
        {
            if (dial.isInAlarm)
                inAlarm = true;
        }

        if (inAlarm)
        {
            // Red moves by the frame time each frame, so one sweep between 0.4 and 1.0 takes about
            // 0.6 seconds; at 30 fps each step is about 0.033.
            Color col = Camera.main.backgroundColor;
            if (colorDirection)
                col.r += Time.deltaTime;
            else
                col.r -= Time.deltaTime;

            // Direction flips only after red has crossed a bound, so it can overshoot by one step,
            // e.g. 0.98 + 0.05 gives 1.03 before it starts falling.
            if (col.r > 1.0)
                colorDirection = false;
            if (col.r < 0.4)
                colorDirection = true;

            Camera.main.backgroundColor = col;

            // Play is issued only when the source has stopped, so the beep restarts after each
            // clip ends rather than every frame.
            if (!mAlarmSource.isPlaying)
                mAlarmSource.Play();
        }
        else
        {
            Camera.main.backgroundColor = initBGColour;
            if (mAlarmSource.isPlaying)
                mAlarmSource.Stop();
        }
    }
    //------------------------------------------------------------------------------------------

    static public Dial CreateDial(int x, int y, bool isDragging, int streamID)
    {
        GameObject go = new GameObject("Dial");
        go.transform.parent = mpDialParent;

        Dial dial = go.AddComponent<Dial>();
        // Init runs before the dial is added to the list, so CheckAlarms and SavePrefs only see
        // initialised dials.
        dial.Init(x, y, isDragging, streamID);

        mlDialList.Add(dial);

        Debug.Log("Dial_CreateDial()");
        return dial;
    }
    //------------------------------------------------------------------------------------------

    public static void LoadPrefs()
    {
        // Existing dials are cleared first, so loading twice does not duplicate them.
        RemoveAllDials();

        int dialNum = 0;
        int streamID = -1;
        int x = 0;
        int y = 0;
        float alarmMin = 0.0f;
        float alarmMax = 0.0f;
        bool enabled = false;

        // A missing key gives 0, so with nothing saved no dials are created.
        dialNum = PlayerPrefs.GetInt("dialNum");

        for (int i = 0; i < dialNum; i++)
        {
            // Keys are suffixed by index, e.g. the second dial reads "dial1", "x1", "y1", "min1",
            // "max1" and "on1".
            streamID = PlayerPrefs.GetInt("dial" + i);
            x = PlayerPrefs.GetInt("x" + i);
            y = PlayerPrefs.GetInt("y" + i);
            alarmMin = PlayerPrefs.GetFloat("min" + i);
            alarmMax = PlayerPrefs.GetFloat("max" + i);
            enabled = PlayerPrefs.GetInt("on" + i) == 1;

            // Loaded dials are created not dragging, and the alarm values are applied after Init,
            // so they replace whatever Init set.
            Dial cur = CreateDial(x, y, false, streamID);

            cur.SetAlarmMin(alarmMin);
            cur.SetAlarmMax(alarmMax);
            cur.SetAlarmEnabled(enabled);

            Debug.Log("Loading dial: " + i);
        }
    }
    //------------------------------------------------------------------------------------------

    public static void SavePrefs()
    {
        // Keys for the previously saved count are deleted first, so surplus entries do not linger;
        // e.g. 5 old dials and 3 new ones leave no "dial3" or "dial4".
        int oldCount = PlayerPrefs.GetInt("dialNum");
        for (int i = 0; i < oldCount; i++)
        {
            PlayerPrefs.DeleteKey("dial" + i);
            PlayerPrefs.DeleteKey("x" + i);
            PlayerPrefs.DeleteKey("y" + i);
            PlayerPrefs.DeleteKey("min" + i);
            PlayerPrefs.DeleteKey("max" + i);
            PlayerPrefs.DeleteKey("on" + i);
        }

        PlayerPrefs.SetInt("dialNum", mlDialList.Count);
        for (int i = 0; i < mlDialList.Count; i++)
        {
            PlayerPrefs.SetInt("dial" + i, mlDialList[i].GetID());
            PlayerPrefs.SetInt("x" + i, mlDialList[i].GetX());
            PlayerPrefs.SetInt("y" + i, mlDialList[i].GetY());
            PlayerPrefs.SetFloat("min" + i, mlDialList[i].GetAlarmMin());
            PlayerPrefs.SetFloat("max" + i, mlDialList[i].GetAlarmMax());
            // Stored as 1 or 0 to match LoadPrefs, which treats only 1 as enabled.
            PlayerPrefs.SetInt("on" + i, mlDialList[i].GetAlarmEnabled() ? 1 : 0);
        }

        Debug.Log("Dial_SavePrefs()");   
    }
    //------------------------------------------------------------------------------------------

    public static void RemoveDial(Dial dial)
    {
        // Unity defers Destroy to the end of the frame, but the dial leaves the list at once.
        Object.Destroy(dial.gameObject);
        mlDialList.Remove(dial);
    }
    //------------------------------------------------------------------------------------------

    public static void RemoveAllDials()
    {
        for (int i = 0; i < mlDialList.Count; i++)
        {
            Object.Destroy(mlDialList[i].gameObject);
        }
        // Cleared after the loop so the list keeps no references to destroyed objects.
        mlDialList.Clear();

        Debug.Log("Dial_RemoveAllDials()");
    }
    //------------------------------------------------------------------------------------------

    public static void HideAll()
    {
        // Hiding destroys every dial, so callers that need them back must SavePrefs first and
        // LoadPrefs later, as GridManager.SetGrid does.
        RemoveAllDials();

        Debug.Log("Dial_HideAll()");
    }
    //------------------------------------------------------------------------------------------
}
