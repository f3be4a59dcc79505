using UnityEngine;

/// <summary>
/// The menu panel on "Grid": a button per grid, the tuning toggle, the windows, the camera and
/// stats resets, and a stream chooser that adds dials. What it asks for is carried out by
/// MenuManager.Update.
/// </summary>
public class OptionsMenu : MonoBehaviour
{
    public Rect menuRect = new Rect(10, 10, 200, 100);

    private string[] mGridNames = new string[0];
    private int mStreamIndex = 0;
    //------------------------------------------------------------------------------------------

    public void ReloadData()
    {
        mGridNames = new string[GridManager.mGridList.Count];
        for (int i = 0; i < mGridNames.Length; i++)
        {
            mGridNames[i] = GridManager.mGridList[i].gridName;
        }
    }
    //------------------------------------------------------------------------------------------

    private void OnGUI()
    {
        GUI.depth = 10;

        // One row a grid, then the eleven rows below, 25 pixels a row and the title.
        menuRect.height = (mGridNames.Length + 11) * 25 + 25;

        GUILayout.BeginArea(menuRect, "Menu", GUI.skin.window);
        GUILayout.BeginVertical();

        for (int i = 0; i < mGridNames.Length; i++)
        {
            int gridIndex = i;
            if (GUILayout.Button(mGridNames[i]))
                MenuManager.Request(() => GridManager.SetGrid(gridIndex));
        }

        bool tuning = GUILayout.Toggle(GridFlags.mTuningMode, "Tuning");
        if (tuning != GridFlags.mTuningMode)
        {
            MenuManager.Request(() =>
            {
                GridFlags.mTuningMode = tuning;
                GridManager.SetGridManipMode(tuning);
            });
        }

        if (GUILayout.Button("Save EEPROM"))
            MenuManager.saveEEPROMRequest = true;
        if (GUILayout.Button("About"))
            MenuManager.Request(() => OpenWindow<About>());
        if (GUILayout.Button("Faults"))
            MenuManager.Request(() => OpenWindow<FaultSummary>());
        if (GUILayout.Button("Zoom View"))
            MenuManager.Request(() => OpenWindow<CameraPort>());
        if (GUILayout.Button("Reset Camera"))
            MenuManager.Request(ResetCamera);
        if (GUILayout.Button("Reset Stats"))
            MenuManager.Request(VelroTroLiveDataManager_001.ResetDataStreamStats);

        int count = VelroTroLiveDataManager_001.dataStreams.Count;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", GUILayout.Width(30)))
            mStreamIndex = (mStreamIndex + count - 1) % count;
        if (GUILayout.Button(">", GUILayout.Width(30)))
            mStreamIndex = (mStreamIndex + 1) % count;
        GUILayout.EndHorizontal();

        VelroTroLiveDataStream_001 stream = VelroTroLiveDataManager_001.dataStreams[mStreamIndex];
        GUILayout.Label(stream.streamName);
        if (GUILayout.Button("Add Dial"))
        {
            // The new dial follows the pointer until the button is released.
            int x = (int)Input.mousePosition.x;
            int y = Screen.height - (int)Input.mousePosition.y;
            MenuManager.Request(() => DialManager.CreateDial(x, y, true, (int)stream.id));
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
    //------------------------------------------------------------------------------------------

    private void OpenWindow<T>() where T : MonoBehaviour, new()
    {
        if (GetComponent<T>() == null)
            gameObject.AddComponent<T>();
    }
    //------------------------------------------------------------------------------------------

    private static void ResetCamera()
    {
        // ResetCamera places the orbiting 3D camera; the 2D view keeps its own.
        if (GridManager.IsGrid3D())
            UIManager.ResetCamera();
    }
    //------------------------------------------------------------------------------------------

    private void OnDestroy()
    {
        // The dials are kept for the next start.
        DialManager.SavePrefs();
    }
    //------------------------------------------------------------------------------------------
}
