/*
 * Provides a resizable worksheet region that holds a bitmap in ImageContainer and draws it inset
 * by ScreenFactorAccept(8), leaving a strip for the resize handles. A mouse press on a handle
 * starts a resize. When ReadOnly is false, any other press starts a freehand stroke that is drawn
 * into the image. ratio (height over width) keeps corner drags proportional; edge drags and image
 * loads update it. The image is saved as base64 PNG in a "raw" child element, and history steps
 * record the region size.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using TalviMex.Manager;
using System.Drawing;

namespace TalviMex.Control
{
	public class PictureRegion : RegionBase
	{
		/// <summary>
		/// Tells which handle the current drag started on; OnMouseMove reads it only while
		/// sizeChanging is true.
		/// </summary>
		private PictureRegion.SizeChangeDirection sizeDirection = PictureRegion.SizeChangeDirection.Both;

		/// <summary>
		/// True from a press outside the handles until mouse up; while it is set, mouse moves draw
		/// and never resize.
		/// </summary>
		private bool isMouseDraw = false;
		private bool sizeChanging = false;

		private Manager.Pen SignaturePen = new Manager.Pen(System.Drawing.Color.Black);
		private Point LastMouseCoordinates = new Point(0, 0);
		/// <summary>
		/// Height divided by width, e.g. 100 / 227 ≈ 0.4405 for the default size.
		/// </summary>
		private double ratio = 1;
		/// <summary>
		/// Mouse position at the last resize step; edge drags add the movement since this point.
		/// </summary>
		private Point sizeStart = new System.Drawing.Point(0, 0);

		internal ThreadSafeImageContainer ImageContainer { get; set; }
		public bool ReadOnly { get; set; }
		public bool ResizeToPrintBounds { get; set; }

		public PictureRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			this.ImageContainer = new ThreadSafeImageContainer();
			this.ResizeToPrintBounds = false;
			this.ReadOnly = true;

			this.Size = new System.Drawing.Size(227, 100);
			// With the default 227 x 100 size, ratio becomes about 0.4405.
			ratio = (double)this.Size.Height / (double)this.Size.Width;

			// Creates a white bitmap the size of the region minus the inset, so an empty region
			// can be drawn on at once.
			LoadBackgroundImage();
		}

		public PictureRegion(PictureRegion value) : base(value)
		{
			this.ImageContainer = new ThreadSafeImageContainer(value.ImageContainer);
			this.ReadOnly = value.ReadOnly;
			this.ratio = value.ratio;

			// The false flag keeps the Size copied by the base constructor instead of resizing to
			// the image.
			this.LoadImageBitmap(this.ImageContainer.GetImageCopy(), false);
		}

		public override void InitLayout()
		{
			// auto-resizing for printing: we make the picture-container wide as the page
			if (this.ResizeToPrintBounds && this.Parent != null && ((WorksheetControl)this.Parent).PageModel.Mode != PageModelViewMode.None)
			{
				// Printable width is page width minus left and right margins. E.g. page 600,
				// margins 50 each, gives 500; an 800 wide region with ratio 0.5 becomes 500 x 250.
				var pageWidth = ((WorksheetControl)this.Parent).PageModel.Size.Width - ((WorksheetControl)this.Parent).PageModel.Margins.Left - ((WorksheetControl)this.Parent).PageModel.Margins.Right;
				if (this.Size.Width > pageWidth && (int)(pageWidth * ratio) > 6)
				{
					this.Size = new Size(pageWidth, (int)(pageWidth * ratio));
				}
				// The flag is cleared even when no shrink happened, so the fit is tried once per
				// paste.
				this.ResizeToPrintBounds = false;
			}

			base.InitLayout();
		}

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			if (! this.ReadOnly)
			{
				// Editable regions rebuild the background whenever the image is missing or no
				// longer matches the region size, so strokes always land on an image of the
				// current size.
				this.LoadBackgroundImageIfInvalid();
			}
			
			// Otherwise drawing beyond the size and into the resize handle area fills the picture with junk until
			// the corresponding area is drawn...
			ImageContainer.DrawImage(e.Graphics, new Rectangle(e.ClipRectangle.X, e.ClipRectangle.Y, Size.Width - GlobalProfile.ScreenFactorAccept(8), Size.Height - GlobalProfile.ScreenFactorAccept(8)));

			if (!FixedLayout && Focused && GlobalProfile.Platform != PlatformType.Smartphone)
			{
				// Draws three small squares at the corner, the middle of the right edge and the
				// middle of the bottom edge, roughly where GetCursorType and OnMouseDown test for
				// hits.
				e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(13), e.ClipRectangle.Y + Size.Height - GlobalProfile.ScreenFactorAccept(13), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
				e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + Size.Width - GlobalProfile.ScreenFactorAccept(13), e.ClipRectangle.Y + (Size.Height / 2) - GlobalProfile.ScreenFactorAccept(11), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
				e.Graphics.FillRectangle(brush[0], e.ClipRectangle.X + (Size.Width / 2) - GlobalProfile.ScreenFactorAccept(11), e.ClipRectangle.Y + Size.Height - GlobalProfile.ScreenFactorAccept(13), GlobalProfile.ScreenFactorAccept(6), GlobalProfile.ScreenFactorAccept(6));
			}
		}

		public override CursorType GetCursorType(MouseEventArgs e)
		{
			// The corner is tested first, so where zones overlap the corner cursor wins; the same
			// order is used in OnMouseDown.
			if (!this.FixedLayout && e.X > Size.Width - GlobalProfile.ScreenFactorAccept(16) && e.Y > Size.Height - GlobalProfile.ScreenFactorAccept(16))
			{
				return CursorType.SizeNWSE;
			}
			else if (!this.FixedLayout && e.X > Size.Width / 2 - GlobalProfile.ScreenFactorAccept(12) && e.X < Size.Width / 2 - GlobalProfile.ScreenFactorAccept(4) && e.Y > Size.Height - GlobalProfile.ScreenFactorAccept(16))
			{
				return CursorType.SizeNS;
			}
			else if (!this.FixedLayout && e.X > Size.Width - GlobalProfile.ScreenFactorAccept(16) && e.Y > Size.Height / 2 - GlobalProfile.ScreenFactorAccept(12) && e.Y < Size.Height / 2 - GlobalProfile.ScreenFactorAccept(4))
			{
				return CursorType.SizeWE;
			}

			return base.GetCursorType(e);
		}

		public override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			// A hit on a handle starts a resize and returns before any stroke state is touched.
			if (!this.FixedLayout && e.X > Size.Width - GlobalProfile.ScreenFactorAccept(16) && e.Y > Size.Height - GlobalProfile.ScreenFactorAccept(16))
			{
				this.sizeChanging = true;
				this.sizeStart = new Point(e.X, e.Y);
				this.sizeDirection = PictureRegion.SizeChangeDirection.Both;
				return;
			}
			else if (!this.FixedLayout && e.X > Size.Width / 2 - GlobalProfile.ScreenFactorAccept(12) && e.X < Size.Width / 2 - GlobalProfile.ScreenFactorAccept(4) && e.Y > Size.Height - GlobalProfile.ScreenFactorAccept(16))
			{
				this.sizeChanging = true;
				this.sizeStart = new Point(e.X, e.Y);
				this.sizeDirection = PictureRegion.SizeChangeDirection.Vertical;
				return;	
			}
			else if (!this.FixedLayout && e.X > Size.Width - GlobalProfile.ScreenFactorAccept(16) && e.Y > Size.Height / 2 - GlobalProfile.ScreenFactorAccept(12) && e.Y < Size.Height / 2 - GlobalProfile.ScreenFactorAccept(4))
			{
				this.sizeChanging = true;
				this.sizeStart = new Point(e.X, e.Y);
				this.sizeDirection = PictureRegion.SizeChangeDirection.Horizontal;
				return;	
			}

			// A second press before mouse up keeps the original stroke start point.
			if (this.isMouseDraw)
			{
				return;
			}

			this.isMouseDraw = true;
			this.LastMouseCoordinates.X = e.X;
			this.LastMouseCoordinates.Y = e.Y;
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
			if (this.sizeChanging)
			{
				// Only a resize produces an undo step; strokes drawn into the image do not.
				CreateHistoryStep("size");
			}

			this.isMouseDraw = false;
			this.sizeChanging = false;
		}

		public override void OnMouseMove(MouseEventArgs e)
		{
			if (!this.isMouseDraw)
			{
				if (this.sizeChanging)
				{
					Size newSize = new Size();

					if (this.sizeDirection == SizeChangeDirection.Both)
					{
						int width, height;

						// Compares how far the mouse is past the right edge and past the bottom
						// edge, both measured against the size minus 9. If it is further down,
						// height drives the new size; otherwise width does. E.g. 227 x 100 with
						// the mouse at (230, 100): 12 is not less than 9, so width = 239 and
						// height = (int)(239 * 0.4405) = 105.
						if (e.X - (Size.Width - 9) < e.Y - (Size.Height - 9))
						{
							height = e.Y + 9;
							width = (int)(height / ratio);
						}
						else
						{
							width = e.X + 9;
							height = (int)(width * ratio);
						}
						newSize = new Size(width, height);
					}
					else if (this.sizeDirection == SizeChangeDirection.Vertical)
					{
						// Edge drags change one side by the movement since the last step and
						// recompute ratio, so later corner drags keep the new proportions.
						newSize = new Size(Size.Width, Size.Height + e.Y - sizeStart.Y);
						ratio = (double)newSize.Height / (double)newSize.Width;
					}
					else if (this.sizeDirection == SizeChangeDirection.Horizontal)
					{
						newSize = new Size(Size.Width + e.X - sizeStart.X, Size.Height);
						ratio = (double)newSize.Height / (double)newSize.Width;
					}

					// Each side is clamped to at least 20; ratio is not recomputed after clamping.
					Size = new Size(newSize.Width >= 20 ? newSize.Width : 20,
					newSize.Height >= 20 ? newSize.Height : 20);

					// Moving the baseline makes each edge-drag step use only the movement since
					// the previous one.
					this.sizeStart = new Point(e.X, e.Y);

					this.Invalidate();
				}
			}
			else
			{
				if (!this.ReadOnly)
				{
					var line = new LineToDraw();
					line.StartX = this.LastMouseCoordinates.X;
					line.StartY = this.LastMouseCoordinates.Y;
					line.EndX = e.X;
					line.EndY = e.Y;

					// Draws the segment four times with one-pixel offsets right, down and
					// diagonally, which makes the stroke thicker.
					this.ImageContainer.DrawLines(this.SignaturePen,
						new List<KeyValuePair<Point, Point>>
						{
							new KeyValuePair<Point, Point>(new Point(line.StartX + 1, line.StartY), new Point(line.EndX + 1, line.EndY)),
							new KeyValuePair<Point, Point>(new Point(line.StartX, line.StartY + 1), new Point(line.EndX, line.EndY + 1)),
							new KeyValuePair<Point, Point>(new Point(line.StartX + 1, line.StartY + 1), new Point(line.EndX + 1, line.EndY + 1)),
							new KeyValuePair<Point, Point>(new Point(line.StartX, line.StartY), new Point(line.EndX, line.EndY))
						});

					// The next segment starts where this one ended, so the strokes join into one
					// continuous line.
					this.LastMouseCoordinates.X = line.EndX;
					this.LastMouseCoordinates.Y = line.EndY;

					this.Invalidate();
				}
			}
		}

		/// <summary>
		/// Creates a white background image if one of
		/// the two following conditions holds.
		/// 
		/// [1]  There is no image at this point
		/// [2]  The region's size does not match the image
		/// 
		/// Otherwise it is not loaded again.
		/// </summary>
		private void LoadBackgroundImageIfInvalid()
		{
			try
			{
				if (!this.ImageContainer.Exists)
				{
					this.LoadBackgroundImage();
				}
				else
				{
					var size = this.ImageContainer.Size;
					// The expected image size is the region size minus the same inset that OnPaint
					// uses for drawing.
					if (size.Width != this.Size.Width - GlobalProfile.ScreenFactorAccept(8) || size.Height != this.Size.Height - GlobalProfile.ScreenFactorAccept(8))
					{
						this.LoadBackgroundImage();
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void LoadBackgroundImage()
		{
			try
			{
				// Existing content is drawn at the origin over white, so growing the region pads
				// the right and bottom with white and shrinking crops them.
				var bmp = BitmapUtility.CreateBitmap(this.Size.Width - GlobalProfile.ScreenFactorAccept(8), this.Size.Height - GlobalProfile.ScreenFactorAccept(8));

				using (var g = Manager.Graphics.FromImage(bmp))
				{
					g.Clear(System.Drawing.Color.White);

					if (this.ImageContainer.Exists)
					{
						var img = this.ImageContainer.GetImageCopy();
						g.DrawImage(img, 0, 0);
						img.Dispose();
					}
				}

				this.ImageContainer.SetImage(bmp);
			}
			catch (Exception)
			{
				throw;
			}
		}

		public void LoadImage(string fileName)
		{
			try
			{
				var bmp = BitmapUtility.FileToBitmap(fileName);

				this.ImageContainer.SetImage(bmp);
				// The region becomes the bitmap size plus the inset on each axis, and ratio
				// follows from that size.
				this.Size = new Size(bmp.Width + GlobalProfile.ScreenFactorAccept(8), bmp.Height + GlobalProfile.ScreenFactorAccept(8));
				ratio = (double)Size.Height / (double)Size.Width;

				this.Invalidate();
			}
			catch (Exception)
			{
				throw;
			}
		}

		public void LoadImageFromStream(Stream fileStream)
		{
			try
			{
				Android.Graphics.Bitmap bmp = null;
				try
				{
					bmp = BitmapUtility.StreamToBitmap(fileStream);
					this.ImageContainer.SetImage(bmp);
				}
				catch { }

				// The region takes the loaded bitmap's size plus the inset, as LoadImage does.
				this.Size = new Size(bmp.Width + GlobalProfile.ScreenFactorAccept(8), bmp.Height + GlobalProfile.ScreenFactorAccept(8));
				ratio = (double)Size.Height / (double)Size.Width;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// With resize false the current Size and ratio stay as they are, and only the image is
		/// replaced.
		/// </summary>
		public void LoadImageBitmap(Android.Graphics.Bitmap bmp, bool resize)
		{
			try
			{
				this.ImageContainer.SetImage(bmp);

				if (resize)
				{
					this.Size = new Size(bmp.Width + GlobalProfile.ScreenFactorAccept(8), bmp.Height + GlobalProfile.ScreenFactorAccept(8));
					ratio = (double)Size.Height / (double)Size.Width;
				}

				this.Invalidate();
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override RegionBase Clone()
		{
			return new PictureRegion(this);
		}

		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			// The attribute is written only when it is false; FromXml keeps the constructor's
			// default of true when the attribute is absent.
			if (!this.ReadOnly)
			{
				writer.WriteAttributeString("readOnly", this.ReadOnly.ToString().ToLower());
			}

			writer.WriteStartElement("raw");
			writer.WriteAttributeString("format", "png");
			writer.WriteAttributeString("encoding", "base64");

			byte[] buffer;
			using (var ms = new System.IO.MemoryStream())
			{
				using (var image = this.ImageContainer.GetImageCopy())
				{
					BitmapUtility.BitmapToPngStream(image, ms);
				}
				ms.Position = 0;
				// ToArray copies the whole stream whatever its position, so the rewind before it
				// has no effect on the bytes.
				buffer = ms.ToArray();
			}
			writer.WriteBase64(buffer, 0, buffer.Length);

			writer.WriteEndElement();

			base.ToXml(writer, parsingContext);
		}

		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			// The attribute is read from the current element before the loop moves on to its
			// children.
			string readOnly = reader.GetAttribute("readOnly");
			if (!string.IsNullOrEmpty(readOnly))
			{
				this.ReadOnly = Convert.ToBoolean(readOnly);
			}

			// Reads until the closing "picture" element; any node other than "raw" is skipped.
			while (reader.Read())
			{
				reader.MoveToContent();
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "raw")
				{
					string format = reader.GetAttribute("format");
					string encoding = reader.GetAttribute("encoding");

					// The decoded data is copied through a 50-byte buffer until the decoder
					// returns 0.
					const int maxLen = 50;
					int len;
					byte[] buffer = new byte[maxLen];

					using (var ms = new MemoryStream())
					{
						var bw = new BinaryWriter(ms);

						// Base64 is used when the encoding says so or the format attribute is
						// missing; otherwise the content is read as BinHex.
						if (encoding == "base64" || string.IsNullOrEmpty(format))
						{
							while ((len = reader.ReadBase64(buffer, 0, buffer.Length)) > 0)
							{
								bw.Write(buffer, 0, len);
							}
						}
						else
						{
							while ((len = reader.ReadBinHex(buffer, 0, buffer.Length)) > 0)
							{
								bw.Write(buffer, 0, len);
							}
						}

                        // Resize picture or not depending on readonly property.
                        Size oldSize = Size;
                        // The writer left the position at the end, so the stream must be rewound
                        // before the image is decoded from it.
                        ms.Position = 0;
                        LoadImageFromStream(ms);

                        // LoadImageFromStream has resized the region to the image; read-only
                        // pictures get back their earlier size and a ratio computed from it, while
                        // editable ones keep the image size.
                        if (ReadOnly)
                        {
                            Size = oldSize;
                            ratio = (double)Size.Height / (double)Size.Width;
                        }
					}
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "picture")
				{
					break;
				}
			}

			base.FromXml(reader, parsingContext);
		}

		public override bool Paste(IClipboardManager clipboard)
		{
			// Only the Bitmap clipboard format is accepted; the return value tells whether
			// anything was pasted.
			var image = (Android.Graphics.Bitmap)clipboard.GetData(DataFormats.Bitmap);
			if (image != null)
			{
				// Makes the next InitLayout shrink the pasted image to the printable page width.
				this.ResizeToPrintBounds = true;
				this.LoadImageBitmap(image, true);
				return true;
			}

			return false;
		}

		public override HistoryStepBase GetHistoryStep()
		{
			return new HistoryStepPictureRegion(this);
		}

		/// <summary>
		/// Adds the region size to the state the base history step records; Apply restores the size
		/// before applying the base state.
		/// </summary>
		private class HistoryStepPictureRegion : HistoryStepBase
		{
			public Size Size;

			public HistoryStepPictureRegion(PictureRegion region)
				: base(region)
			{
				this.Size = region.Size;
			}

			public override void Apply(RegionBase region)
			{
				region.Size = this.Size;
				base.Apply(region);
			}

			public override bool Equals(object obj)
			{
				var other = obj as HistoryStepPictureRegion;
				// Steps that differ in size are never equal, whatever the base state says.
				if (other == null || other.Size != this.Size)
				{
					return false;
				}

				return base.Equals(obj);
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}

		private struct LineToDraw
		{
			public int StartX;
			public int StartY;
			public int EndX;
			public int EndY;
		}

		private enum SizeChangeDirection
		{
			Horizontal,
			Vertical,
			Both
		}
	}
}
