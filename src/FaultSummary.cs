/*
 * Shows a draggable fault window that reads the ErrorFlags item from VelroTroLiveDataManager_001
 * and lists one name per bit of its raw value, tinted when the bit is set and green when it is
 * clear. Bits 0 to 15 fill a left column and bits 16 to 31 a right column. The window background
 * and both columns are separate layout areas, each repositioned from mX and mY on every OnGUI call
 * after Drag and the on-screen clamp. The Close button removes the component.
 */
using System;
using UnityEngine;
using  SimpleJSON;

public class FaultSummary:DragMenu
{
	private int height = 500;
	private int width = 600;
	private Rect mBackgroundRect;

	private Rect dataNameRect;
	private Rect dataRect;	
	
	/// <summary>
	/// Each name's index is the bit it describes, and the second loop reads up to index 31, so the
	/// array needs all 32 entries.
	/// </summary>
	string[] faultTypeDescriptions = {"Base Fuel", //0
	                      "Ignition Advance", //1
	                      "Battery Voltage", //2
	                      "Dwell Time", //3
	                      "Injector Dead Time", //4
	                      "Coolant Temperature", //5
	                      "Air Temperature", //6
	                      "Ignition Air Temp Comp", //7
	                      "Fuel Air Temp Comp", //8
	                      "Ignition Coolant Comp", //9
	                      "Fuel Coolant Comp", //10
	                      "Map Sensor Error", //11
	                      "Throttle Sensor Error", //12
	                      "Coolant Temperature Sensor Error", //13
	                      "Air Temperature Sensor Error", //14
	                      "Flywheel Tooth Sensor Error", //15
	                      "Reference ToothSensor Error", //16
	                      "Air Fuel Ratio Sensor Error", //17
	                      "Thermocouple Sensor Error", //18
	                      "EEPROM Error", //19
	                      "Injector Handler", //20
	                      "Target AFR", //21
	                      "Ignition AccelAdv", //22
	                      "Speed Calculation", //23
	                      "Boost Duty", //24
	                      "Min Idle Valve PWM", //25
	                      "Ignition Cranking Advance", //26
	                      "Cranking Fuel", //27
	                      "Over Boost", //28
	                      "Timer BISR", //29
	                      "Watchdog Reset", //30
	                      "Power Reset"}; //31

	private void Start()
	{
		mX = (int)((Screen.width - 260)*0.5f);
		mY = 100;
		mMenuRect = new Rect(mX, mY, width, 20);
		mBackgroundRect = new Rect(mX, mY, width, height);
		dataNameRect = new Rect(mX+20, mY, width, height);
		dataRect = new Rect(mX+(width/2), mY, width/2, height);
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
		if(mX > Screen.width - width)
			mX = Screen.width - width;
		if(mY < 0)
			mY = 0;
		if(mY > Screen.height - height)
			mY = Screen.height - height;
		
		mBackgroundRect.x = mX;
		mBackgroundRect.y = mY;
		dataRect.x = mX+(width/2);
		dataRect.y = mY;
		dataNameRect.x = mX+20;
		dataNameRect.y = mY;
		
		GUILayout.BeginArea(mBackgroundRect, "Fault Summary",GUI.skin.window);
		    GUILayout.BeginVertical();
    	    GUILayout.EndVertical();
		GUILayout.EndArea();  	
		
		GUILayout.BeginArea(dataNameRect);
		    GUILayout.BeginVertical();
				GUILayout.Label(string.Empty);
				
				Color faultCol = new Color(0.96f,0.72f,0f); 
			    // If the lookup throws, rawvalue stays 0 and every name is drawn green.
			    int rawvalue = 0;
			    try
				{
                    rawvalue = VelroTroLiveDataManager_001.GetDataItemFromLiveDataType(LiveDataTypes.ErrorFlags).rawValue;
				}
			    catch(Exception)
				{
				}
				
				// For example, a raw value of 5 has bits 0 and 2 set, so Base Fuel and Battery
				// Voltage are tinted and the other names stay green.
				for(int i=0;i<16;i++)
				{
					GUI.contentColor = Color.green;
					if((rawvalue & (1 << i)) != 0)
					{
						GUI.contentColor = faultCol;
					}

					GUILayout.Label(faultTypeDescriptions[i]);  
				}
			    // White is restored so the Close button below is not tinted.
			    GUI.contentColor = Color.white;

				GUILayout.Label(string.Empty);

				if(GUILayout.Button("Close", GUILayout.Width(100)))
	            {
					UnityEngine.Object.Destroy(this);
	            }
        	GUILayout.EndVertical();
		GUILayout.EndArea();  
		
	
		GUILayout.BeginArea(dataRect);
		    GUILayout.BeginVertical();
				// This blank first label matches the one in the left column, so the rows of both
				// columns line up.
				GUILayout.Label(string.Empty);
					
				for(int i=16;i<32;i++)
				{
					GUI.contentColor = Color.green;
					// At i = 31, 1 << i is int.MinValue, which still tests the top bit through the
					// bitwise and.
					if((rawvalue & (1 << i)) != 0)
					{
						GUI.contentColor = faultCol;
					}
				
					GUILayout.Label(faultTypeDescriptions[i]);  
				}
				
        	GUILayout.EndVertical();
		GUILayout.EndArea();  
	}
}
