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
        static readonly object gate = new object();

        /// <summary>
        /// A sheet as MainActivity makes it, with the region plugins loaded as MainActivity loads them.
        /// </summary>
        static Worksheet NewSheet()
        {
            MainLoop.Install();
            var profile = Session.Profile;
            lock (gate)
            {
                if (!GlobalProfile.Plugins.Any(p => p.Plugin is TextImpl))
                    foreach (IPlugin plugin in new IPlugin[] { new TextImpl(), new PictureImpl() })
                    {
                        plugin.Initialize();
                        GlobalProfile.Plugins.Insert(0, new PluginInfo(plugin, GlobalProfile.Info, ""));
                    }
            }
            var sheet = new Worksheet(Application.Context, profile);
            Screen.Layout(sheet, 800, 1000);
            return sheet;
        }

        static MenuButton[] Menu<T>(Worksheet sheet)
        {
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
            Touch.Tap(sheet.DispatchTouchEvent, x * 2, y * 2);
        }

        [Fact]
        public void TextRegionEditsWhereTappedAndGrowsWithItsText()
        {
            var sheet = NewSheet();
            var text = (TextRegion)sheet.InsertRegion(Menu<TextImpl>(sheet)[0], new Point(20, 20));
            Tap(sheet, 22, 22);
            Keys.Type(sheet.DispatchKeyEvent, "hello world");
            Assert.Equal("hello world", text.Text);
            var oneLine = text.Size;

            var g = TalviMex.Manager.Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));
            Tap(sheet, 20 + (int)g.MeasureString("he", text.Font).Width + 1, 24);
            Assert.Equal(2, text.watch);
            Keys.Type(sheet.DispatchKeyEvent, "p");
            Assert.Equal("hepllo world", text.Text);
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Del);
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Del);
            Assert.Equal("hllo world", text.Text);
            Keys.Send(sheet.DispatchKeyEvent, Keycode.Enter);
            Assert.Equal("h\rllo world", text.Text);
            Assert.True(text.Size.Height > oneLine.Height);
            Keys.Type(sheet.DispatchKeyEvent, " and more words");
            Assert.True(text.Size.Width > oneLine.Width);

            var screen = Draw(sheet);
            Assert.True(InkIn(screen, new Rectangle(text.Location, new Size(text.Size.Width, text.Size.Height / 2))));
            Assert.True(InkIn(screen, new Rectangle(text.Location.X, text.Location.Y + text.Size.Height / 2, text.Size.Width, text.Size.Height / 2)));
        }

        [Fact]
        public void BlankPictureKeepsTheStrokesDrawnOnIt()
        {
            var sheet = NewSheet();
            var blank = Menu<PictureImpl>(sheet)[0].Children[0];
            var picture = (PictureRegion)sheet.InsertRegion(blank, new Point(20, 100));
            Assert.False(picture.ReadOnly);
            Assert.False(InkIn(Draw(sheet), new Rectangle(picture.Location, picture.Size)));

            picture.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 60, 40, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 110, 40, 0));
            picture.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 110, 40, 0));
            picture.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 150, 80, 0));

            var screen = Draw(sheet);
            Assert.True(InkIn(screen, new Rectangle(20 + 34, 100 + 24, 3, 3)));
            Assert.True(InkIn(screen, new Rectangle(20 + 85, 100 + 39, 3, 3)));
            Assert.False(InkIn(screen, new Rectangle(20 + 125, 100 + 55, 20, 20)));
        }
    }
}
