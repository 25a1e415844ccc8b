/*
 * Holds the size, family, style and colours used to draw a term, and builds the brush and font
 * once in the constructor. Without a family no font is built. PrepareFont and PrepareSize scale a
 * requested size by this format's size relative to the session's drawing font size.
 */
using System.Drawing;
namespace TalviMex.Manager {
    public class TermFormat {
        private Font Font { get; set; }
        public Brush Brush { get; private set; }
        internal float Size { get; private set; }
        internal FontFamily Family { get; private set; }
        public FontStyle FontStyle{ get; private set; }
        internal Color TextColor { get; private set; }
        internal Color BackgroundColor { get; private set; }
        public TermFormat(float fontSize, FontFamily family, FontStyle style, Color textColor, Color backgroundColor) {
            this.Size = fontSize;
            this.Family = family;
            this.FontStyle = style;
            this.TextColor = textColor;
            this.BackgroundColor = backgroundColor;
            CreateObjects();
        }
        private void CreateObjects() {
            this.Brush = new SolidBrush(TextColor);
            if (Family != null) this.Font = new Font(Family, Size, FontStyle, GraphicsUnit.Point);
        }
        public Font PrepareFont(SessionProfile sessionProfile, float fontSize) {
            // With Size 12 and a session font size of 10, a request for 10 becomes 12, which
            // equals Size, so the cached font is returned.
            fontSize = fontSize * Size / sessionProfile.Drawing.FontSize;
            if (fontSize == Size) {
                return this.Font;
            }
            if (Family == null) {
                return null;
            }
            // Any other scaled size gets a new Font built from the cached font's family and style.
            return new Font(this.Font.FontFamily, fontSize, this.Font.Style, GraphicsUnit.Point);
        }
        public float PrepareSize(SessionProfile sessionProfile, float fontSize) {
            return fontSize * Size / sessionProfile.Drawing.FontSize;
        }
    }
}
