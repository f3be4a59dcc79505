/*
 * Moves the main camera from mouse and keyboard input, keeping its state in static fields.
 * Initialise sets the default orbit and camDistMax, which ResetCamera, Load3DCamera and the 3D
 * zoom divide by, so it has to run first. For a 2D grid, Update zooms and pans the orthographic
 * camera directly. For a 3D grid it changes orbit angles, distance and a ground-plane look-at
 * point, which RecalculateCamera turns into a transform. Per-grid views are stored and restored
 * with PlayerPrefs.
 */
using System;
using UnityEngine;
using  SimpleJSON;

public static class UIManager 
{  
	public static float oldMouseX;
	public static float oldMouseY;

    public static float camRotX = 0;
    public static float camRotY = 0;
    public static float camPosX = 0;
    public static float camPosZ = 0;
    public static float camDist;
	public static float camDistMax;
	
	private static float mouseScroll;

	public static float zoomFactor;

	public static float scrollVel;
    // Use this for initialization
	public static void Initialise()
	{
		camRotX = -50 * Mathf.Deg2Rad;
		camRotY = 0;
		camPosX = 0.0f;
		camPosZ = -6;
		camDist = 200;
		camDistMax = 200;
		
		oldMouseX = Input.mousePosition.x;
		oldMouseY = Input.mousePosition.y;
		
		GridFlags.zoomFactor = 1- (camDist / camDistMax);
		
		RecalculateCamera();
	}
	
	public static void Update ()
	{
		if(GridManager.IsGrid2D()) // 2D Grid Camera Handler
		{
			
			// The scroll is scaled by 40 and negated, so scrolling up shrinks the orthographic
			// size and zooms in.
			mouseScroll = -Input.GetAxis("Mouse ScrollWheel") * 40;
			
			if(Input.GetKey(KeyCode.I))
			{
				scrollVel += 100 * Time.deltaTime;
				mouseScroll = -scrollVel * Time.deltaTime;	
			}
			else if(Input.GetKey(KeyCode.O))
			{
				scrollVel += 100 * Time.deltaTime;
				mouseScroll = scrollVel * Time.deltaTime;	
			}
			else if(Input.GetKeyUp(KeyCode.I) || Input.GetKeyUp(KeyCode.O))
			{
				scrollVel = 0.0f;
			}
			
            Camera.main.orthographicSize += (mouseScroll);
			
			if(Camera.main.orthographicSize < 10)
			{
				Camera.main.orthographicSize = 10;
			}
			else if(Camera.main.orthographicSize > 100)
			{
				Camera.main.orthographicSize = 100;
			}
			
			// The last mouse position is reset when panning starts, so the first drag frame uses
			// the real mouse delta and not the distance moved since the last pan.
			if (Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Tab))
			{
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
			}
			//If two-finger slide, slide through the map;
			else if (Input.GetMouseButton(2) || Input.GetKey(KeyCode.Tab)) 
			{
				Vector3 v = Camera.main.transform.position;
				v.x -= (Input.mousePosition.x - oldMouseX)*0.1f;
				v.y -= (Input.mousePosition.y - oldMouseY)*0.1f;
				Camera.main.transform.position = v;
				
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
				
			}
		}
		else if(GridManager.IsGrid3D()) // 3D Grid Camera Handler
		{						
			mouseScroll = (Input.GetAxis("Mouse ScrollWheel") * 40);
			
			if(Input.GetKey(KeyCode.I))
			{
				scrollVel += 100 * Time.deltaTime;
				mouseScroll = scrollVel * Time.deltaTime;	
			}
			else if(Input.GetKey(KeyCode.O))
			{
				scrollVel += 100 * Time.deltaTime;
				mouseScroll = -scrollVel * Time.deltaTime;	
			}
			else if(Input.GetKeyUp(KeyCode.I) || Input.GetKeyUp(KeyCode.O))
			{
				scrollVel = 0.0f;		
			}
			
			if(mouseScroll != 0)
			{
				// Distance is kept within 10..camDistMax, so zoomFactor stays within 0..0.95.
				camDist -= mouseScroll;
				if(camDist > camDistMax)
				{
					camDist = camDistMax;
				}
				else if(camDist < 10)
				{
					camDist = 10;
				}
				
				RecalculateCamera();
					
				GridFlags.zoomFactor = 1.0F -  (camDist / camDistMax);
				
			}			
			
            // Holding LeftShift blocks right-button rotation, and the stored position is reset
            // when shift is released so rotation resumes without a jump.
            if (Input.GetMouseButtonDown(1) || Input.GetKeyUp(KeyCode.LeftShift))
			{
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
			}
            else if (Input.GetMouseButton(1) && !Input.GetKey(KeyCode.LeftShift)) // Mouse Right Clicked. Rotate
			{		
				float x, y;

				// 200 pixels of drag turn the view by one radian, so a 100-pixel drag to the right
				// adds 0.5 to camRotY.
				x = (Input.mousePosition.x - oldMouseX)/200.0f;
				y = (Input.mousePosition.y - oldMouseY)/200.0f;
				
				
				camRotY += x; 
				camRotX += y;

				// Pitch is held just inside ±π/2, so the camera never reaches straight above or
				// below its target.
				if(camRotX < -1.57f)
				{
					camRotX = -1.570f;
				}
				else if(camRotX > 1.57f)
				{
					camRotX = 1.570f;
				}
					
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
			
				RecalculateCamera();
			}
		//If middle mouse OR tab pressed, pan around.
            else if (Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Tab))
			{
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
			}
			//If two-finger slide, slide through the map;
            else if (Input.GetMouseButton(2) || Input.GetKey(KeyCode.Tab))
			{
				// The camera's forward vector is flattened onto the XZ plane and normalized, so
				// vertical drags pan at the same speed whatever the pitch.
				Vector2 forward = new Vector2();
                forward.x = Camera.main.transform.forward.x;
                forward.y = Camera.main.transform.forward.z;
				forward.Normalize();
				
				// Pan distance scales with camDist: at 200 a 100-pixel drag moves 100/500 × 200 =
				// 40 units, and at 10 only 2.
				camPosX-=(Camera.main.transform.right.x*(Input.mousePosition.x-oldMouseX)/500.0f * camDist);
				camPosZ-=(Camera.main.transform.right.z*(Input.mousePosition.x-oldMouseX)/500.0f * camDist);
				camPosX-=(forward.x*(Input.mousePosition.y-oldMouseY)/500.0f * camDist);
				camPosZ-=(forward.y*(Input.mousePosition.y-oldMouseY)/500.0f * camDist);
				
				oldMouseX = Input.mousePosition.x;
				oldMouseY = Input.mousePosition.y;
				
				if(camPosX < -GridManager.GetMaxWidth()/2.0f)
				{
					camPosX = -GridManager.GetMaxWidth()/2.0f;
				}
				else if(camPosX > GridManager.GetMaxWidth()/2.0f)
				{
					camPosX = GridManager.GetMaxWidth()/2.0f;
				}
				
				RecalculateCamera();
				
			} 
		}	
	}
	
	public static void ResetCamera()
	{
		camRotX = -50 * Mathf.Deg2Rad;
		camRotY = 0;
		camPosX = 0.0f;
		camPosZ = -60;
		camDist = 85;
		
		oldMouseX = Input.mousePosition.x;
		oldMouseY = Input.mousePosition.y;
		
		// With camDistMax at 200 from Initialise, camDist 85 gives zoomFactor 1 − 85/200 = 0.575.
		GridFlags.zoomFactor = 1- (camDist / camDistMax);
		
		RecalculateCamera();
	}
	
	
	public static void RecalculateCamera()
	{
		// With camRotX at −50° (−0.873 rad), camDist 200 and camRotY 0, y = 200 × sin 50° ≈ 153
		// and z ≈ −129. The camera therefore sits 153 units up and 129 behind the look-at point,
		// which stays at height −3.
		float y = -(camDist * Mathf.Sin(camRotX));
		float z = -(camDist * Mathf.Cos(camRotX));
		
		float x = z * Mathf.Sin(camRotY);
		z *= Mathf.Cos(camRotY);
		
		Vector3 cameraLookAt = new Vector3(camPosX,-3.0f, camPosZ);
		
		Camera.main.transform.position = new Vector3(x+camPosX, y, z+camPosZ);
		Camera.main.transform.LookAt(cameraLookAt);
	}

	
	public static void LoadPlaybackCamera()
	{
		Camera.main.isOrthoGraphic = true;
		Camera.main.orthographicSize = 30;
		
		Camera.main.transform.position = new Vector3(0, 0, -10);
		Camera.main.transform.LookAt (new Vector3(0, 0, 0));
	}
	public static void Load2DCamera(int gridID)
	{
		// Keys are a prefix plus the grid ID, matching Save2DCamera; a grid with nothing saved
		// falls back to the origin and size 30.
		float x = PlayerPrefs.GetFloat("2dx"+gridID,0);
		float y = PlayerPrefs.GetFloat("2dy"+gridID,0);
		float zoom = PlayerPrefs.GetFloat("2dzoom"+gridID,30);

		Camera.main.isOrthoGraphic = true;
		Camera.main.orthographicSize = zoom;
		
		Camera.main.transform.position = new Vector3(x, y, -10);
		Camera.main.transform.LookAt (new Vector3(x, y, 0));
	}
	
	public static void Load3DCamera(int gridID)
	{
		camPosX = PlayerPrefs.GetFloat("3dx"+gridID,0);
	    camPosZ = PlayerPrefs.GetFloat("3dz"+gridID,-6);
	    camRotX = PlayerPrefs.GetFloat("3dxr"+gridID, -50 * Mathf.Deg2Rad);
	    camRotY = PlayerPrefs.GetFloat("3dyr"+gridID,0);
        // Saved distance is restored without re-clamping.
        camDist = PlayerPrefs.GetFloat("3dzoom"+gridID,200);
		GridFlags.zoomFactor = 1- (camDist / camDistMax);
		
		Camera.main.isOrthoGraphic = false;
		
		RecalculateCamera();
	}
	
	public static void Save2DCamera(int gridID)
	{
		PlayerPrefs.SetFloat("2dx"+gridID, Camera.main.transform.position.x);
		PlayerPrefs.SetFloat("2dy"+gridID,Camera.main.transform.position.y);
		PlayerPrefs.SetFloat("2dzoom"+gridID,Camera.main.orthographicSize);
	}
	
	public static void Save3DCamera(int gridID)
	{
		// The 3D view is saved from the orbit fields and not the transform, so Load3DCamera can
		// rebuild it through RecalculateCamera.
		PlayerPrefs.SetFloat("3dx"+gridID,camPosX);
		PlayerPrefs.SetFloat("3dz"+gridID,camPosZ);
		PlayerPrefs.SetFloat("3dxr"+gridID,camRotX);
		PlayerPrefs.SetFloat("3dyr"+gridID,camRotY);
		PlayerPrefs.SetFloat("3dzoom"+gridID,camDist);	
	}

}
