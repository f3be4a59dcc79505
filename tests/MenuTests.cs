/*
 * Checks menu requests, dial alarms and dial persistence in the running scene, with each test
 * reset by Fresh and driven through ScenePlayer.
 */
using UnityEngine;
using Xunit;

public class MenuTests : SceneTest
{
    [Fact]
    public void AMenuRequestIsCarriedOutInTheNextUpdate()
    {
        Fresh();
        ScenePlayer.Load(true);
        ScenePlayer.Run("wait 2");

        ScenePlayer.Run("click Injector Dead Time");
        // The click only queues the request, so the graph still shows Base Fuel until another
        // frame runs.
        Assert.Equal("Base Fuel", Text("Graph Text"));
        ScenePlayer.Run("click About");
        Assert.Equal("Injector Dead Time", Text("Graph Text"));
        Assert.True(Camera.main.isOrthoGraphic);
        ScenePlayer.Run("wait 1");
        // The About window shows only after one more frame.
        Assert.Contains("window \"About\"", ScenePlayer.Dump());
    }

    [Fact]
    public void TheAlarmSoundsOnlyWhileOnAndOutsideItsRange()
    {
        Fresh();
        ScenePlayer.Load(false);
        ScenePlayer.Run("wait 1");
        Color background = Camera.main.backgroundColor;
        Dial dial = DialManager.CreateDial(300, 300, false, (int)LiveDataTypes.EngineSpeed);
        VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(Packet(3000, 1000));
        dial.SetAlarmMin(1000);
        dial.SetAlarmMax(4000);

        dial.SetAlarmEnabled(true);
        // Speed 3000 lies inside 1000 to 4000; lowering the max to 2000 puts it outside and raises
        // the alarm.
        Assert.False(dial.isInAlarm);
        dial.SetAlarmMax(2000);
        Assert.True(dial.isInAlarm);
        ScenePlayer.Run("wait 3");
        Assert.Contains("audio playing \"sfx_beep\"", ScenePlayer.Dump());
        // After a few frames the beep plays and the camera background changes, and disabling the
        // alarm restores both.
        Assert.NotEqual(background, Camera.main.backgroundColor);

        dial.SetAlarmEnabled(false);
        Assert.False(dial.isInAlarm);
        ScenePlayer.Run("wait 1");
        Assert.DoesNotContain("sfx_beep", ScenePlayer.Dump());
        Assert.Equal(background, Camera.main.backgroundColor);
    }

    [Fact]
    public void DialsComeBackAfterARestartWithTheirAlarms()
    {
        Fresh();
        ScenePlayer.Load(false);
        ScenePlayer.Run("wait 1");
        ScenePlayer.Run("mouse 400 300");
        ScenePlayer.Run("click >");
        ScenePlayer.Run("click Add Dial");
        // The dial is placed at the mouse x of 400, and fields 1 and 2 take the alarm min and max.
        ScenePlayer.Run("button 0 up");
        ScenePlayer.Run("type 1 12.5");
        ScenePlayer.Run("type 2 14");
        ScenePlayer.Run("click Alarm");
        // Quitting keeps the dial, so the second load restores it with its alarm settings.
        ScenePlayer.Run("quit");

        ScenePlayer.Load(false);
        ScenePlayer.Run("wait 1");
        Dial dial = Assert.Single(DialManager.mlDialList);
        Assert.Equal((int)LiveDataTypes.AirTemperature, dial.GetID());
        Assert.Equal(400, dial.GetX());
        Assert.Equal(12.5f, dial.GetAlarmMin());
        Assert.Equal(14f, dial.GetAlarmMax());
        Assert.True(dial.GetAlarmEnabled());
    }
}
