/*
 * Renders a top-down view of the lerp object from the scene camera named ZoomCamera into a
 * 256-pixel square texture, and shows it in a draggable window. Update refreshes the texture each
 * frame while the grid is 3D, a lerp object exists and expand is set, and records that in render.
 * OnGUI reads render and expand to draw either the full window with the image or a collapsed bar,
 * and OnDestroy frees the last texture.
 */
using System;
using UnityEngine;
using  SimpleJSON;

public class CameraPort : DragMenu
{
	const int textureWidth = 256;
	Camera secondCamera;
	bool render;
	Texture2D mCameraTexture;
	
	private Rect mBackgroundRect;

	public bool expand=true;

	private void Start()
	{
		render=false;
		
		secondCamera = GameObject.Find("ZoomCamera").GetComponent<Camera>();
		mX = mY = 100;
		
		mMenuRect = new Rect(mX, mY, 260, 20);
	}

	private void Update()
	{
		
		GameObject lerpObject = GridManager.GetLerpData();
		if(GridManager.IsGrid3D() && lerpObject && expand)
		{
			secondCamera.transform.position = new Vector3(lerpObject.transform.position.x, 15, lerpObject.transform.position.z);
			secondCamera.transform.LookAt(new Vector3(lerpObject.transform.position.x, 0, lerpObject.transform.position.z));
		   	
			// The previous frame's texture is freed before a new one is made, so only one exists
			// at a time.
			DestroyImmediate(mCameraTexture);
			
		   	mCameraTexture = new Texture2D(textureWidth, textureWidth);
			
			RenderTexture rt = new RenderTexture(textureWidth, textureWidth, 0);
			secondCamera.targetTexture = rt;
			secondCamera.Render();
			// ReadPixels copies from the active render texture, so rt must be made active first;
			// both settings are cleared again before rt is destroyed.
			RenderTexture.active = rt;
			mCameraTexture.ReadPixels(new Rect(0, 0, secondCamera.targetTexture.width, secondCamera.targetTexture.height), 0, 0);
			mCameraTexture.Apply();
			
			secondCamera.targetTexture = null;
			RenderTexture.active = null;
			DestroyImmediate(rt);
			
			render=true;
		}
		else
		{
			render = false;
		}
	}

	private void OnGUI()
	{
		GUI.depth = 80;
		
		Drag();
		
		if(expand && render)
			mBackgroundRect = new Rect(mX, mY, 264, 306);
		else
			mBackgroundRect = new Rect(mX, mY, 264, 50);			

		if(expand && render)
		{
			GUILayout.BeginArea(mBackgroundRect, "Orthographic View", GUI.skin.window);
			GUILayout.Space(textureWidth);
		}
		else
		{
			GUILayout.BeginArea(mBackgroundRect, string.Empty ,GUI.skin.window);
		}
		
		GUILayout.BeginHorizontal();
			if(GUILayout.Button("X", GUILayout.Width(30)))
			{
				UnityEngine.Object.Destroy(this);
			}
			
			if(GUILayout.Button("-", GUILayout.Width(30)))
			{
				// While no image is rendered the window is already collapsed, so the button can
				// only turn expand back on.
				if(!render)
					expand = true;
				else
					expand = !expand;
			}		
		GUILayout.EndHorizontal();
		
		GUILayout.EndArea();
		
		if(expand && render)
		{
			GUI.DrawTexture(new Rect(mX + 4, mY + 18, textureWidth, textureWidth), mCameraTexture);
		}
		Drag();
	}

	private void OnDestroy()
	{
		DestroyImmediate(mCameraTexture);
	}
}
