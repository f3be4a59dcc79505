/*
 * Checks the grid tables read from the sample config image and how the running scene edits and
 * selects them. The first two tests call the handlers directly, and the last two drive the scene
 * through ScenePlayer and read the results back from labels and the shared image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class GridTests : SceneTest
{
    [Fact]
    public void TheSampleImageGivesFourGridsAndAMissingFileGivesNull()
    {
        List<GridData> grids = VelrotroConfigDataHandler.GetDataGridsFromDiskConfigData(SamplePath);

        Assert.Equal(new[] { "Base Fuel", "Ignition Advance", "Injector Dead Time", "Fuel Coolant Comp" }, grids.Select(g => g.gridName));
        Assert.Equal(new ushort[] { 500, 1000, 1500, 2000, 3000, 4000, 5000, 6000 }, grids[1].xStepArrayRaw);
        Assert.Equal(new ushort[] { 200, 400, 600, 800, 1000, 1200, 1400, 1600 }, grids[1].zStepArrayRaw);
        Assert.Equal(64, grids[1].valueArrayRaw.Length);
        Assert.Null(grids[2].zStepArrayRaw);
        Assert.Equal(LiveDataTypes.BatteryVoltage, grids[2].xStepType);
        Assert.Equal(8, grids[3].valueArrayRaw.Length);
        Assert.Equal(150, grids[3].valueArrayRaw[0]);
        // Reading the grids also leaves the image in activeConfigData, so its option bytes can be
        // checked here.
        Assert.Equal(4, VelrotroConfigDataHandler.activeConfigData.ECUOptions[28]);

        // A path with no file gives null instead of an exception.
        Assert.Null(VelrotroConfigDataHandler.GetDataGridsFromDiskConfigData(SamplePath + ".missing"));
    }

    [Fact]
    public void TheLerpPointFallsBetweenTheStepsOfTheLiveValues()
    {
        VelroTroLiveDataManager_001.Initialise();
        GridData grid = VelrotroConfigDataHandler.GetDataGridsFromDiskConfigData(SamplePath)[0];

        VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(Packet(1250, 500));
        grid.Update();
        // Engine speed 1250 and pressure 500 each sit halfway between step indexes 1 and 2, so
        // both lerps are 1.5.
        Assert.Equal(1.5f, grid.lerpX, 3);
        Assert.Equal(1.5f, grid.lerpZ, 3);

        VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(Packet(9000, 100));
        grid.Update();
        // Values above the top step and below the bottom step hold at the last index 7 and the
        // first index 0.
        Assert.Equal(7f, grid.lerpX);
        Assert.Equal(0f, grid.lerpZ);
    }

    [Fact]
    public void TuningRaisesTheSelectedCellInTheImageAtItsTableOffset()
    {
        Fresh();
        ScenePlayer.Load(true);
        ScenePlayer.Run("wait 2");
        ScenePlayer.Run("click Tuning");
        ScenePlayer.Run("pick XAxis2");
        ScenePlayer.Run("pick ZAxis3");
        // Options, the Base Fuel steps, then cell (2, 3) of its values, X fastest.
        int offset = 32 + 16 + 16 + (3 * 8 + 2) * 2;
        // Row 3 of 8 plus column 2 is value 26, so the cell starts at byte 64 + 52 = 116.
        int before = BitConverter.ToUInt16(VelrotroConfigDataHandler.activeConfigData.data, offset);
        ScenePlayer.Run("hold UpArrow 5");

        Assert.Equal(before + 5, BitConverter.ToUInt16(VelrotroConfigDataHandler.activeConfigData.data, offset));
        Assert.True(GridFlags.gridDataChanged);
        // The label shows the raw value times 0.004 with up to three decimals, and only the
        // selected cell has one.
        Assert.Equal(((before + 5) * 0.004f).ToString("0.###"), Text("Cell 2,3"));
        Assert.Null(UnityEngine.GameObject.Find("Cell 2,2"));
    }

    [Fact]
    public void AxisStepsAreSelectedByClickAndByDragButNotThroughTheMenu()
    {
        Fresh();
        ScenePlayer.Load(true);
        ScenePlayer.Run("wait 2");

        ScenePlayer.Run("pick XAxis1");
        // A pick toggles the step: brackets mark it as selected, and a second pick clears them.
        Assert.Equal("[1000]", Text("XAxis1"));
        ScenePlayer.Run("pick XAxis1");
        Assert.Equal("1000", Text("XAxis1"));

        ScenePlayer.Run("enter ZAxis4");
        // Entering a step with no button held selects nothing; with button 0 down it does, which
        // is the drag.
        Assert.Equal("1000", Text("ZAxis4"));
        ScenePlayer.Run("mouse 500 300");
        ScenePlayer.Run("button 0 down");
        ScenePlayer.Run("enter ZAxis4");
        Assert.Equal("[1000]", Text("ZAxis4"));
        ScenePlayer.Run("button 0 up");

        // A press on the menu panel is not a click on the grid.
        ScenePlayer.Run("mouse 50 700");
        ScenePlayer.Run("button 0 down");
        ScenePlayer.Run("pick XAxis1");
        Assert.Equal("1000", Text("XAxis1"));
    }
}
