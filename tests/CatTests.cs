/*
 * Tests the cat drawing. One test runs the built program's poses job and checks the sheet size,
 * that each cell has enough ink, and that nothing touches the cell's side strips. The other
 * renders a cat in process and checks that altering any pose slot, or the back-view settings,
 * changes the pixels.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace NekoSaver.Tests
{
    public class CatTests
    {
        [Fact]
        public void PosesSheetDrawsEveryPoseAndCoatInsideItsCell()
        {
            string path = Neko.Temp("poses.png");
            Assert.Equal(0, Neko.Run("/poses \"" + path + "\""));
            using (Bitmap b = new Bitmap(path))
            {
                int n = Coat.All.Length;
                Assert.True(n >= 6);
                // The sheet has one 230-pixel column per coat after a 110-pixel margin, and nine
                // rows of 190. With 6 coats that is 1490 by 1710.
                Assert.Equal(new Size(110 + 230 * n, 190 * 9), b.Size);
                // The corner pixel is taken as the background color for every ink count that
                // follows.
                Color bg = b.GetPixel(2, 2);
                for (int row = 0; row < 9; row++)
                    for (int c = 0; c < n; c++)
                    {
                        int x = 110 + 230 * c, y = row * 190;
                        // More than 1500 non-background pixels must fall within a 190 by 160 area
                        // inset inside each cell.
                        Assert.True(Neko.Ink(b, new Rectangle(x + 20, y + 4, 190, 160), bg) > 1500, "row " + row + " coat " + c);
                        // 猫は床より上で、セルの左右の端に掛からない
                        Assert.Equal(0, Neko.Ink(b, new Rectangle(x, y, 4, 166), bg) + Neko.Ink(b, new Rectangle(x + 226, y, 4, 166), bg));
                    }
            }
        }

        private static int[] Render(float[] pose, bool back, int look)
        {
            using (Bitmap b = new Bitmap(240, 200))
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font(FontFamily.GenericSansSerif, 14, GraphicsUnit.Pixel))
            {
                g.Clear(Color.Black);
                Cat cat = Cat.Demo(110, 180, 1, 1, 1.3, pose, 0.6);
                cat.SetBack(back, look);
                cat.Draw(g, f);
                int[] px = new int[240 * 200];
                // Pixels are stored row by row, so SequenceEqual compares the whole image.
                for (int i = 0; i < px.Length; i++) px[i] = b.GetPixel(i % 240, i / 240).ToArgb();
                return px;
            }
        }

        [Fact]
        public void EverySlotOfThePoseAndTheBackViewChangeThePicture()
        {
            int[] plain = Render(Poses.Walk, false, 0);
            for (int k = 0; k < P.N; k++)
            {
                float[] pose = (float[])Poses.Walk.Clone();
                bool unit = k == P.HF || k == P.MOUTH || k == P.EYES || k == P.PAW || k == P.TFRONT;   // 0 から 1 の値
                // Slots in the 0 to 1 range are mirrored so they stay in range, for example 0.25
                // becomes 0.75. Every other slot is moved up by 3.
                pose[k] = unit ? 1 - pose[k] : pose[k] + 3;
                Assert.True(!plain.SequenceEqual(Render(pose, false, 0)), "slot " + k + " has no effect");
            }
            int[] back = Render(Poses.Sit, true, 0);
            // The back view must differ from the front view, and changing the look value must
            // change the back view too.
            Assert.NotEqual(back, Render(Poses.Sit, false, 0));
            Assert.NotEqual(back, Render(Poses.Sit, true, 1));
        }
    }
}
