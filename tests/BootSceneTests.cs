/*
 * Checks that the boot scene fades in, holds, fades out and then loads the scene named by
 * nextSceneName.
 */
using Xunit;

namespace DAWCito.Tests
{
    public class BootSceneTests
    {
        [Fact]
        public void BootFadesHoldsThenLoadsTheNextScene()
        {
            PlayerRun.NewFolder();
            string output = PlayerRun.Scene("boot", new[] { "fadeInSeconds=0.3", "holdSeconds=0.3", "fadeOutSeconds=0.2", "nextSceneName=timeline" },
                "wait 0.4", "show", "wait 1", "show");

            // At 0.4 s the 0.8 s of phases have not finished, so the first show must come before
            // the timeline load message.
            int firstShow = output.IndexOf("> show");
            int loaded = output.IndexOf("Scene 'timeline' loaded");
            Assert.True(loaded > firstShow, output);
            Assert.Contains("RUN FASE 3 TEST", output.Substring(loaded));
        }
    }
}
