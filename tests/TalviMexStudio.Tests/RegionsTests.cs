/*
 * Tests region types directly on a Worksheet, without the host app: text editing, picture strokes,
 * plot commands and drags, clones, and evaluation order and drawing. NewSheet builds a 1000 by
 * 1000 sheet after registering the text, picture and plot plugins once in the global plugin list.
 * Regions are inserted from the menu items that Menu<T> takes from their plugin. Draw renders at
 * zoom 2, so InkIn and Tap double sheet points into pixels. Saved writes a region's XML under a
 * wrapper element so its stored attributes can be read back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Android.App;
using Android.Views;
using AndroidStandIn.Host;
using TalviMex.Control;
using TalviMex.Manager;
using Xunit;
using Bitmap = Android.Graphics.Bitmap;
using Keys = AndroidStandIn.Host.Keys;

namespace TalviMexStudio.Tests
{
    public class RegionsTests
    {
        /// <summary>
        /// Guards the check-then-insert on the shared global plugin list, so tests running at the
        /// same time don't register the plugins twice.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// A sheet as MainActivity makes it, with the region plugins loaded as MainActivity loads them.
        /// </summary>
        static Worksheet NewSheet()
        {
            // The main loop is installed before any view is made.
            MainLoop.Install();
            var profile = Session.Profile;
            lock (gate)
            {
                // The plugins are added once, detected by the TextImpl entry. Each is initialised
                // and inserted at index 0, which leaves them in reverse order (plot first) ahead
                // of any plugins already listed.
                if (!GlobalProfile.Plugins.Any(p => p.Plugin is TextImpl))
                    foreach (IPlugin plugin in new IPlugin[] { new TextImpl(), new PictureImpl(), new PlotImpl() })
                    {
                        plugin.Initialize();
                        GlobalProfile.Plugins.Insert(0, new PluginInfo(plugin, GlobalProfile.Info, ""));
                    }
            }
            var sheet = new Worksheet(Application.Context, profile);
            // Lays the sheet out at 1000 by 1000 pixels, which is 500 by 500 points at zoom 2.
            Screen.Layout(sheet, 1000, 1000);
            return sheet;
        }

        static MenuButton[] Menu<T>(Worksheet sheet)
        {
            // The first plugin of type T gives the menu. Item 0 and its children are the insert
            // items used below.
            return ((IPluginCustomRegion)GlobalProfile.Plugins.First(p => p.Plugin is T).Plugin).GetMenuItems(sheet.SessionProfile);
        }

        /// <summary>
        /// The sheet's screen: UserControl draws at zoom 2, so worksheet point (x, y) is pixel (2x, 2y).
        /// </summary>
        static Bitmap Draw(Worksheet sheet)
        {
            return Screen.Draw(sheet);
        }

        static bool IsInk(int argb)
        {
            var c = Color.FromArgb(argb);
            // Ink means all three channels below 128, so mid-tone colours such as the button's red
            // (200, 10, 10) don't count.
            return c.R < 128 && c.G < 128 && c.B < 128;
        }

        static bool InkIn(Bitmap b, Rectangle worksheetArea)
        {
            for (int x = worksheetArea.Left * 2; x < worksheetArea.Right * 2; x++)
                for (int y = worksheetArea.Top * 2; y < worksheetArea.Bottom * 2; y++)
                    if (IsInk(b.GetPixel(x, y)))
                        return true;
            return false;
        }

        static void Tap(Worksheet sheet, int x, int y)
        {
            // Touch.Tap sends its events through the sheet's DispatchTouchEvent, at doubled
            // coordinates.
            Touch.Tap(sheet.DispatchTouchEvent, x * 2, y * 2);
        }

        [Fact]
        public void TextRegionEditsWhereTappedAndGrowsWithItsText()
        {
            var sheet = NewSheet();
            // Menu item 0 of the text plugin inserts a text region at (20, 20), and the tap at
            // (22, 22) focuses it.
            var text = (TextRegion)sheet.InsertRegion(Menu<TextImpl>(sheet)[0], new Point(20, 20));
            Tap(sheet, 22, 22);
            Keys.Type(sheet.DispatchKeyEvent, "hello world");
            Assert.Equal("hello world", text.Text);
            var oneLine = text.Size;

            var g = TalviMex.Manager.Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));
            // Tapping 1 point right of the width of "he" puts the caret after the second
            // character, which watch reports as 2.
            Tap(sheet, 20 + (int)g.MeasureString("he", text.Font).Width + 1, 24);
            Assert.Equal(2, text.watch);
            Keys.Type(sheet.DispatchKeyEvent, "p");
            Assert.Equal("hepllo world", text.Text);
            // Del removes the character before the caret. After typing p the caret is at 3, so two
            // presses take out p and e.
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Del);
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Del);
            Assert.Equal("hllo world", text.Text);
            // world is the x where "world" starts: the width of "hllo" plus that of a space, plus
            // 1.
            int world = 20 + (int)g.MeasureString("hllo", text.Font).Width + (int)g.MeasureString(" ", text.Font).Width + 1;
            Tap(sheet, world, 24);
            // The second tap at the same point selects the word, so the typing replaces world with
            // there.
            Tap(sheet, world, 24);
            Keys.Type(sheet.DispatchKeyEvent, "there");
            Assert.Equal("hllo there", text.Text);
            // Enter inserts a carriage return and the region grows taller; more text then widens
            // it.
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Enter);
            Assert.Equal("hllo there\r", text.Text);
            Assert.True(text.Size.Height > oneLine.Height);
            Keys.Type(sheet.DispatchKeyEvent, " and more words");
            Assert.True(text.Size.Width > oneLine.Width);

            var screen = Draw(sheet);
            // Ink in both the top and bottom halves shows that both lines are drawn.
            Assert.True(InkIn(screen, new Rectangle(text.Location, new Size(text.Size.Width, text.Size.Height / 2))));
            Assert.True(InkIn(screen, new Rectangle(text.Location.X, text.Location.Y + text.Size.Height / 2, text.Size.Width, text.Size.Height / 2)));
            text.OnCommandSend("HOME");
            text.OnCommandSend("SLEFT");
            Assert.Equal(RegionSelectionStatus.Selected, text.GetSelectionStatus());
        }

        [Fact]
        public void BlankPictureKeepsTheStrokesDrawnOnIt()
        {
            var sheet = NewSheet();
            // The blank picture is the first child of the picture plugin's first menu item.
            var blank = Menu<PictureImpl>(sheet)[0].Children[0];
            var picture = (PictureRegion)sheet.InsertRegion(blank, new Point(20, 100));
            Assert.False(picture.ReadOnly);
            Assert.False(InkIn(Draw(sheet), new Rectangle(picture.Location, picture.Size)));

            // In region coordinates: press at (10, 10), move through (60, 40) to (110, 40), then
            // release. The move to (150, 80) after the release must draw nothing.
            picture.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 60, 40, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 110, 40, 0));
            picture.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 110, 40, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 150, 80, 0));

            var screen = Draw(sheet);
            // (34, 24) lies on the first segment, where x = 34 gives y = 10 + 30 * 24 / 50 ≈ 24.4,
            // and (85, 39) is on the level segment at y 40. The region box from (125, 55) to (145,
            // 75) lies on the line from (110, 40) to (150, 80), so it stays blank only if the move
            // after the release drew nothing.
            Assert.True(InkIn(screen, new Rectangle(20 + 34, 100 + 24, 3, 3)));
            Assert.True(InkIn(screen, new Rectangle(20 + 85, 100 + 39, 3, 3)));
            Assert.False(InkIn(screen, new Rectangle(20 + 125, 100 + 55, 20, 20)));

            var copy = (PictureRegion)picture.Clone();
            // Dragging the clone's bottom-right corner 85 points to the right widens it. Its
            // height must follow so the aspect ratio stays within 2%.
            Drag(copy, picture.Size.Width - 5, picture.Size.Height - 5, picture.Size.Width + 80, picture.Size.Height - 5);
            Assert.True(copy.Size.Width > picture.Size.Width);
            Assert.InRange(copy.Size.Height * picture.Size.Width / (double)(copy.Size.Width * picture.Size.Height), 0.98, 1.02);
        }
    
        static XmlElement Saved(RegionBase region)
        {
            var text = new StringWriter();
            var writer = new XmlTextWriter(text);
            // ToXml writes into an element that is already open, so a plot wrapper is started
            // before it and closed after it.
            writer.WriteStartElement("plot");
            region.ToXml(writer, new FileParsingContext(region.SessionProfile));
            writer.WriteEndElement();
            var doc = new XmlDocument();
            // Loading the text as a document lets tests read the attributes with GetAttribute.
            doc.LoadXml(text.ToString());
            return doc.DocumentElement;
        }

        static void Drag(RegionBase region, int x1, int y1, int x2, int y2)
        {
            region.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            region.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
            region.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
        }

        [Fact]
        public void PlotMenuInsertsPlotsThatCommandsAndDragsTurnAndScale()
        {
            var sheet = NewSheet();
            var plots = Menu<PlotImpl>(sheet)[0].Children;
            // Children 0 and 1 of the plot menu insert a 2D plot and a 3D plot.
            var plot2 = sheet.InsertRegion(plots[0], new Point(20, 20));
            var plot3 = sheet.InsertRegion(plots[1], new Point(20, 200));
            Assert.Equal("2d", Saved(plot2).GetAttribute("type"));
            var view = Saved(plot3);
            // A new 3D plot starts with lines, rotation (-100, 10) and scale 1.
            Assert.Equal(new[] { "3d", "lines", "-100", "10", "1" }, new[] { "type", "render", "rotate_x", "rotate_y", "scale_x" }.Select(view.GetAttribute));

            plot3.OnCommandSend("PLOT1|0");
            // After PLOT1|0 the render is points. A drag of (30, 20) takes rotate_x from -100 to
            // -120 and rotate_y from 10 to -20, so vertical motion changes rotate_x and horizontal
            // motion changes rotate_y, each by the distance dragged.
            Drag(plot3, 100, 50, 130, 70);
            view = Saved(plot3);
            Assert.Equal(new[] { "points", "-120", "-20", "1" }, new[] { "render", "rotate_x", "rotate_y", "scale_x" }.Select(view.GetAttribute));

            plot3.OnCommandSend("PLOT2|1");
            // After PLOT2|1, a drag 20 points up sets the scale to 1.1 and leaves the rotation
            // alone.
            Drag(plot3, 100, 50, 100, 30);
            Assert.Equal(1.1, double.Parse(Saved(plot3).GetAttribute("scale_x"), System.Globalization.CultureInfo.InvariantCulture), 6);
            Assert.Equal("-120", Saved(plot3).GetAttribute("rotate_x"));

            // PLOT5 resets the rotation to 0, 0 and the scale to 1.
            plot3.OnCommandSend("PLOT5");
            view = Saved(plot3);
            Assert.Equal(new[] { "0", "0", "1" }, new[] { "rotate_x", "rotate_y", "scale_x" }.Select(view.GetAttribute));
        }

        static int[] Pixels(RegionBase region)
        {
            var bitmap = BitmapUtility.CreateBitmap(region.Size.Width, region.Size.Height);
            // Paints the region alone into a bitmap of its own size, at its origin, and returns
            // the pixels row by row.
            region.OnPaint(new PaintEventArgs(TalviMex.Manager.Graphics.FromImage(bitmap), new Rectangle(Point.Empty, region.Size)));
            return Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)).ToArray();
        }

        [Fact]
        public void ClonesTurnAndChangeApartFromTheirOriginals()
        {
            var canvas = new Renderer(Session.Profile) { PType = PlotType.Plot3D };
            // Refresh runs before the first snapshot so the original's picture is built.
            canvas.Refresh();
            var view = Pixels(canvas);
            var turned = (Renderer)canvas.Clone();
            turned.Rotate(30, 20, 0);
            turned.Scale(2, 2, 2);
            turned.Refresh();
            // The original paints the same pixels after its clone is turned, scaled and refreshed,
            // so the clone has its own view.
            Assert.Equal(view, Pixels(canvas));

            var area = new AreaRegion(Session.Profile);
            var copy = area.Clone();
            copy.MetaData.Add(new RegionBase.RegionMetaData { Name = "note" });
            // Metadata added to the clone, even after the clone is disposed, must not appear on
            // the original area.
            copy.Dispose();
            Assert.Empty(area.MetaData);
        }

        [Fact]
        public void WorksheetEvaluatesFormulasAndPlotsInOrderAndDrawsThem()
        {
            var sheet = NewSheet();
            // Text at the top with a picture beside it, three formulas added directly at y 30, 70
            // and 110, then a 2D plot of sin(x) and a 3D plot of x^2-y^2.
            var text = sheet.InsertRegion(Menu<TextImpl>(sheet)[0], new Point(10, 5));
            text.OnCommandSend("Squares and sines");
            sheet.InsertRegion(Menu<PictureImpl>(sheet)[0].Children[0], new Point(250, 5));
            var define = new MathRegion(sheet.SessionProfile) { Location = new Point(10, 30) };
            var value = new MathRegion(sheet.SessionProfile) { Location = new Point(10, 70) };
            var wrong = new MathRegion(sheet.SessionProfile) { Location = new Point(10, 110) };
            sheet.AddRange(new RegionBase[] { define, value, wrong });
            // OnCommandSend with text fills the region as if typed: ":=" defines, and "=" asks for
            // a value.
            define.OnCommandSend("a:=2");
            value.OnCommandSend("a*3=");
            wrong.OnCommandSend("b*3=");
            var plot2 = sheet.InsertRegion(Menu<PlotImpl>(sheet)[0].Children[0], new Point(10, 160));
            plot2.OnCommandSend("sin(x)");
            var plot3 = sheet.InsertRegion(Menu<PlotImpl>(sheet)[0].Children[1], new Point(250, 160));
            plot3.OnCommandSend("x^2-y^2");

            // One evaluation pass covers the regions from 0 to the end.
            sheet.StartEvaluation(0, int.MaxValue, true, false);

            Assert.Equal("a*3 = 6", value.ToString());
            // b is never defined, so the error id and the language's text for it are set in place
            // of a result.
            Assert.Equal(Errors.UndefinedVariable, wrong.ErrorId);
            Assert.Equal(sheet.SessionProfile.CurrentLanguage.StringsErrors[(int)Errors.UndefinedVariable], wrong.ErrorText);
            Assert.Equal(Errors.NoError, ((RegionEvaluable)plot2).ErrorId);

            var screen = Draw(sheet);
            Assert.True(InkIn(screen, new Rectangle(text.Location, text.Size)));
            // A pixel counts as blue when its blue channel exceeds both red and green by more than
            // 60. blues counts such pixels in a sheet rectangle, doubled into pixels.
            Func<int, int, bool> blue = (x, y) => { var c = Color.FromArgb(screen.GetPixel(x, y)); return c.B - c.R > 60 && c.B - c.G > 60; };
            Func<Rectangle, int> blues = r => Enumerable.Range(r.Left * 2, r.Width * 2).Sum(x => Enumerable.Range(r.Top * 2, r.Height * 2).Count(y => blue(x, y)));
            Assert.True(blues(new Rectangle(plot3.Location, plot3.Size)) > 200);

            // 2D: pixel column d shows x = (d - W/2)/k at row H/2 - k*sin(x), k = 10*(W/H)/1.66 (PlotRegion.Reset)
            int width = plot2.Size.Width, height = plot2.Size.Height - (int)plot2.Font.Height - 8;
            // The height leaves out the font height plus 8. For example, a 200 by 100 plot area
            // gives k = 10 * 2 / 1.66 ≈ 12.05, so x = π/2 is drawn about 18.9 points right of
            // centre and 12.05 points above the middle row.
            double k = 10 * ((double)width / height) / 1.66;
            foreach (double x in new[] { -Math.PI / 2, 0, Math.PI / 2, 5 })
            {
                int column = plot2.Location.X + (int)Math.Round(x * k + width / 2.0);
                int row = plot2.Location.Y + (int)Math.Round(height / 2.0 - k * Math.Sin(x));
                // A 3 by 5 point box around the expected point allows for rounding and line width.
                Assert.True(blues(new Rectangle(column - 1, row - 2, 3, 5)) > 0, "sin(" + x + ") not at row " + row);
            }
        }
    
        static MathRegion Formula(Worksheet sheet, int y, string text)
        {
            var formula = new MathRegion(sheet.SessionProfile) { Location = new Point(10, y) };
            // The formula is added to the sheet first, then given its text as if typed.
            sheet.AddRegion(formula);
            formula.OnCommandSend(text);
            return formula;
        }

        [Theory]
        [InlineData("f(3) = 9", "f(x):=x^2", "f(3)=")]
        [InlineData("a*2 = 0.6667", "a:=1/3", "a*2=")]
        [InlineData("a = 3", "a:=2", "a:=a+1", "a=")]
        public void FormulasSeeTheDefinitionsAboveThem(string shown, params string[] formulas)
        {
            var sheet = NewSheet();
            MathRegion last = null;
            // The formulas sit 30 points apart from y 10, so sheet order follows list order.
            for (int i = 0; i < formulas.Length; i++)
                last = Formula(sheet, 10 + 30 * i, formulas[i]);

            sheet.StartEvaluation(0, int.MaxValue, true, false);

            // After a:=2 and then a:=a+1, the last formula shows a = 3: each formula sees what the
            // formulas above it define, in order.
            Assert.Equal(shown, last.ToString());
        }

        [Fact]
        public void AnAreaThatDoesNotEvaluateHidesItsDefinitions()
        {
            var sheet = NewSheet();
            // The first area, marked Top and not evaluable, starts at y 10 and holds a:=2 at y 20.
            // The plain area at y 50 ends it, so a= at y 60 lies outside.
            sheet.AddRegion(new AreaRegion(sheet.SessionProfile) { Top = true, Evaluable = false, Location = new Point(0, 10) });
            Formula(sheet, 20, "a:=2");
            sheet.AddRegion(new AreaRegion(sheet.SessionProfile) { Location = new Point(0, 50) });
            var value = Formula(sheet, 60, "a=");

            sheet.StartEvaluation(0, int.MaxValue, true, false);

            // The definition inside the area that does not evaluate is not made, so a is undefined
            // below it.
            Assert.Equal(Errors.UndefinedVariable, value.ErrorId);
        }
    }
}
