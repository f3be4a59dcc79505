using UnityEngine;

/// <summary>
/// Shows a 3D grid: X steps across, Z steps in depth, values as heights. A cell is selected when
/// both its X step and its Z step are.
/// </summary>
public class GridRenderer3D : GridRenderer
{
    public int vy;
    public float maxHeight;

    private GridAxisLabel[] mZLabels;
    //------------------------------------------------------------------------------------------

    public override void LoadGridData(GridData data)
    {
        // These are set before base.LoadGridData, because it places the X labels and the lerp
        // point with GetPosition, which reads maxHeight.
        vy = data.zStepArrayRaw.Length;
        maxHeight = (vy - 1) * StepSpacing;

        base.LoadGridData(data);

        mZLabels = CreateAxisLabels("ZAxis", data.zStepType, data.zStepArrayRaw, true);
        // base.LoadGridData calls ReleaseGridData through the override, which clears both axis
        // texts before they are set here.
        SetText("XLabelText", AxisName(data.xStepType));
        SetText("ZLabelText", AxisName(data.zStepType));
    }
    //------------------------------------------------------------------------------------------

    public override void ReleaseGridData()
    {
        base.ReleaseGridData();

        SetText("XLabelText", string.Empty);
        SetText("ZLabelText", string.Empty);
    }
    //------------------------------------------------------------------------------------------

    public void HandleAxisZ(int z, bool isSelected)
    {
        mZLabels[z].SetSelected(isSelected);
    }
    //------------------------------------------------------------------------------------------

    public void HandleDragZ(int z)
    {
        HandleAxisZ(z, true);
    }
    //------------------------------------------------------------------------------------------

    protected override int GetNumZ()
    {
        return vy;
    }
    //------------------------------------------------------------------------------------------

    protected override bool IsCellSelected(int x, int z)
    {
        return mXLabels[x].isSelected && mZLabels[z].isSelected;
    }
    //------------------------------------------------------------------------------------------

    protected override Vector3 GetPosition(float x, float z, float value)
    {
        // This centres the grid on the origin. With 5 X steps maxWidth is 40, so step 0 lies at
        // -20 and step 4 at 20. The value gives the height.
        return new Vector3(x * StepSpacing - maxWidth / 2, value, z * StepSpacing - maxHeight / 2);
    }
    //------------------------------------------------------------------------------------------
}
