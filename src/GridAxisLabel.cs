using UnityEngine;

/// <summary>
/// The label object of one axis step. A click selects or deselects the step, and entering it
/// while the left button is held selects it, through GridManager. A selected step shows its value
/// in brackets.
/// </summary>
public class GridAxisLabel : MonoBehaviour
{
    public bool isZAxis;
    public int step;
    public bool isSelected;

    private string mStepText;
    //------------------------------------------------------------------------------------------

    public void Init(bool zAxis, int stepIndex, string stepText)
    {
        isZAxis = zAxis;
        step = stepIndex;
        mStepText = stepText;
        SetSelected(false);
    }
    //------------------------------------------------------------------------------------------

    public void SetSelected(bool selected)
    {
        isSelected = selected;
        GetComponent<TextMesh>().text = selected ? "[" + mStepText + "]" : mStepText;
    }
    //------------------------------------------------------------------------------------------

    private void OnMouseDown()
    {
        if (!GridManager.CanManipGrid())
            return;

        if (isZAxis)
            GridManager.HandleAxisZ(step, !isSelected);
        else
            GridManager.HandleAxisX(step, !isSelected);
    }
    //------------------------------------------------------------------------------------------

    private void OnMouseEnter()
    {
        if (!Input.GetMouseButton(0))
            return;

        if (isZAxis)
            GridManager.HandleDragZ(step);
        else
            GridManager.HandleDragX(step);
    }
    //------------------------------------------------------------------------------------------
}
