/*
 * A fixed table of coat colourings, each with a display name, a pattern number and five colours.
 * Cat.Draw looks up Coat.All by index, and the settings window lists the names in the same order,
 * so a coat's position in the array is what gets stored as the setting.
 */
using System.Drawing;

namespace NekoSaver
{
    /// <summary>毛色。名前と色（地の毛、しまやぶち、お腹、目）と柄。</summary>
    internal sealed class Coat
    {
        public string Name;
        public int Pattern;            // 0 = 無地、1 = しま、2 = ぶち（Mark と Mark2 の二色）
        /// <summary>
        /// Solid coats set Mark and Mark2 to Fur; the mark colours are read only for patterns 1 and
        /// 2.
        /// </summary>
        public Color Fur, Mark, Mark2, Belly, Eye;

        private Coat(string name, int pattern, Color fur, Color mark, Color mark2, Color belly, Color eye)
        {
            Name = name; Pattern = pattern; Fur = fur; Mark = mark; Mark2 = mark2; Belly = belly; Eye = eye;
        }

        /// <summary>
        /// Builds an opaque colour from RGB.
        /// </summary>
        private static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        /// <summary>
        /// Order matters, because the index into this array is the saved setting and the combo box
        /// index.
        /// </summary>
        public static readonly Coat[] All =
        {
            new Coat("茶トラ", 1, C(232, 150, 70), C(190, 98, 36), C(190, 98, 36), C(250, 232, 205), C(214, 170, 40)),
            new Coat("キジトラ", 1, C(140, 112, 80), C(66, 50, 38), C(66, 50, 38), C(214, 196, 166), C(130, 180, 60)),
            new Coat("黒猫", 0, C(38, 36, 42), C(38, 36, 42), C(38, 36, 42), C(58, 56, 64), C(236, 196, 40)),
            new Coat("白猫", 0, C(244, 243, 238), C(244, 243, 238), C(244, 243, 238), C(255, 255, 255), C(90, 150, 225)),
            new Coat("三毛", 2, C(248, 244, 236), C(226, 136, 60), C(52, 44, 42), C(255, 255, 255), C(200, 160, 50)),
            new Coat("サバトラ", 1, C(158, 162, 170), C(72, 76, 86), C(72, 76, 86), C(226, 226, 226), C(110, 175, 90)),
            new Coat("ハチワレ", 0, C(40, 40, 46), C(40, 40, 46), C(40, 40, 46), C(246, 246, 246), C(120, 185, 80)),
        };
    }
}
