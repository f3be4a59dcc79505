/*
 * Holds every loaded GridData and tracks which one is shown, routing display and input to one of
 * two renderer components added to the "Grid" object. A grid counts as 2D when its zStepArrayRaw
 * is null and as 3D otherwise, and SetGrid picks the matching renderer and camera view from that
 * test. Switching grids saves dial prefs, releases the old renderer's data and stores the camera
 * under the old index, then loads the new grid. An out-of-range index clears the current grid and
 * removes the dials. Initialise must run first; Update runs each frame to record menu clicks and
 * update each grid.
 */
using UnityEngine;
using System.Collections.Generic;

public static class GridManager
{
    /// <summary>
    /// Grid indexes passed to SetGrid and RemoveGrid, and used for camera save and load, are
    /// positions in this list.
    /// </summary>
    public static List<GridData>    mGridList;

    /// <summary>
    /// Null when no grid is shown; IsGridActive, IsGrid2D and IsGrid3D all test it.
    /// </summary>
    private static GridData         mCurrentGrid;
    /// <summary>
    /// Set only to mRenderer2D, mRenderer3D or null. The getters and the drag and axis handlers
    /// below dereference it directly, so they expect SetGrid to have chosen a grid.
    /// </summary>
    private static GridRenderer     mCurrentRenderer;
    private static GridRenderer2D   mRenderer2D;
    public static GridRenderer3D   mRenderer3D;

    /// <summary>
    /// Main checks this each frame and, while it is false, sets it and selects grid 0, so clearing
    /// it causes the first grid to be reloaded.
    /// </summary>
    public static bool gridDataLoaded;

    private static bool mbMenuClick;
    //------------------------------------------------------------------------------------------

    public static void Initialise()
    {
        mCurrentRenderer    = null;
        mbMenuClick         = false;
        gridDataLoaded = false;

        mGridList           = new List<GridData>();

        // The five graph and axis label texts start blank; these named objects must exist in the
        // scene, or Find returns null and this throws.
        TextMesh lText      = GameObject.Find("Graph Text").GetComponent<TextMesh>();
        lText.text = string.Empty;

        lText               = GameObject.Find("ZLabelText").GetComponent<TextMesh>();
        lText.text          = string.Empty;

        lText               = GameObject.Find("XLabelText").GetComponent<TextMesh>();
        lText.text          = string.Empty;

        lText = GameObject.Find("ZLabelText2").GetComponent<TextMesh>();
        lText.text = string.Empty;

        lText = GameObject.Find("XLabelText2").GetComponent<TextMesh>();
        lText.text = string.Empty;

        // Both renderers are added once and reused; SetGrid only switches which one is current.
        mRenderer2D = GameObject.Find("Grid").AddComponent<GridRenderer2D>();
        mRenderer3D = GameObject.Find("Grid").AddComponent<GridRenderer3D>();
    }
    //------------------------------------------------------------------------------------------

    public static void Update()
    {
        // Stores whether this frame's click went to a menu; the grid may be manipulated when it did
        // not.
        mbMenuClick = MenuManager.SweepMenus();

        // Grids are updated after the menu sweep, whichever grid is selected.
        foreach (GridData data in mGridList)
        {
            data.Update();
        }
    }
    //------------------------------------------------------------------------------------------

    public static bool CanManipGrid()
    {
        // True unless the last SweepMenus call reported a menu click.
        return !mbMenuClick;
    }
    //------------------------------------------------------------------------------------------

    public static GridData CreateGrid(GridData data)
    {
        // The grid is appended but not selected; it is shown only once SetGrid picks its index.
        // The same instance is returned.
        mGridList.Add(data);
        return data;
    }
    //------------------------------------------------------------------------------------------

    public static GameObject GetLerpData()
    {
        // Returns null when no renderer is current.
        if (mCurrentRenderer != null)
        {
            return mCurrentRenderer.lerpPoint;
        }
        return null;
    }
    //------------------------------------------------------------------------------------------

    public static bool IsGridActive()
    {
        return (mCurrentGrid != null);
    }
    //------------------------------------------------------------------------------------------

    public static bool IsGrid2D()
    {
        if (mCurrentGrid == null)
            return false;
        // A null zStepArrayRaw is the 2D rule, and SetGrid uses the same test to pick the
        // renderer.
        return (mCurrentGrid.zStepArrayRaw == null);
    }
    //------------------------------------------------------------------------------------------

    public static bool IsGrid3D()
    {
        if (mCurrentGrid == null)
            return false;
        return (mCurrentGrid.zStepArrayRaw != null);
    }
    //------------------------------------------------------------------------------------------

    public static void SavePrefs()
    {
        // Stored as the strings "true" or "false" rather than as an int.
        PlayerPrefs.SetString("labelAllPoints", GridFlags.labelAllPoints ? "true" : "false");
    }
    //------------------------------------------------------------------------------------------

    public static void RemoveGrid(int gridIndex)
    {
        // If the removed grid is on screen, it is deselected first, which releases renderer data
        // and hides the dials. An invalid index throws from the list indexer before anything
        // changes.
        if (mCurrentGrid == mGridList[gridIndex])
            SetGrid(-1);

        // Grids after the removed one shift down by one index.
        mGridList.Remove(mGridList[gridIndex]);
    }
    //------------------------------------------------------------------------------------------

    public static void RemoveAllGrids()
    {
        // Clears the selection and the list without calling into the renderer.
        mCurrentGrid = null;
        mGridList.Clear();
    }
    //------------------------------------------------------------------------------------------

    public static void SetGrid(int gridIndex)
    {
        // With no grids nothing changes, not even playback.
        if (mGridList.Count == 0)
            return;

        // Any call that gets past the empty check, even one reselecting the current grid, leaves
        // playback mode and destroys a PlaybackManager on "Grid" after releasing its data.
        GridFlags.playbackMode = false;

        PlaybackManager pb = GameObject.Find("Grid").GetComponent<PlaybackManager>();
        if (pb != null)
        {
            pb.ReleasePlaybackData();
            Object.Destroy(pb);
        }

        // A negative or past-the-end index is the deselect path, e.g. SetGrid(-1) from RemoveGrid.
        if (gridIndex < 0 || gridIndex >= mGridList.Count)
        {
            if (mCurrentRenderer != null)
            {
                mCurrentRenderer.ReleaseGridData();
            }
            mCurrentGrid = null;
            mCurrentRenderer = null;

            // Dial prefs are saved before HideAll destroys the dials, so LoadPrefs can restore
            // them later.
            DialManager.SavePrefs();
            DialManager.HideAll();
        }
        else if (mCurrentGrid != mGridList[gridIndex])
        {
            // Reselecting the current grid skips this block. A non-null renderer means a grid was
            // shown, so its dials are saved and its camera stored; coming from no renderer, the
            // dials are recreated from prefs instead.
            if (mCurrentRenderer != null)
            {
                DialManager.SavePrefs();

                mCurrentRenderer.ReleaseGridData();
                // IsGrid2D still reads the old mCurrentGrid here, so the camera is saved to the
                // slot for the old grid's type and index.
                if(IsGrid2D())
                    UIManager.Save2DCamera(mGridList.IndexOf(mCurrentGrid));
                else
                    UIManager.Save3DCamera(mGridList.IndexOf(mCurrentGrid));
            }
            else
            {
                DialManager.LoadPrefs();
            }

            mCurrentGrid = mGridList[gridIndex];

            // The null test picks the renderer and camera, e.g. a grid with zStepArrayRaw set gets
            // mRenderer3D and Load3DCamera for its index.
            if (mCurrentGrid.zStepArrayRaw == null)
            {
                mCurrentRenderer = mRenderer2D;
                UIManager.Load2DCamera(gridIndex);
            }
            else
            {
                mCurrentRenderer = mRenderer3D;
                UIManager.Load3DCamera(gridIndex);
            }

            // Data is loaded after the camera for this index has been restored.
            mCurrentRenderer.LoadGridData(mCurrentGrid);
        }
    }
    //------------------------------------------------------------------------------------------

    public static int GetNumXSteps()
    {
        return mCurrentRenderer.vx;
    }
    //------------------------------------------------------------------------------------------

    public static int GetNumZSteps()
    {
        // Assumes the current renderer is the 3D one, as IsGrid3D reports; GetMaxHeight and the Z
        // handlers cast the same way.
        return ((GridRenderer3D)mCurrentRenderer).vy;
    }
    //------------------------------------------------------------------------------------------

    public static float GetMaxWidth()
    {
        return mCurrentRenderer.maxWidth;
    }
    //------------------------------------------------------------------------------------------

    public static float GetMaxHeight()
    {
        return ((GridRenderer3D)mCurrentRenderer).maxHeight;
    }
    //------------------------------------------------------------------------------------------

    public static void SetGridManipMode(bool isActive)
    {
        // Null-guarded, unlike the drag and axis handlers, so it is safe to call with no grid
        // shown.
        if (mCurrentRenderer != null)
        {
            mCurrentRenderer.SetGridManipMode(isActive);
        }
    }
    //------------------------------------------------------------------------------------------

    public static void ReleaseGridData()
    {
        if (mCurrentRenderer != null)
        {
            mCurrentRenderer.ReleaseGridData();
        }
    }
    //------------------------------------------------------------------------------------------

    public static void HandleDragX(int x)
    {
        mCurrentRenderer.HandleDragX(x);
    }
    //------------------------------------------------------------------------------------------

    public static void HandleDragZ(int z)
    {
        ((GridRenderer3D)mCurrentRenderer).HandleDragZ(z);
    }
    //------------------------------------------------------------------------------------------

    public static void HandleAxisX(int x, bool isSelected)
    {
        mCurrentRenderer.HandleAxisX(x, isSelected);
    }
    //------------------------------------------------------------------------------------------

    public static void HandleAxisZ(int z, bool isSelected)
    {
        ((GridRenderer3D)mCurrentRenderer).HandleAxisZ(z, isSelected);
    }
    //------------------------------------------------------------------------------------------
}
