using System;
using UnityEngine;
using  SimpleJSON;

//The DragMenu class can be inherited by any class that wants its 
//GUI elements to be draggable.

public class DragMenu : MonoBehaviour
{
	protected bool dragging = false;
    protected int mX;
    protected int mY;
    //Variables required for dragging
    protected int offsetX = 0; //holds the mouse pos. x offset
    protected int offsetY = 0; //holds the mouse pos. y offset
    protected Rect mMenuRect;



	private void Start()
	{	
	}

	private void Update() 
	{

	}

    private void OnGUI()
    {
		
	}
    
    protected void Drag()
    {
        // Only presses inside mMenuRect, the title strip, start a drag.
        if (UnityEngine.Event.current.type == EventType.MouseDown)//if mouse is clicked on the window
        {
            if (mMenuRect.Contains(UnityEngine.Event.current.mousePosition))
            {
                // Input.mousePosition has its origin at the bottom left while GUI rectangles start
                // at the top left, so Y is flipped with Screen.height.
                offsetX = mX - (int)Input.mousePosition.x; //save the offset
                offsetY = mY - (Screen.height - (int)Input.mousePosition.y);//save the offset
                dragging = true;
            }    
        }

        if (UnityEngine.Event.current.type == EventType.MouseUp)//mouse is released 
        {
            dragging = false;//set dragging state to false
        }

        if (dragging)
        {
            // Subclasses still have to copy mX and mY into their own background rectangles each
            // frame.
            mX = (int)Input.mousePosition.x + offsetX;
            mY = Screen.height - (int)Input.mousePosition.y + offsetY;//adjust window position with the given offset
            mMenuRect.x = mX;
            mMenuRect.y = mY;
        }
    }
}
