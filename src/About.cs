/*
 * Shows a draggable window with the tuner and ECU code versions, the UDP packet count when the
 * dyno interface is on, and the serial port name and packet count. Start sizes and places the
 * window, and each OnGUI call moves it with the inherited Drag, clamps it on screen and redraws
 * it; the X button removes this component.
 */
using System;
using UnityEngine;
using  SimpleJSON;

public class About : DragMenu
{
	int height = 240;
	private Rect mBackgroundRect;

	private void Start()
	{
		// The extra height leaves room for the UDP packet label, which is drawn under the same
		// flag.
		if (GridFlags.dynoInterfaceEnabled)
			height = 255;
        mX = (int)((Screen.width - 260) * 0.5f);
        mY = (int)((Screen.height - 123) * 0.5f);

        // Only this 20-pixel strip at the top is the grab area that Drag tests for mouse-down.
        mMenuRect = new Rect(mX, mY, 275, 20);
        mBackgroundRect = new Rect(mX, mY, 275, height);
    }

	private void Update() 
	{
	    	
	}

	private void OnGUI()
	{
		GUI.depth = 50;
		
		Drag();
		
		if(mX < 0)
			mX = 0;
		if(mX > Screen.width - 275)
			mX = Screen.width - 275;
		if(mY < 0)
			mY = 0;
		if(mY > Screen.height - height)
			mY = Screen.height - height;
		
		mBackgroundRect.x = mX;
		mBackgroundRect.y = mY;
		
		GUILayout.BeginArea(mBackgroundRect, "About",GUI.skin.window);
		    GUILayout.BeginVertical();
			GUILayout.Label("Example Motors 3D Tuning Software");
            GUILayout.Label("Created by Jane Doe & John Roe 2012");
			GUILayout.Label("3D Tuner Version: "+GridFlags.TunerVersion);
            GUILayout.Label("ECU Code Version: " + GridFlags.ECUCodeVersion);
			if(GridFlags.dynoInterfaceEnabled)
				GUILayout.Label("UDP Packets: " + GridFlags.UDPPackets);
			// If reading the serial handler throws, zeros are shown instead of the port and count.
			try
			{
				GUILayout.Label("COM Port: "+ VelrotroConfigDataHandler.serialHandler.serialPortNamePublic);
        	    GUILayout.Label("Serial Packets: " + VelrotroConfigDataHandler.serialHandler.GetPacketCount);
			}
			catch
			{
				GUILayout.Label("COM Port: 0");
        	    GUILayout.Label("Serial Packets: 0");
			}
			if(GUILayout.Button("X", GUILayout.Width(30)))
			{
				UnityEngine.Object.Destroy(this);
			}        	
			GUILayout.EndVertical();
		GUILayout.EndArea();
	}
}
