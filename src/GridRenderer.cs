using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows the active grid: its name, one label object a step (GridAxisLabel) and the lerp point.
/// In grid manipulation mode, holding UpArrow or DownArrow changes the raw value of each selected
/// cell by one a frame, and a label on each selected cell shows its human value.
/// GridRenderer2D and GridRenderer3D say which cells there are and which are selected.
/// </summary>
public abstract class GridRenderer : MonoBehaviour
{
    protected const float StepSpacing = 10.0f;

    public GameObject lerpPoint;
    public int vx;
    public float maxWidth;

    protected GridData mGrid;
    protected GridAxisLabel[] mXLabels;
    private bool mManipMode;
    private readonly List<GameObject> mObjects = new List<GameObject>();
    private readonly Dictionary<int, TextMesh> mCellLabels = new Dictionary<int, TextMesh>();
    //------------------------------------------------------------------------------------------

    protected abstract int GetNumZ();
    protected abstract bool IsCellSelected(int x, int z);
    protected abstract Vector3 GetPosition(float x, float z, float value);
    //------------------------------------------------------------------------------------------

    public virtual void LoadGridData(GridData data)
    {
        // The previous grid's objects are destroyed first, so loading again never stacks labels.
        ReleaseGridData();

        mGrid = data;
        mManipMode = GridFlags.mTuningMode;
        vx = data.xStepArrayRaw.Length;
        // This is the span between the first and last X step, so 5 steps span 40.
        maxWidth = (vx - 1) * StepSpacing;

        SetText("Graph Text", data.gridName);
        mXLabels = CreateAxisLabels("XAxis", data.xStepType, data.xStepArrayRaw, false);
        lerpPoint = CreateObject("LerpPoint");
    }
    //------------------------------------------------------------------------------------------

    public virtual void ReleaseGridData()
    {
        // Every object made by CreateObject is in mObjects, cell labels and the lerp point
        // included, so one pass removes them all. In Unity, Destroy takes effect at the end of the
        // frame.
        foreach (GameObject o in mObjects)
        {
            Destroy(o);
        }
        mObjects.Clear();
        mCellLabels.Clear();

        SetText("Graph Text", string.Empty);
        lerpPoint = null;
        mGrid = null;
    }
    //------------------------------------------------------------------------------------------

    public void SetGridManipMode(bool isActive)
    {
        mManipMode = isActive;
    }
    //------------------------------------------------------------------------------------------

    public void HandleAxisX(int x, bool isSelected)
    {
        mXLabels[x].SetSelected(isSelected);
    }
    //------------------------------------------------------------------------------------------

    public void HandleDragX(int x)
    {
        HandleAxisX(x, true);
    }
    //------------------------------------------------------------------------------------------

    private void Update()
    {
        if (mGrid == null)
            return;

        // The lerp point sits at height 0 under the lerp position.
        lerpPoint.transform.position = GetPosition(mGrid.lerpX, mGrid.lerpZ, 0);

        int change = 0;
        // UpArrow wins when both keys are held. Each frame a key is held moves every selected cell
        // one raw step, so at 30 frames a second that is 30 steps a second.
        if (Input.GetKey(KeyCode.UpArrow))
            change = 1;
        else if (Input.GetKey(KeyCode.DownArrow))
            change = -1;

        // Every cell is visited, selected or not, so labels of cells that lost their selection are
        // removed.
        for (int z = 0; z < GetNumZ(); z++)
        {
            for (int x = 0; x < vx; x++)
            {
                bool selected = mManipMode && IsCellSelected(x, z);
                if (selected && change != 0)
                {
                    mGrid.SetValueRaw(x, z, mGrid.GetValueRaw(x, z) + change);
                    GridFlags.gridDataChanged = true;
                }
                ShowCellLabel(x, z, selected);
            }
        }
    }
    //------------------------------------------------------------------------------------------

    private void ShowCellLabel(int x, int z, bool show)
    {
        // The key is unique while x < vx. With vx 8, cell (3,2) is 19.
        int cell = z * vx + x;
        TextMesh label;
        if (!mCellLabels.TryGetValue(cell, out label))
        {
            if (!show)
                return;
            label = CreateObject("Cell " + x + "," + z).AddComponent<TextMesh>();
            mCellLabels[cell] = label;
        }
        else if (!show)
        {
            // The label leaves mObjects before it is destroyed, so ReleaseGridData does not
            // destroy it a second time.
            mObjects.Remove(label.gameObject);
            mCellLabels.Remove(cell);
            Destroy(label.gameObject);
            return;
        }
        // Text and position are refreshed every frame, so a label follows its cell's value and
        // stands at that value's height.
        float value = mGrid.GetValueHuman(x, z);
        label.text = value.ToString("0.###");
        label.transform.position = GetPosition(x, z, value);
    }
    //------------------------------------------------------------------------------------------

    protected GridAxisLabel[] CreateAxisLabels(string prefix, LiveDataTypes type, ushort[] steps, bool isZAxis)
    {
        GridAxisLabel[] labels = new GridAxisLabel[steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            GameObject go = CreateObject(prefix + i);
            go.transform.position = isZAxis ? GetPosition(-1, i, 0) : GetPosition(i, -1, -StepSpacing);
            // The TextMesh is added before GridAxisLabel, so it is already on the object during
            // GridAxisLabel's Awake and Init.
            go.AddComponent<TextMesh>();
            labels[i] = go.AddComponent<GridAxisLabel>();
            labels[i].Init(isZAxis, i, GridData.RawToHuman(type, steps[i]).ToString("0.##"));
        }
        return labels;
    }
    //------------------------------------------------------------------------------------------

    protected GameObject CreateObject(string objectName)
    {
        GameObject go = new GameObject(objectName);
        go.transform.parent = transform;
        mObjects.Add(go);
        return go;
    }
    //------------------------------------------------------------------------------------------

    protected static void SetText(string objectName, string text)
    {
        // The named object must exist and carry a TextMesh, or this throws NullReferenceException.
        GameObject.Find(objectName).GetComponent<TextMesh>().text = text;
    }
    //------------------------------------------------------------------------------------------

    protected static string AxisName(LiveDataTypes type)
    {
        VelroTroLiveDataStream_001 stream = VelroTroLiveDataManager_001.GetDataStreamFromLiveDataType(type);
        // The stream must exist, because a null stream throws here.
        return stream.streamName + " (" + stream.streamUnitString + ")";
    }
    //------------------------------------------------------------------------------------------
}
