/*
 * Runs the engine executable through Engine.Run with a command, a mode, an input path and an
 * output path. Each test collects the reported stage lines and checks the exit code and the patch
 * state VideoInspector reads from the result. Applying nova to a nitro output is expected to give
 * PatchedBoth, and a file with no moov atom must fail without leaving an output.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NitroMethod.Tests
{
    /// <summary>Runs through Engine the stand-in NitroEngine.exe that the build puts beside the tests.</summary>
    public class EngineTests
    {
        [Fact]
        public async Task ProcessesWithNitroThenNova()
        {
            string input = Mp4.Clean(), nitro = input + ".nitro.mp4", both = input + ".both.mp4";
            List<string> stages = new List<string>();
            // stages.Add is the line callback, so the list holds the reported lines in order.
            Assert.Equal(0, await Engine.Run(stages.Add, CancellationToken.None, "process", "nitro", input, nitro));
            Assert.Equal(PatchState.PatchedNitro, VideoInspector.Inspect(nitro));
            Assert.Equal(new[] { "preparing", "processing 100", "saving" }, stages);

            stages.Clear();
            Assert.Equal(0, await Engine.Run(stages.Add, CancellationToken.None, "process", "nova", nitro, both));
            Assert.Equal(PatchState.PatchedBoth, VideoInspector.Inspect(both));
            Assert.Equal(new[] { "preparing", "audio", "processing 100", "saving" }, stages);
        }

        [Fact]
        public async Task VideoWithoutMoovFailsAndLeavesNoOutput()
        {
            string input = Mp4.Write(Mp4.Ftyp, Mp4.Mdat), output = input + ".out.mp4";
            Assert.NotEqual(0, await Engine.Run(line => { }, CancellationToken.None, "process", "nitro", input, output));
            Assert.False(File.Exists(output));
        }
    }
}
