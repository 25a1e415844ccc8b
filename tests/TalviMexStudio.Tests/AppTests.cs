/*
 * Runs the app's user jobs through the Android host. The host takes text commands such as menu,
 * pick, file, dialog, tap, key, type, recreate and gestures, and logs popups, dialogs and toasts
 * to a writer that the tests search. Worksheets come from assets, or from temporary files that
 * SheetFile, Formula and Items build out of postfix term lists. Drawn and ContentCorner read the
 * rendered frame, where sheet point (x, y) is screen pixel (2x, 2y), so region geometry is doubled
 * before it becomes a tap or a scanned rectangle. Formulas flattens every math region into one
 * string, so a whole sheet can be compared at once.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AndroidHost;
using AndroidStandIn.Host;
using TalviMex.Control;
using TalviMex.Manager;
using Xunit;

namespace TalviMexStudio.Tests
{
    /// <summary>
    /// The program's jobs, each run through the Android host as a user would run them.
    /// </summary>
    public class AppTests
    {
        /// <summary>
        /// Holds everything the host reports. xUnit makes a new instance for each test, so each
        /// writer holds only its own test's popups and toasts, and the checks for no toast are not
        /// disturbed by other tests.
        /// </summary>
        readonly StringWriter output = new StringWriter();

        /// <summary>
        /// Assets are looked up in an Assets folder beside the test binaries.
        /// </summary>
        static string Asset(string name) => Path.Combine(AppContext.BaseDirectory, "Assets", name);

        static Worksheet Sheet(Host host) => (Worksheet)host.Content;

        /// <summary>
        /// Each math region's ToString is the formula as shown with its result, for example "2*3 =
        /// 6". Regions that are not math are left out, and the rest are joined with " | " in sheet
        /// order.
        /// </summary>
        static string Formulas(Host host) => string.Join(" | ", Sheet(host).Regions.OfType<MathRegion>());

        /// <summary>
        /// Opening takes the same three steps a user does: the menu, its Open... item, then the
        /// file the chooser returns. Returning the host lets a test write Open(Host.Start(...),
        /// path) inside a using.
        /// </summary>
        static Host Open(Host host, string path)
        {
            host.Run("menu");
            host.Run("pick Open...");
            host.Run("file " + path);
            return host;
        }

        /// <summary>A worksheet file of the regions' bodies, one under the other, 40 points apart.</summary>
        static string SheetFile(params string[] regions)
        {
            // A fresh GUID name gives every call its own temporary file, with the .sm extension
            // the open path sees.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sm");
            // Region i sits at left 20 and top 10 + 40*i with height 24, so three regions lie at
            // tops 10, 50 and 90 with 16 points between them. Their ids follow the argument order.
            File.WriteAllText(path, "<regions xmlns=\"http://talvimex.info/schemas/worksheet/1.0\">\n" + string.Concat(regions.Select((body, i) =>
                $"<region id=\"{i}\" left=\"20\" top=\"{10 + 40 * i}\" width=\"140\" height=\"24\" color=\"#000000\" bgColor=\"#ffffff\" fontSize=\"10\">\n{body}\n</region>\n")) + "</regions>");
            return path;
        }

        /// <summary>&lt;e&gt; items of postfix terms: 'unit, name(args) for a function, # for an empty slot, signs for operators.</summary>
        static string Items(string postfix) => string.Join("\n", postfix.Split(' ').Select(t =>
            t == "#" ? "<e type=\"operand\" />"
            : t.StartsWith("'") ? $"<e type=\"operand\" style=\"unit\">{t.Substring(1)}</e>"
            : t.EndsWith(")") ? $"<e type=\"function\" args=\"{t.Split('(')[1].TrimEnd(')')}\">{t.Split('(')[0]}</e>"
            : char.IsLetterOrDigit(t[0]) ? $"<e type=\"operand\">{t}</e>"
            : $"<e type=\"operator\" args=\"2\">{t}</e>"));

        /// <summary>A formula as a file holds it: its input, and a result slot (with its action) and a contract when given.</summary>
        static string Formula(string input, string action = null, string contract = null) =>
            "<math>\n<input>\n" + Items(input) + "\n</input>\n" +
            (action == null ? "" : $"<result action=\"{action}\">\n{Items("#")}\n</result>\n") +
            (contract == null ? "" : $"<contract>\n{Items(contract)}\n</contract>\n") + "</math>";

        /// <summary>Whether anything is drawn in a rectangle of the sheet (the screen shows it at twice its size).</summary>
        static bool Drawn(Host host, Rectangle area)
        {
            // Each call renders a new frame from the activity, so the result reflects the state
            // after the last command.
            using var frame = Screen.Draw(host.Activity);
            // Sheet points are doubled into pixels: a rectangle at (10, 20) of size 5 by 5 scans
            // pixels x 20 to 29 and y 40 to 49. A pixel of -1 is opaque white as a signed ARGB
            // int, so any other value counts as drawn.
            for (int y = area.Top * 2; y < area.Bottom * 2; y++)
                for (int x = area.Left * 2; x < area.Right * 2; x++)
                    if (frame.GetPixel(x, y) != -1)
                        return true;
            // An empty rectangle has no pixels to scan and reads as not drawn.
            return false;
        }

        /// <summary>The top-left corner of what is drawn on the sheet (the menu button's rows left out).</summary>
        static Point ContentCorner(Host host)
        {
            using var frame = Screen.Draw(host.Activity);
            int left = int.MaxValue, top = int.MaxValue;
            // The bottom 5 * DensityDpi / 10 pixel rows are skipped, which keeps the menu button
            // out of the corner. At DensityDpi 160 that is the last 80 rows. The full width is
            // still scanned.
            for (int y = 0; y < Screen.Height - 5 * Screen.DensityDpi / 10; y++)
                for (int x = 0; x < Screen.Width; x++)
                    if (frame.GetPixel(x, y) != -1) {
                        // Left and top are minimised separately, so the corner can combine the
                        // leftmost ink of one region with the topmost ink of another.
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                    }
            // If nothing is drawn, both coordinates stay int.MaxValue, so callers need content on
            // the sheet.
            return new Point(left, top);
        }

        [Fact]
        public void StartDrawsTheEmptySheetAndItsMenuButton()
        {
            using var host = Host.Start(output);
            using var frame = Screen.Draw(host.Activity);
            // dp is a tenth of the density and serves as the unit for the button's place. At
            // DensityDpi 160, dp is 16 and the probed pixel is (Width - 56, Height - 40).
            int dp = Screen.DensityDpi / 10;

            Assert.Empty(Sheet(host).Regions);
            // The centre of a new sheet is white (-1), so nothing but the button is drawn.
            Assert.Equal(-1, frame.GetPixel(Screen.Width / 2, Screen.Height / 2));
            Assert.Equal(Color.FromArgb(200, 10, 10).ToArgb(), frame.GetPixel(Screen.Width - 5 * dp / 2 - dp, Screen.Height - 5 * dp / 2));
        }

        [Fact]
        public void MenuOffersItsFourItemsAndNewClearsTheSheet()
        {
            // Circle.sm is opened first so that New has regions to clear.
            using var host = Open(Host.Start(output), Asset("Circle.sm"));
            Assert.NotEmpty(Sheet(host).Regions);

            host.Run("menu");
            host.Run("pick New");

            // The logged popup must list exactly these four items, indexed from 0, in this order.
            Assert.Contains("popup: 0: New | 1: Open... | 2: Open example... | 3: Recalculate", output.ToString());
            Assert.Empty(Sheet(host).Regions);
        }

        [Theory]
        [InlineData("Circle.sm", "= 12.5664")]
        [InlineData("Product.smz", "= 42")]
        public void OpenShowsTheFileEvaluated(string file, string result)
        {
            // The .sm and .smz forms both open through the same menu path. No toast in the log
            // means no error was reported.
            using var host = Open(Host.Start(output), Asset(file));

            Assert.Contains(result, Formulas(host));
            Assert.DoesNotContain("toast:", output.ToString());
        }

        [Theory]
        [InlineData("notes.sm")]
        [InlineData("notes.txt")]
        public void OpeningAFileThatIsNotAWorksheetToastsAnErrorAndTheAppGoesOn(string name)
        {
            // The same text, which is not a worksheet, is tried under the worksheet extension and
            // under another one.
            var path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, "Just some notes.");
            using var host = Open(Host.Start(output), path);

            Assert.Contains("toast: ", output.ToString());
            Assert.Empty(Sheet(host).Regions);
            // Opening a valid worksheet afterwards in the same host shows that the failed open
            // left the app usable.
            Open(host, Asset("Circle.sm"));
            Assert.Contains("= 12.5664", Formulas(host));
        }

        [Fact]
        public void CancellingTheChooserSaysNoFileSelected()
        {
            using var host = Host.Start(output);
            host.Run("menu");
            host.Run("pick Open...");
            // "file cancel" makes the chooser return without a file. The toast carries the result
            // code and its name.
            host.Run("file cancel");

            Assert.Contains("toast: No file selected (0, Canceled)", output.ToString());
        }

        [Fact]
        public void OpenExampleListsTheAssetsWorksheetsAndOpensThePickedOne()
        {
            using var host = Host.Start(output);
            host.Run("menu");
            host.Run("pick Open example...");
            // "dialog 0" picks the first listed item, Circle.sm, so its result appears on the
            // sheet.
            host.Run("dialog 0");

            // The dialog lists only the worksheets among the assets, indexed from 0, with a Cancel
            // button.
            Assert.Contains("dialog: items [0] Circle.sm | [1] Surface.sm; negative 'Cancel'", output.ToString());
            Assert.Contains("= 12.5664", Formulas(host));
        }

        [Fact]
        public void RecalculateShowsTheResultsOfAnEditedFormula()
        {
            using var host = Open(Host.Start(output), Asset("Circle.sm"));
            var r = Sheet(host).Regions.OfType<MathRegion>().First();
            // The tap lands 2 points inside the formula's right edge at half its height, doubled
            // into screen pixels. The key and the text then edit the formula, and the new result
            // is checked only after Recalculate.
            host.Run("tap " + 2 * (r.Location.X + r.Size.Width - 2) + " " + 2 * (r.Location.Y + r.Size.Height / 2));
            host.Run("key Del");
            host.Run("type 3");
            host.Run("menu");
            host.Run("pick Recalculate");

            Assert.Contains("= 28.2743", Formulas(host));
        }

        [Fact]
        public void AFileSentByAnotherAppOpensAtStart()
        {
            // Start, given a path, opens that file as one sent by another app before any command
            // runs.
            using var host = Host.Start(output, Asset("Circle.sm"));

            Assert.Contains("= 12.5664", Formulas(host));
        }

        [Fact]
        public void SaveAndRecreateKeepsTheRegionsAndResults()
        {
            using var host = Open(Host.Start(output), Asset("Surface.sm"));
            // Each region is captured as its type name, location and shown text, so the rebuilt
            // sheet must match in order, place and results.
            var before = Sheet(host).Regions.Select(r => r.GetType().Name + " " + r.Location + " " + r).ToList();
            var sheet = Sheet(host);

            // recreate rebuilds the activity, so the worksheet must come back from saved state.
            host.Run("recreate");

            // A different Worksheet object shows that the regions were restored rather than kept
            // alive.
            Assert.NotSame(sheet, Sheet(host));
            Assert.Equal(before, Sheet(host).Regions.Select(r => r.GetType().Name + " " + r.Location + " " + r));
        }

        [Fact]
        public void AFractionalFontSizeOpensAndSavingKeepsTheEditStatus()
        {
            // SheetFile always writes font size 10, so the text is rewritten to 10.5 after the
            // file is built.
            var path = SheetFile(Formula("2 3 *", "numeric"));
            File.WriteAllText(path, File.ReadAllText(path).Replace("fontSize=\"10\"", "fontSize=\"10.5\""));
            using var host = Open(Host.Start(output), path);
            Assert.Equal("2*3 = 6", Formulas(host));
            Assert.Equal(10.5f, Sheet(host).Regions[0].FontHeight);

            // Both statuses go through an in-memory save and open. With a single status the test
            // could pass even if the stored value were ignored and a default read back.
            foreach (var status in new[] { WorksheetEditStatus.Editable, WorksheetEditStatus.Readonly })
            {
                var saved = new MemoryStream();
                DataFiles.SaveFileType(saved, Sheet(host), new FileContext(Sheet(host).SessionProfile, "a.sm") { worksheetStatus = status });
                var opened = new FileContext(Sheet(host).SessionProfile, "a.sm");
                // The saved bytes go into a new stream, so reading starts at position 0, and a
                // fresh FileContext receives what was read.
                DataFiles.OpenFileType(new MemoryStream(saved.ToArray()), Sheet(host), opened);
                Assert.Equal(status, opened.worksheetStatus);
            }
        }

        [Fact]
        public void ResultsShowTheirUnitsOrTheContractsAndAContractOfAnotherDimensionIsAnError()
        {
            // Four formulas: 3 km plus 250 m with no contract, the same with a km contract, 1500 m
            // under a seconds contract, and a 2 by 2 matrix divided by 3.
            using var host = Open(Host.Start(output), SheetFile(
                Formula("3 'km * 250 'm * +", "numeric"),
                Formula("3 'km * 250 'm * +", "numeric", "'km"),
                Formula("1500 'm *", "numeric", "'s"),
                Formula("1 2 3 4 2 2 mat(6) 3 /", "numeric")));
            var formulas = Sheet(host).Regions.OfType<MathRegion>().ToList();

            // With no contract the sum shows in 'm (3250); with the km contract it shows in 'km
            // (3.25). The third formula shows nothing after "=" because its contract has another
            // dimension. The matrix is divided element by element, and 1/3 rounds to 0.3333.
            Assert.Equal("3*'km+250*'m = 3250*'m | 3*'km+250*'m = 3.25*'km | 1500*'m = | mat(1,2,3,4,2,2)/3 = mat(0.3333,0.6667,1,1.3333,2,2)", Formulas(host));
            Assert.Equal(Errors.UnitsDontMatch, formulas[2].ErrorId);
            Assert.Equal("@", formulas[1].Terms.Last().Text);
        }

        [Fact]
        public void SymbolicRegionsShowTheSimplifiedResultAlsoAfterRecreate()
        {
            // The third formula's items are written straight under math, with no input element,
            // and the fourth has an empty action attribute.
            using var host = Open(Host.Start(output), SheetFile(
                Formula("a 2 :"),
                Formula("a y * y +", "symbolic"),
                Formula("y 3 ^ y diff(2) # —").Replace("<input>", "").Replace("</input>", ""),
                Formula("1 3 /", "")));
            // a:2 shows no result. a*y+y simplifies to 3*y using a = 2, and diff(y^3,y) gives
            // 3*y^2. The empty action still gives a decimal result.
            Assert.Equal("a:2 | a*y+y = 3*y | diff(y^3,y) = 3*y^2 | 1/3 = 0.3333", Formulas(host));

            host.Run("recreate");

            // Recreate must produce the same text, so symbolic results survive the rebuilt sheet.
            Assert.Equal("a:2 | a*y+y = 3*y | diff(y^3,y) = 3*y^2 | 1/3 = 0.3333", Formulas(host));
        }

        [Fact]
        public void AProtectedAreaOpensWithItsFormulasEvaluatedAlsoAfterRecreate()
        {
            // The protected area's body is a zip with one entry. That entry holds a complete
            // worksheet that defines a as 5 and closes with a terminator area.
            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed. The
            // archive must be disposed before ToArray so the zip is complete.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("secret").Open()))
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>" + File.ReadAllText(SheetFile(Formula("a 5 :"), "<area terminator=\"true\" />")));
            // The zip goes in as Base64 inside a CDATA section after the protected area element.
            // The formula a*2 below it uses the a defined inside.
            using var host = Open(Host.Start(output), SheetFile(
                "<area protected=\"true\" name=\"Locked\"/><![CDATA[" + Convert.ToBase64String(zip.ToArray()) + "]]>",
                Formula("a 2 *", "numeric")));
            // The hidden definition is listed as a:5 and is used by the formula below, giving a*2
            // = 10.
            Assert.Equal("a:5 | a*2 = 10", Formulas(host));

            host.Run("recreate");

            Assert.Equal("a:5 | a*2 = 10", Formulas(host));
            Assert.DoesNotContain("toast:", output.ToString());
        }

        [Fact]
        public void ACollapsedAreasRegionsAreNotDrawnUntilATapOnItsBarUnfoldsIt()
        {
            // Regions in order: the collapsed area's bar, g:9.81 inside it, a terminator, then g*2
            // outside.
            using var host = Open(Host.Start(output), SheetFile(
                "<area collapsed=\"true\" name=\"Constants\"/>", Formula("g 9.81 :"), "<area terminator=\"true\" />", Formula("g 2 *", "numeric")));
            var inside = Sheet(host).Regions.OfType<MathRegion>().First();
            // The folded region is not drawn, yet its definition still counts: g*2 below shows
            // 19.62.
            Assert.False(Drawn(host, new Rectangle(inside.Location, inside.Size)));
            Assert.Equal("g:9.81 | g*2 = 19.62", Formulas(host));
            // A tap where the hidden region lies, followed by typing, leaves its text unchanged.
            host.Run("tap " + 2 * (inside.Location.X + 5) + " " + 2 * (inside.Location.Y + 8));
            host.Run("type 1");
            Assert.Equal("g:9.81", inside.ToString());

            // The bar is tapped at pixel x 400 on the row of Regions[0], the area, which unfolds
            // it.
            host.Run("tap 400 " + 2 * (Sheet(host).Regions[0].Location.Y + 8));

            Assert.True(Drawn(host, new Rectangle(inside.Location, inside.Size)));
        }

        [Fact]
        public void AnActiveDescriptionIsDrawnBesideItsFormulaAndAnInactiveOneIsNot()
        {
            // The local function puts a description reading "six", placed on the right and active
            // or not, into a 2*3 formula.
            string described(string active) => Formula("2 3 *", "numeric").Replace("<math>",
                $"<math>\n<description active=\"{active}\" position=\"right\" lang=\"eng\">\n<p>six</p>\n</description>");
            using var host = Open(Host.Start(output), SheetFile(described("true"), described("false")));
            var formulas = Sheet(host).Regions.OfType<MathRegion>().ToList();
            // Probes a strip 40 points wide just right of each formula, at the formula's height,
            // where a right-placed description is drawn.
            Func<MathRegion, Rectangle> right = r => new Rectangle(r.Location.X + r.Size.Width, r.Location.Y, 40, r.Size.Height);

            Assert.True(Drawn(host, right(formulas[0])));
            Assert.False(Drawn(host, right(formulas[1])));
        }

        [Fact]
        public void ALongPressShowsItsToast()
        {
            using var host = Host.Start(output);
            // Gesture coordinates are screen pixels, not sheet points.
            host.Run("longpress 300 900");

            Assert.Contains("toast: Long Press detected", output.ToString());
        }

        [Theory]
        [InlineData("doubletap 10 10", 10, 10, 2)]
        [InlineData("pinch 400 640 0.5", 400, 640, 0.5)]
        public void ADoubleTapOrPinchZoomsAroundItsPoint(string gesture, int x, int y, double factor)
        {
            using var host = Open(Host.Start(output), Asset("Circle.sm"));
            var before = ContentCorner(host);
            host.Run(gesture);
            var after = ContentCorner(host);

            // Zooming by factor f about point P moves corner C to P + f*(C - P), so each
            // coordinate's distance from P scales by f, within 10%. For example, a double tap at
            // (10, 10) with the corner at (50, 30) should move the corner to about (90, 50).
            Assert.InRange((after.X - x) / (double)(before.X - x), factor * 0.9, factor * 1.1);
            Assert.InRange((after.Y - y) / (double)(before.Y - y), factor * 0.9, factor * 1.1);
        }

        [Fact]
        public void ADragPansTheDrawing()
        {
            using var host = Open(Host.Start(output), Asset("Circle.sm"));
            var before = ContentCorner(host);
            // Dragging from (400, 700) to (500, 900) moves by (100, 200) pixels, and the content
            // corner must move the same way within 2 pixels.
            host.Run("drag 400 700 500 900");
            var after = ContentCorner(host);

            Assert.InRange(after.X - before.X, 98, 102);
            Assert.InRange(after.Y - before.Y, 198, 202);
        }

        [Fact]
        public void TypingAfterATapInATextRegionEditsIt()
        {
            using var host = Open(Host.Start(output), Asset("Circle.sm"));
            var text = Sheet(host).Regions.OfType<TextRegion>().First();
            string old = text.Text;
            // The tap is 40 points into the text region at half its height, doubled into pixels,
            // so the typing lands inside the existing text.
            host.Run("tap " + 2 * (text.Location.X + 40) + " " + 2 * (text.Location.Y + text.Size.Height / 2));
            host.Run("type abc");

            Assert.Contains("abc", text.Text);
            // Removing "abc" must give back the old text, so the typing inserted without deleting
            // anything else.
            Assert.Equal(old, text.Text.Replace("abc", ""));
        }
    }
}
