using UnityEngine;

/// <summary>
/// Shows a 2D grid (no Z steps) in the XY plane for the orthographic camera. A cell is selected
/// when its X step is.
/// </summary>
public class GridRenderer2D : GridRenderer
{
    public override void LoadGridData(GridData data)
    {
        base.LoadGridData(data);

        SetText("XLabelText2", AxisName(data.xStepType));
        SetText("ZLabelText2", AxisName(data.valueType));
    }
    //------------------------------------------------------------------------------------------

    public override void ReleaseGridData()
    {
        base.ReleaseGridData();

        SetText("XLabelText2", string.Empty);
        SetText("ZLabelText2", string.Empty);
    }
    //------------------------------------------------------------------------------------------

    protected override int GetNumZ()
    {
        return 1;
    }
    //------------------------------------------------------------------------------------------

    protected override bool IsCellSelected(int x, int z)
    {
        return mXLabels[x].isSelected;
    }
    //------------------------------------------------------------------------------------------

    protected override Vector3 GetPosition(float x, float z, float value)
    {
        return new Vector3(x * StepSpacing - maxWidth / 2, value, 0);
    }
    //------------------------------------------------------------------------------------------
}
