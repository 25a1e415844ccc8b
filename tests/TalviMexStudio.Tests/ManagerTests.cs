/*
 * Checks the manager layer without the app. It covers the session profile's loaded language,
 * units, drawing settings and built-ins; unit extension files; parsing formulas into postfix terms
 * and printing them back; entry trees; error texts; font styles from drawing settings; and the
 * drawing layer's pixels and PNG round trip. Session.Profile is shared by all tests, so tests that
 * fetch another profile call MakeGlobal on Session.Profile at the end, and later tests see it
 * again. The last test draws the user control on a canvas of its own, with density set and with
 * density 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Graphics;
using AndroidStandIn.Host;
using TalviMex.Manager;
using Xunit;

namespace TalviMexStudio.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void SessionStartLoadsLanguageUnitsSettingsAndBuiltIns()
        {
            var profile = Session.Profile;

            // The GUI string at index 30 reads New, the label of the menu's first item.
            Assert.Equal("ENG", profile.CurrentLanguage.Abbr);
            Assert.Equal("New", profile.CurrentLanguage.StringsGUI[30]);
            Assert.Equal("Default", profile.Drawing.Name);
            UnitInfo km;
            Assert.True(UnitsManager.TryGetUnit(profile, "'km", out km, true));
            // The km factor prints as 10^3, so unit factors are kept as terms.
            Assert.Equal("10^3", TermsConverter.ToString(km.Factor));
            Assert.Contains(profile.BuiltInFunctions, f => f.Text == Functions.Sqrt);
            // The first four built-in variables are e, π, i and ∞, in that order.
            Assert.Equal(new[] { "e", "π", "i", "∞" }, profile.BuiltInVariables.Take(4).Select(v => v.Name));
        }

        [Fact]
        public void AnUnknownDeviceLanguageFallsBackToEnglish()
        {
            Assert.NotNull(Session.Profile);
            // A Finnish culture finds no language of its own, so the profile named "other" falls
            // back to ENG.
            var profile = SessionsManager.FetchProfile("other", new SessionOptions(new CultureInfo("fi-FI")));

            Assert.Equal("ENG", profile.CurrentLanguage.Abbr);
            // Makes the default profile global again so later tests see it.
            Session.Profile.MakeGlobal();
        }

        /// <summary>The assets' Units.xml and one extension file.</summary>
        class UnitsWithExtension : SessionsManager
        {
            /// <summary>
            /// XML text of the extension file. It must be set before LoadUnitsInt reads More.xml.
            /// </summary>
            public string Extension;

            /// <summary>
            /// Every extension request gets the same two names, with the base Units.xml listed
            /// before More.xml.
            /// </summary>
            public override List<string> GetFilesByExtension(string extension) => new List<string> { "Units.xml", "More.xml" };

            /// <summary>
            /// More.xml is served from Extension as UTF-8 bytes; any other name opens from the
            /// app's assets.
            /// </summary>
            public override Stream GetFileByName(string fileName) =>
                fileName == "More.xml" ? new MemoryStream(Encoding.UTF8.GetBytes(Extension)) : Application.Context.Assets.Open(fileName);
        }

        [Fact]
        public void AUnitsExtensionFileOverridesAndAddsUnitsEachWithItsOwnDimension()
        {
            Assert.NotNull(Session.Profile);
            var profile = SessionsManager.FetchProfile("units", new SessionOptions(CultureInfo.InvariantCulture));
            // The extension overrides s to add the synonym sec, adds a foot of 0.3048 connected to
            // m, and adds a percent of 0.01 with no connection.
            new UnitsWithExtension { Extension = @"<entries xmlns=""http://talvimex.info/schemas/entries/1.0""><units>
                <override name=""s""><synonym name=""s"" /><synonym name=""sec"" /></override>
                <add title=""foot"" factor=""0.3048"" connection=""m""><synonym name=""ft"" /></add>
                <add title=""percent"" factor=""0.01""><synonym name=""pct"" /></add>
                </units></entries>" }.LoadUnitsInt(profile);

            UnitInfo sec, ft, pct;
            Assert.True(UnitsManager.TryGetUnit(profile, "'sec", out sec, true));
            Assert.True(UnitsManager.TryGetUnit(profile, "'ft", out ft, true));
            Assert.True(UnitsManager.TryGetUnit(profile, "'pct", out pct, true));
            // The foot's connection prints as 'm and the percent's as 1, so a unit with no
            // connection gets a dimension of its own: a plain number.
            Assert.Equal("'m", TermsConverter.ToString(ft.Connection));
            Assert.Equal("1", TermsConverter.ToString(pct.Connection));
            Session.Profile.MakeGlobal();
        }

        /// <summary>
        /// The postfix shows each operator with its argument count in brackets. A bracketed group
        /// keeps a ( term after its contents, and unary minus is -(1) applied after x^2. 2^3^2
        /// groups as (2^3)^2, and a:b is formed before =.
        /// </summary>
        [Theory]
        [InlineData("2+3*4", "2 3 4 *(2) +(2)")]
        [InlineData("(2+3)*4", "2 3 +(2) ( 4 *(2)")]
        [InlineData("-x^2", "x 2 ^(2) -(1)")]
        [InlineData("2^3^2", "2 3 ^(2) 2 ^(2)")]
        [InlineData("f(x,y)-1", "x y f(2) 1 -(2)")]
        [InlineData("sin(x)!", "x sin(1) !(1)")]
        [InlineData("a:b=c", "a b :(2) c =(2)")]
        public void FormulasParseWithOperatorPrecedence(string text, string postfix)
        {
            var terms = TermsConverter.ToTerms(text);

            Assert.Equal(postfix, string.Join(" ", terms.Select(t => t.ToString())));
        }

        [Theory]
        [InlineData("2+3*4")]
        [InlineData("(2+3)*4")]
        [InlineData("f(x,y)-(a-b)")]
        public void FormulasPrintBackAsTyped(string text)
        {
            // Brackets and function arguments survive the round trip from text to terms and back
            // unchanged.
            Assert.Equal(text, TermsConverter.ToString(TermsConverter.ToTerms(text)));
        }

        [Fact]
        public void EntryCreateBuildsTheTreeWithoutBrackets()
        {
            var entry = Entry.Create(TermsConverter.ToTerms("(2+3)*4"));

            // Entry.Create turns the postfix list into a tree with * at the root and + as its
            // first child.
            Assert.Equal("*", entry.Text);
            Assert.Equal("+", entry.Items[0].Text);
            // Flattening the tree back to terms drops the ( term that the parsed list had.
            Assert.Equal(new[] { "2", "3", "+(2)", "4", "*(2)" }, entry.ToTermsList().Select(t => t.ToString()));
            Entry empty;
            // An empty term list can't form a tree: TryFixStructure returns false with a null
            // entry.
            Assert.False(Entry.TryFixStructure(new Term[0], out empty));
            Assert.Null(empty);
        }

        [Fact]
        public void EqualTermsAreOneKey()
        {
            // Terms with the same text and type must be equal and hash alike, or the set would
            // keep two.
            Assert.Single(new HashSet<Term> { new Term("x", TermType.Operand), new Term("x", TermType.Operand) });
        }

        [Fact]
        public void TheInternalErrorAliasShowsTheInternalErrorText()
        {
            Assert.Equal("Internal error.", new GeneralException(Errors.ErrInternalError).GetErrorText(Session.Profile));
        }

        [Fact]
        public void FontsKeepTheirFamilyAndAnExplicitStyleOff()
        {
            var family = new FontFamily("Courier");
            // Font keeps the very FontFamily object it was given.
            Assert.Same(family, new Font(family, 10, FontStyle.Regular).FontFamily);

            var drawing = new DrawingManager(Session.Profile);
            // The generic font turns strikeout on for all terms, and the number entry turns it off
            // explicitly.
            drawing.Load(new MemoryStream(Encoding.UTF8.GetBytes("<representation><drawing name=\"Default\"><generic><font strikeout=\"true\" /></generic>"
                + "<math><entry type=\"number\"><font strikeout=\"false\" /></entry></math></drawing></representation>")), "Default", null);
            // The explicit false clears the inherited strikeout for numbers only, so the default
            // term keeps Strikeout while numbers are Regular.
            Assert.Equal(FontStyle.Strikeout, drawing.DefaultTerm.FontStyle);
            Assert.Equal(FontStyle.Regular, drawing.Number.FontStyle);
        }

        [Fact]
        public void GraphicsDrawsIntoBitmapPixels()
        {
            Assert.NotNull(Session.Profile);
            var bitmap = BitmapUtility.CreateBitmap(200, 100);
            var g = TalviMex.Manager.Graphics.FromImage(bitmap);
            g.Clear(System.Drawing.Color.White);
            var font = new Font("Arial", 20, FontStyle.Regular);
            g.DrawString("x^2+1", font, new SolidBrush(System.Drawing.Color.Black), 5, 5);
            // The 3-pixel red line runs along row 80, so (100, 80) lies on it. The 30 by 30
            // ellipse at (150, 20) has its centre at (165, 35).
            g.DrawLine(new Pen(System.Drawing.Color.Red, 3), 0, 80, 199, 80);
            g.FillEllipse(new SolidBrush(System.Drawing.Color.Blue), 150, 20, 30, 30);

            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(100, 80));
            Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(165, 35));
            // Text ink is looked for anywhere in x 5 to 64 and y 5 to 34, below and to the right
            // of the draw point.
            Assert.Contains(Enumerable.Range(5, 60), x => Enumerable.Range(5, 30).Any(y => bitmap.GetPixel(x, y) != Color.White.ToArgb()));
            // A longer string must measure wider.
            Assert.True(g.MeasureString("x^2+1", font).Width < g.MeasureString("x^2+1+y^2", font).Width);

            var png = new MemoryStream();
            BitmapUtility.BitmapToPngStream(bitmap, png);
            var back = BitmapUtility.StreamToBitmap(png);
            // A pixel on the red line keeps its colour through the PNG round trip.
            Assert.Equal(bitmap.GetPixel(100, 80), back.GetPixel(100, 80));
            // Bytes that are not an image give null rather than an exception.
            Assert.Null(BitmapUtility.StreamToBitmap(new MemoryStream(new byte[] { 1, 2, 3 })));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UserControlDrawsItsMenuButtonOnItsOwnCanvas(bool densityUnset)
        {
            Assert.NotNull(Session.Profile);
            var view = new UserControl(Application.Context);
            // The view is laid out at 200 by 300, and the button's place follows that size.
            Screen.Layout(view, 200, 300);
            var bitmap = Bitmap.CreateBitmap(200, 300, Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(bitmap))
            {
                // a view's own canvas, as a hardware-accelerated view records into: nothing saved, density unset
                if (densityUnset)
                    canvas.Density = 0;
                view.Draw(canvas);
            }

            // The same probe as on the app's start screen, measured from the bitmap's bottom-right
            // corner. At DensityDpi 160 it is pixel (144, 260).
            int dp = Screen.DensityDpi / 10;
            Assert.Equal(System.Drawing.Color.FromArgb(200, 10, 10).ToArgb(), bitmap.GetPixel(200 - 5 * dp / 2 - dp, 300 - 5 * dp / 2));
        }
    }
}
