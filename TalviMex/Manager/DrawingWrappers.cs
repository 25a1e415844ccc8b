/*
 * Recreates a small System.Drawing-style drawing surface on top of Android graphics, so painting
 * code written against Pen, Brush, Font and Graphics can render to an Android Canvas. Graphics
 * holds one Canvas and one anti-aliased Paint. Each drawing method copies the colour, style and
 * width it needs from the Pen or Brush into that shared Paint, then makes the matching Canvas
 * call, turning x, y, width and height into left, top, right and bottom. Font resolves its
 * FontFamily to an Android Typeface, which DrawString and MeasureString apply to the Paint.
 */
using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Color = System.Drawing.Color;
using Paint = Android.Graphics.Paint;
using Android.Views;
using Font = TalviMex.Manager.Font;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;
using Rectangle = System.Drawing.Rectangle;
using System.Drawing;
using Android.Text;
using TalviMex.Manager;

namespace TalviMex.Manager
{
    /// <summary>
    /// Stroke settings read by DrawLine, DrawRectangle, DrawRoundedRectangle and DrawEllipse. The
    /// one-argument constructor leaves Width at 0, which Android draws as a hairline.
    /// </summary>
    public class Pen
    {
        public Color Color { get; set; }

        private DashStyle dash_style;
        public DashStyle DashStyle { set { dash_style = value; } }

        public float Width { get; set; }

        public Pen(Color color) {
            this.Color = color;
        }
        public Pen(Color color, float width)
            : this(color) {
            this.Width = width;
        }
    }

    public class Brush
    {
        public Color Color { get; set; }

        public Brush(Color Color) {
            this.Color = Color;
        }
    }

    public class SolidBrush : Brush
    {
        public SolidBrush(Color color)
            : base(color) {

        }
    }

    public class PaintEventArgs
    {
        public Rectangle ClipRectangle { get; set; }
        public Graphics Graphics { get; set; }

        public PaintEventArgs(Graphics Graphics, Rectangle ClipRectangle) {
            this.Graphics = Graphics;
            this.ClipRectangle = ClipRectangle;
        }

        /// <summary>
        /// Converts an Android Rect given as edges into x, y, width and height, so Rect(10, 20,
        /// 110, 70) becomes Rectangle(10, 20, 100, 50).
        /// </summary>
        public PaintEventArgs(Graphics Graphics, Android.Graphics.Rect ClipRectangle) {
            this.Graphics = Graphics;
            this.ClipRectangle = new Rectangle(ClipRectangle.Left, ClipRectangle.Top,
                                               ClipRectangle.Width(), ClipRectangle.Height());
        }
    }

    public class FontFamily
    {
        private readonly string family;
        public static FontFamily GenericMonospace = new FontFamily("Arial");

        public Typeface Family { get; }

        /// <summary>
        /// Only the equations font name loads a typeface from the app assets, through the current
        /// SessionsManager cast to SessionsManagerAssets. Every other name, Arial included, gets
        /// the default system typeface. The stored family name drops the file extension.
        /// </summary>
        public FontFamily(string family) {
            if ("TalviMexEquations.ttf" == family) {
                Family = Typeface.CreateFromAsset(((SessionsManagerAssets)SessionsManager.Current).Assets, family);
                this.family = System.IO.Path.GetFileNameWithoutExtension(family);
            }
            else {
                Family = Typeface.Default;
                this.family = family;
            }
        }
    }

    public class Font
    {
        public string Name { get; set; }
        public float Size { get; set; }
        public int Height { get; set; }
        public FontFamily FontFamily { get; private set; }
        public FontStyle Style { get; private set; }

        /// <summary>
        /// The chained constructor sets Name to Arial and builds an Arial FontFamily, and the given
        /// family then replaces it, so Name and FontFamily can differ.
        /// </summary>
        public Font(FontFamily family, float emSize, FontStyle style, GraphicsUnit unit)
            : this("Arial", emSize, style) {
            FontFamily = family;
        }

        public Font(FontFamily family, float emSize, FontStyle style)
            : this("Arial", emSize, style) {
            FontFamily = family;
        }

        public Font(string Name, float Size, FontStyle FontStyle) {
            this.Name = Name;
            this.Size = Size;
            this.Style = FontStyle;
            // Height is the size truncated toward zero, so 12.7 gives 12. DrawString and
            // MeasureString use it as the line height instead of measuring the typeface.
            this.Height = (int)Size;

            FontFamily = new FontFamily(this.Name);
        }
    }

    public class BitmapManager
    {
        public static Bitmap Create(int width, int height) {
            return Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
        }
    }

    public class DataFormats
    {
        public static readonly string Bitmap = "Bitmap";
    }

    public class ClipRegion
    {
        public Rectangle Bounds { get; set; }

        public ClipRegion(Rectangle bounds) {
            this.Bounds = bounds;
        }
    }

    public class Graphics : IDisposable
    {
        private Android.Graphics.Canvas canvas;
        private Paint mPaint;
        private ClipRegion clip;

        /// <summary>
        /// A non-null value saves the canvas state and intersects the current clip with the bounds.
        /// Null restores the most recent save. Assignments must alternate, one region then null, or
        /// saves and restores fall out of step.
        /// </summary>
        public ClipRegion Clip {
            get { return clip; }
            set {
                clip = value;

                if (value == null) {
                    canvas.Restore();
                }
                else {
                    canvas.Save();
                    canvas.ClipRect(new Android.Graphics.Rect(value.Bounds.Left, value.Bounds.Top,
                        value.Bounds.Right, value.Bounds.Bottom));
                }
            }
        }

        public static Android.Graphics.Color ParseColor(System.Drawing.Color color) {
            return new Android.Graphics.Color(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Android reports the clip as edges, and these are turned into x, y, width and height, so
        /// edges 0, 0, 320, 480 give a 320 by 480 rectangle at the origin.
        /// </summary>
        public Rectangle ClipBounds {
            get {
                return new Rectangle(canvas.ClipBounds.Left, canvas.ClipBounds.Top,
                                     canvas.ClipBounds.Right - canvas.ClipBounds.Left,
                                     canvas.ClipBounds.Bottom - canvas.ClipBounds.Top);
            }
        }

        /// <summary>
        /// Every drawing call reuses this Paint, so each method must set every Paint field it
        /// depends on.
        /// </summary>
        public Graphics(Canvas canvas) {
            this.canvas = canvas;
            mPaint = new Paint();
            mPaint.AntiAlias = true;
        }

        public static Graphics FromImage(Bitmap bmp) {
            Canvas canvas = new Canvas(bmp);
            return new Graphics(canvas);
        }

        public void Clear(System.Drawing.Color color) {
            canvas.DrawColor(ParseColor(color));
        }

        /// <summary>
        /// Canvas.DrawText places text by its baseline, so adding font.Height to y brings the top
        /// of the text near y, imitating top-left placement. Italic is simulated by a horizontal
        /// skew and bold by the typeface style.
        /// </summary>
        public void DrawString(string text, Font font, Brush brush, int x, int y) {
            mPaint.Color = ParseColor(brush.Color);
            mPaint.TextAlign = Paint.Align.Left;
            mPaint.TextSize = font.Size;

            TypefaceStyle typeface_style = TypefaceStyle.Normal;
            if (font.Style == FontStyle.Italic) {
                mPaint.TextSkewX = -0.25f;
            } else {
                mPaint.TextSkewX = 0.0f;
            }
            if (font.Style == FontStyle.Bold) {
                typeface_style |= TypefaceStyle.Bold;
            }

            mPaint.SetTypeface(Typeface.Create(font.FontFamily.Family, typeface_style));

            mPaint.SetStyle(Paint.Style.Fill);

            canvas.DrawText(text, x + 1, y + font.Height, mPaint);
        }

        public void DrawLine(Pen pen, int x1, int y1, int x2, int y2) {
            mPaint.Color = ParseColor(pen.Color);
            mPaint.StrokeWidth = pen.Width;
            canvas.DrawLine(x1, y1, x2, y2, mPaint);
        }

        /// <summary>
        /// Width and height become the right and bottom edges: x 10, y 20, width 30, height 40
        /// draws RectF(10, 20, 40, 60).
        /// </summary>
        public void FillRectangle(Brush brush, int x, int y, int width, int height) {
            mPaint.Color = ParseColor(brush.Color);
            mPaint.SetStyle(Paint.Style.Fill);

            canvas.DrawRect(new RectF(x, y, width + x, height + y), mPaint);
        }

        public void FillRectangle(Brush brush, Rectangle rect) {
            this.FillRectangle(brush, rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void FillRoundedRectangle(Brush brush, int x, int y, int width, int height, int arcSize) {
            mPaint.Color = ParseColor(brush.Color);
            mPaint.SetStyle(Paint.Style.Fill);

            canvas.DrawRoundRect(new RectF(x, y, width + x, height + y), arcSize, arcSize, mPaint);
        }

        /// <summary>
        /// The stroke is centred on the edges, so half of pen.Width falls outside the given box.
        /// </summary>
        public void DrawRectangle(Pen pen, int x, int y, int width, int height) {
            mPaint.Color = ParseColor(pen.Color);
            mPaint.SetStyle(Paint.Style.Stroke);
            mPaint.StrokeWidth = pen.Width;

            canvas.DrawRect(new RectF(x, y, width + x, height + y), mPaint);
        }

        public void DrawRectangle(Pen pen, Rectangle rect) {
            this.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void DrawRoundedRectangle(Pen pen, int x, int y, int width, int height, int arcSize) {
            mPaint.Color = ParseColor(pen.Color);
            mPaint.SetStyle(Paint.Style.Stroke);
            mPaint.StrokeWidth = pen.Width;

            canvas.DrawRoundRect(new RectF(x, y, width + x, height + y), arcSize, arcSize, mPaint);
        }

        public void FillEllipse(Brush brush, int x, int y, int width, int height) {
            mPaint.Color = ParseColor(brush.Color);
            mPaint.SetStyle(Paint.Style.Fill);

            canvas.DrawOval(new RectF(x, y, width + x, height + y), mPaint);
        }

        public void DrawEllipse(Pen pen, int x, int y, int width, int height) {
            mPaint.Color = ParseColor(pen.Color);
            mPaint.SetStyle(Paint.Style.Stroke);
            mPaint.StrokeWidth = pen.Width;

            canvas.DrawOval(new RectF(x, y, width + x, height + y), mPaint);
        }

        public void DrawImage(Bitmap bmp, int x, int y) {
            canvas.DrawBitmap(bmp, x, y, mPaint);
        }

        /// <summary>
        /// Applies the same size, skew and typeface as DrawString so the measurement matches the
        /// drawn text. Width is the tight glyph bounds plus 2. Height ignores the glyphs and is
        /// font.Height plus 4, so size 14 always measures 18 high. An empty string measures 2 wide.
        /// </summary>
        public SizeF MeasureString(string text, Font font) {
            mPaint.TextAlign = Paint.Align.Left;
            mPaint.TextSize = font.Size;

            TypefaceStyle typeface_style = TypefaceStyle.Normal;
            if (font.Style == FontStyle.Italic) {
                mPaint.TextSkewX = -0.25f;
            } else {
                mPaint.TextSkewX = 0.0f;
            }
            if (font.Style == FontStyle.Bold) {
                typeface_style |= TypefaceStyle.Bold;
            }

            mPaint.SetTypeface(Typeface.Create(font.FontFamily.Family, typeface_style));

            Android.Graphics.Rect bounds = new Android.Graphics.Rect();
            mPaint.GetTextBounds(text, 0, text.Length, bounds);

            return new SizeF(bounds.Width() + 2, font.Height + 4);
        }
        /// <summary>
        /// Reachable only through IDisposable, for example a using statement. It also disposes the
        /// Canvas, including one passed to the constructor.
        /// </summary>
        void IDisposable.Dispose() {
            mPaint.Dispose();
            canvas.Dispose();
        }
    }
}
