/*
 * Checks that starting the scene reads averagingSamples from 3DTunerConfig.xml, and that a missing
 * or unparsable file falls back to 10 and is rewritten with that default.
 */
using System.IO;
using Xunit;

public class StartTests : SceneTest
{
    [Fact]
    public void StartReadsTheConfigFileAndWritesTheDefaultWhenItIsMissingOrDamaged()
    {
        Fresh();
        File.WriteAllText("3DTunerConfig.xml", "<?xml version=\"1.0\"?><TunerConfig><averagingSamples>25</averagingSamples></TunerConfig>");
        ScenePlayer.Load(false);
        ScenePlayer.Run("screen");
        Assert.Equal(25, GridFlags.config.averagingSamples);
        Assert.Contains("window \"Menu\"", ScenePlayer.Dump());
        ScenePlayer.Run("quit");

        // null stands for a deleted file and "damaged" for text that is not XML.
        foreach (string content in new[] { null, "damaged" })
        {
            Fresh();
            File.Delete("3DTunerConfig.xml");
            if (content != null)
                File.WriteAllText("3DTunerConfig.xml", content);
            ScenePlayer.Load(false);
            ScenePlayer.Run("wait 1");
            Assert.Equal(10, GridFlags.config.averagingSamples);
            Assert.Contains("<averagingSamples>10</averagingSamples>", File.ReadAllText("3DTunerConfig.xml"));
            ScenePlayer.Run("quit");
        }
    }
}
