using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Holds the serial link and the config image that the grids edit, and builds one GridData per
/// table of a layout "2" image, from a file or from the image the ECU sent.
/// </summary>
public static class VelrotroConfigDataHandler
{
    public const int ConfigImageSize = 416;

    public static VelroTroECUInterface_001 serialHandler;
    public static VelroTroConfigData_001 activeConfigData;
    //------------------------------------------------------------------------------------------

    public static List<GridData> GetDataGridsFromDiskConfigData(string path)
    {
        try
        {
            return GetDataGrids(File.ReadAllBytes(path));
        }
        catch (Exception)
        {
            Debug.Log("Failed to read config data: " + path);
            return null;
        }
    }
    //------------------------------------------------------------------------------------------

    public static List<GridData> GetDataGridsFromSerialConfigData()
    {
        if (serialHandler == null)
            return null;
        return GetDataGrids(serialHandler.configDataImage);
    }
    //------------------------------------------------------------------------------------------

    private static List<GridData> GetDataGrids(byte[] image)
    {
        if (image == null || image.Length < ConfigImageSize)
            return null;

        activeConfigData = new VelroTroConfigData_001(image);

        // The tables follow the ECU options in this order, each one right after the last.
        List<GridData> grids = new List<GridData>();
        int offset = VelroTroConfigData_001.ECUOptionsSize;
        grids.Add(new GridData("Base Fuel", LiveDataTypes.EngineSpeed, LiveDataTypes.ManifoldPressure, LiveDataTypes.BaseFuelTime, 8, 8, image, ref offset));
        grids.Add(new GridData("Ignition Advance", LiveDataTypes.EngineSpeed, LiveDataTypes.ManifoldPressure, LiveDataTypes.BaseIgnitionAdvance, 8, 8, image, ref offset));
        grids.Add(new GridData("Injector Dead Time", LiveDataTypes.BatteryVoltage, null, LiveDataTypes.InjectorDeadTime, 8, 0, image, ref offset));
        grids.Add(new GridData("Fuel Coolant Comp", LiveDataTypes.CoolantTemperature, null, LiveDataTypes.FuelCoolantTempCompensation, 8, 0, image, ref offset));
        return grids;
    }
    //------------------------------------------------------------------------------------------
}
