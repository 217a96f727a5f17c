/*
 * Tests the scene director. The render jobs and the perf and selftest jobs run in the built exe
 * through Neko.Run. The other tests drive a Director in process with fixed 1/30 s steps through
 * the local Run helper: they force episodes, watch Highlight and EpisodeName, and compare pause
 * lengths across Frequency values.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace NekoSaver.Tests
{
    public class DirectorTests
    {
        [Theory]
        [InlineData("/snap", 1280, 720)]
        [InlineData("/episodes", 1920, 1080)]
        [InlineData("/sim", 1920, 720)]
        public void RenderJobsWriteTheirSheet(string job, int w, int h)
        {
            string path = Neko.Temp(job.Substring(1) + ".png");
            // Deleting the output first keeps a file left by an earlier run from passing the size
            // check.
            File.Delete(path);
            Assert.Equal(0, Neko.Run(job + " \"" + path + "\""));
            using (Bitmap b = new Bitmap(path)) Assert.Equal(new Size(w, h), b.Size);
        }

        [Fact]
        public void PerfAndSelftestWriteTheirLines()
        {
            string perf = Neko.Temp("perf.txt"), self = Neko.Temp("selftest.txt");
            Assert.Equal(0, Neko.Run("/perf \"" + perf + "\""));
            // Exactly four lines must end in " ms/frame".
            Assert.Equal(4, File.ReadAllLines(perf).Count(l => l.EndsWith(" ms/frame")));
            bool existed = Settings.KeyExists();
            // Ten minutes is allowed here, against the default of two, for the soak runs.
            Assert.Equal(0, Neko.Run("/selftest \"" + self + "\"", 600000));
            string[] lines = File.ReadAllLines(self);
            Assert.StartsWith("roundtrip OK", lines[0]);
            Assert.StartsWith("restored", lines[1]);
            Assert.Equal(existed, Settings.KeyExists());
            // Exactly three soak lines must report OK and mention SitBlock.
            Assert.Equal(3, lines.Count(l => l.StartsWith("soak ") && l.Contains(" OK: ") && l.Contains("SitBlock")));
        }

        /// <summary>
        /// Returns the simulated seconds that pass before until() becomes true, checking before
        /// each step. It returns 0 if the condition already holds, and a value of at least seconds
        /// if it never does, which the callers' "&lt; limit" asserts treat as failure.
        /// </summary>
        private static double Run(Director d, Size size, double seconds, System.Func<bool> until)
        {
            double t = 0;
            for (; t < seconds && !until(); t += 1.0 / 30) d.Update(1.0 / 30, size);
            return t;
        }

        [Fact]
        public void EachEpisodeReachesItsHighlightAndGoesBackToIdle()
        {
            Size size = new Size(1280, 720);
            foreach (Episode e in new[] { Episode.KeyWalk, Episode.SitBlock, Episode.CursorPlay, Episode.SleepKeys })
                using (Director d = new Director(3, new Settings()))
                {
                    d.Update(0.001, size);
                    d.Force(e);
                    Assert.Equal(e.ToString(), d.EpisodeName);
                    // The highlight must come within 30 simulated seconds, then the return to Idle
                    // within a further 60, after which Highlight must be off.
                    Assert.True(Run(d, size, 30, () => d.Highlight) < 30, e + " has no highlight");
                    Assert.True(Run(d, size, 60, () => d.EpisodeName == "Idle") < 60, e + " does not end");
                    Assert.False(d.Highlight);
                }
        }

        [Fact]
        public void AHigherFrequencyGivesShorterPauses()
        {
            double[] wait = new double[3];
            for (int f = 0; f < 3; f++)
                using (Director d = new Director(5, new Settings { Frequency = f }))
                    wait[f] = Run(d, new Size(640, 480), 600, () => d.EpisodeName != "Idle");
            Assert.True(wait[0] > wait[1] && wait[1] > wait[2], string.Join(" ", wait));
        }

        [Fact]
        public void TheSmallestSizeDrawsTheSceneAndTheCat()
        {
            Size size = new Size(152, 112);
            using (Director d = new Director(1, new Settings()))
            using (Bitmap b = new Bitmap(size.Width, size.Height))
            using (Graphics g = Graphics.FromImage(b))
            {
                d.Update(0.001, size);
                d.Draw(g, size);
                // The Graphics is not cleared between draws. The baseline is the count of
                // non-white pixels in the first scene, and the later draw must add more than 50
                // such pixels.
                int empty = Neko.Ink(b, new Rectangle(Point.Empty, size), Color.White);
                d.Force(Episode.SitBlock);
                Run(d, size, 30, () => d.Highlight);
                d.Draw(g, size);
                Assert.True(Neko.Ink(b, new Rectangle(Point.Empty, size), Color.White) > empty + 50);
            }
        }
    }
}
