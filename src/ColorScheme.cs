/*
 * Holds the colour settings for the editor's interface, toolbars, panels, tabs, text area and
 * syntax highlighting as public fields with defaults. Active returns either the configuration's
 * own scheme or a single shared default instance. Two static helpers pack a colour's red, green
 * and blue into an int and unpack it again, dropping alpha.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;

namespace MirScriptEditor
{
    #region ColorScheme
    public class ColorScheme
    {
        #region 可修改颜色属性

        public Color InterfaceBackColor = Color.White;

        public Color ToolBarBackColor = Color.FromArgb(243, 243, 243);
        public Color StatusBarBackColor = Color.FromArgb(240, 240, 240);

        public Color FuncPanelBackColor = Color.White;
        public Color FuncPanelForeColor = Color.FromArgb(30, 30, 30);
        public Color FuncPanelSelectedColor = Color.FromArgb(0, 120, 215);
        public Color FuncPanelBorderColor = Color.FromArgb(200, 200, 200);
        public Color OutlineBackColor = Color.White;
        public Color OutlineForeColor = Color.FromArgb(30, 30, 30);
        public Color OutlineHotColor = Color.FromArgb(0, 102, 204);
        public Color OutlineDupColor = Color.Red;

        public Color TabBackColor = Color.White;
        public Color TabSelectedHighlightColor = Color.FromArgb(0, 120, 215);
        public Color TabNormalBackColor = Color.White;
        public Color TabNormalForeColor = Color.FromArgb(60, 60, 60);
        public Color TabSelectedBackColor = Color.AliceBlue;
        public Color TabSelectedForeColor = Color.FromArgb(0, 102, 204);

        public Color EditorBackColor = Color.White;
        public Color EditorForeColor = Color.FromArgb(30, 30, 30);
        public Color CursorColor = Color.Black;
        public Color CursorLineColor = Color.FromArgb(232, 242, 254);
        public Color CommentColor = Color.FromArgb(0, 128, 0);
        public Color LineUnderColor = Color.FromArgb(120, 120, 120);
        public Color TabCharColor = Color.Gray;
        public Color FlowControlColor = Color.FromArgb(0, 0, 200);

        private Color checkColor = Color.FromArgb(192, 70, 76);
        /// <summary>
        /// Assigning a colour whose ARGB equals opaque (0, 128, 128) stores the default (192, 70,
        /// 76) instead. Any other value, including a translucent version of that colour, is kept as
        /// given.
        /// </summary>
        public Color CheckCmdColor
        {
            get { return this.checkColor; }
            set { this.checkColor = (value.ToArgb() == Color.FromArgb(0, 128, 128).ToArgb()) ? Color.FromArgb(192, 70, 76) : value; }
        }
        private Color execColor = Color.FromArgb(128, 55, 165);
        /// <summary>
        /// Assigning a colour whose ARGB equals opaque (150, 30, 30) stores (128, 55, 165) instead.
        /// All other values are kept.
        /// </summary>
        public Color ExecCmdColor
        {
            get { return this.execColor; }
            set { this.execColor = (value.ToArgb() == Color.FromArgb(150, 30, 30).ToArgb()) ? Color.FromArgb(128, 55, 165) : value; }
        }
        public Color LineNumBackColor = Color.FromArgb(245, 245, 245);
        public Color LineNumForeColor = Color.FromArgb(120, 120, 120);
        public Color SelectBackColor = Color.FromArgb(51, 153, 255);
        public Color SelectForeColor = Color.White;

        #endregion

        /// <summary>
        /// Only ColorSchemeIndex 1 selects config.Scheme; every other index yields the shared
        /// default.
        /// </summary>
        internal static ColorScheme Active(ConfigManager config)
        {
            return config.ColorSchemeIndex == 1 ? config.Scheme : DefaultScheme;
        }

        /// <summary>
        /// One instance is shared by every caller of Active, so changing its fields changes the
        /// default everywhere.
        /// </summary>
        private static readonly ColorScheme DefaultScheme = new ColorScheme();

        public static int ColorToInt(Color c)
        {
            // Red sits in the low byte and blue in the third. For example, (1, 2, 3) gives 1 + 512
            // + 196608 = 197121.
            return c.R | (c.G << 8) | (c.B << 16);
        }

        public static Color IntToColor(int v)
        {
            // Reverses ColorToInt, and the result is always fully opaque.
            return Color.FromArgb(v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
        }
    }
    #endregion
}
