using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static owner of the options menu. The menu's OnGUI only asks for changes through Request;
/// Update carries them out, so that scene changes happen in Update, not in OnGUI.
/// </summary>
public static class MenuManager
{
    public static bool saveEEPROMRequest;

    private static OptionsMenu mOptionsMenu;
    private static readonly List<Action> mRequests = new List<Action>();
    //------------------------------------------------------------------------------------------

    public static void Initialise()
    {
        saveEEPROMRequest = false;
        mRequests.Clear();

        mOptionsMenu = GameObject.Find("Grid").AddComponent<OptionsMenu>();
    }
    //------------------------------------------------------------------------------------------

    // True when this frame's mouse press landed on the menu panel.
    public static bool SweepMenus()
    {
        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1))
            return false;

        Vector2 point = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        return mOptionsMenu.menuRect.Contains(point);
    }
    //------------------------------------------------------------------------------------------

    public static void Request(Action request)
    {
        mRequests.Add(request);
    }
    //------------------------------------------------------------------------------------------

    public static void Update()
    {
        Action[] requests = mRequests.ToArray();
        mRequests.Clear();
        foreach (Action request in requests)
        {
            request();
        }
    }
    //------------------------------------------------------------------------------------------
}
