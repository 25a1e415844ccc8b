/*
 * Implements an editable text region that stores its text with a single "\r" as the line break. It
 * tracks a caret character index (watch) and a selection range (sel, mirrored in lastSelection).
 * Mouse handlers and OnCommandSend change those indices and the text. PrePainter then lays the
 * text out into word tokens with pixel positions and sizes the region, and OnPaint draws that
 * layout. MousePlace maps a pixel back to a character index by repeating the same layout walk, so
 * the two methods must split and advance through the text identically. Formatting changes and
 * commands record history steps, which snapshot text, formatting, selection and caret, and the
 * region saves to and loads from XML "p" elements.
 */
using System;
using System.Collections.Generic;
using TalviMex.Math;
using TalviMex.Manager;
using System.Drawing;
using System.Xml;

namespace TalviMex.Control
{
    public class TextRegion : RegionTranslatable, IRegionFormatable, IRegionWithEditableText
	{
		/// <summary>
		/// anchorIndex is the character index where the mouse went down, and a drag selects between
		/// it and the current position. mouseDownX and mouseDownY define a dead zone around the
		/// press point.
		/// </summary>
		private int textBrushIndex, emphasize, backBrushIndex, lineHeight, wordSpacing, caretPenIndex, anchorIndex, mouseDownX, mouseDownY;
		private bool isclicked;		
		private string text, fontName;
		private bool bold, italic, underline;

		private Point[] wordPositions;
		/// <summary>
		/// A copy of sel as it stood after the last mouse or command update. InsertManager reads
		/// this copy, not sel, to decide which text to delete or replace.
		/// </summary>
		private int[] lastSelection;
		/// <summary>
		/// Selection as [start, end) character indices into text, with {-1, -1} meaning no
		/// selection.
		/// </summary>
		public int[] sel;
		/// <summary>
		/// Caret position as a character index into text, from 0 to text.Length.
		/// </summary>
		public int watch;

		private bool[] selected;
		private string[] words;
		private TalviMex.Manager.Graphics g;
		private Point cur;


        public string FontName
        {
            get
            {
                return this.fontName;
            }
            set
            {
                if (this.fontName != value)
                {
                    this.fontName = value;
                    // Changing a formatting property records a history step tagged with its name.
                    // The property setters skip that step when the value does not change.
                    base.CreateHistoryStep("fontName");
                }
            }
        }


        public bool Bold
		{
			get { return bold; }
			set
			{
                if (bold != value)
                {
                    bold = value;
                    base.CreateHistoryStep("bold");
                }
			}
		}

        public bool Italic
		{
			get { return italic; }
			set
			{
                if(italic != value)
                {
				italic = value;
                    base.CreateHistoryStep("italic");
				}
			}
		}

        public bool Underline
		{
			get { return underline; }
			set
			{
                if (underline != value)
                {
                    underline = value;
                    base.CreateHistoryStep("underline");
                }
			}
		}

        public string Text
        {
            get { return text; }
            set
            {                
                // Line breaks are normalized to "\r" before the value is stored as the translation
                // and as the local text. No history step is recorded and the layout is not
                // refreshed here.
                value = this.StringModifier(value);                
                this.SetTranslationValue(value);
                
                this.text = value;
            }
        }

        public override bool TabStop
        {
            get
            {
                // A region whose text is exactly "●" is never a tab stop.
                if (this.Text == "●")
                {
                    return false;
                }

                return base.TabStop;
            }
        }

        protected override void LanguageChange(object value)
        {
            // Takes the text for the new language as it is, without line-break normalization. Init
            // then resets the caret and selection, because old indices may not fit the new text.
            this.text = (string)value;
            this.Init();
        }

        public override bool IsEmpty()
        {
            return string.IsNullOrEmpty(this.Text);
        }


		public TextRegion(SessionProfile sessionProfile)
            : base(sessionProfile)
		{
            this.text = "";
			this.bold = this.italic = this.underline = false;
			this.Link = "";
            
            // "Courier New" is also the name ToXml treats as the default and leaves unwritten.
            this.fontName = "Courier New";
			this.Init();
		}
        public TextRegion(TextRegion value) : base(value)
		{
			this.text = value.text;
			this.bold = value.Bold;
			this.italic = value.Italic;
			this.underline = value.Underline;
			this.Link = value.Link;
			this.fontName = value.FontName;
			this.Init ();
		}


		/// <summary>
		/// Resets the caret, selection and brush indices, then measures line height and word
		/// spacing with a throwaway 1x1-bitmap graphics. Word spacing is the width of a space plus
		/// one pixel.
		/// </summary>
		private void Init()
		{
			this.emphasize = 0;
			this.backBrushIndex = 1; 
			this.textBrushIndex = 0;
			this.caretPenIndex = 0;
			this.cur = Point.Empty;
			isclicked = false;
			watch = 0;
			sel = new int[] {-1, -1};
			lastSelection = new int[] {-1, -1};
			this.g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));
			this.lineHeight = (int)g.MeasureString("Х", this.Font).Height;
			this.wordSpacing = (int)g.MeasureString(" ", this.Font).Width + 1;
		}
		public override void OnMouseMove(MouseEventArgs e)
		{
			// Drag selection runs only while the button is held and the pointer has left a 2-pixel
			// band around the press point. This keeps a plain click from selecting.
			if (isclicked)
				if (e.X < mouseDownX - 2 || e.X > mouseDownX + 2 || e.Y < mouseDownY - 2 || e.Y > mouseDownY + 2)
			{
				this.watch = this.MousePlace(e.X, e.Y);
				// When dragging backwards, the start snaps left to the beginning of the word.
				if (this.watch < anchorIndex)
				{
					this.sel[0] = this.watch;
					this.sel[1] = anchorIndex;
					while(this.sel[0] > 0)
						if (!char.IsLetterOrDigit(Text[this.sel[0] - 1]))
							break;
						else
							this.sel[0]--;
				}
				else
				{
					this.sel[0] = anchorIndex;
					this.sel[1] = this.watch;
				}
				// The end always snaps right through the word and includes the first
				// non-letter-or-digit character after it. In "ab cd", a drag from 0 to 1 ends at
				// 3, so the space is selected too.
				while(this.sel[1] < Text.Length)
				{
					this.sel[1]++;
					if (!char.IsLetterOrDigit(Text[this.sel[1] - 1]))
						break;
				}
				// Repeating the same selection skips layout and repaint.
				if (this.lastSelection[0] == this.sel[0] && this.lastSelection[1] == this.sel[1])
					return;
				this.lastSelection[0] = this.sel[0];
				this.lastSelection[1] = this.sel[1];
				this.PrePainter();
				Invalidate();
			}
		}
		public override void OnMouseDown(MouseEventArgs e)
		{
			bool selectionChanged = false;
			// Remembers whether a selection existed, so that clearing it still forces a repaint.
			if (sel[0] != -1 || sel[1] != -1)
				selectionChanged = true;
			this.isclicked = true;
			this.sel[0] = this.sel[1] = this.lastSelection[0] = this.lastSelection[1] = -1;
			this.mouseDownX = e.X;
			this.mouseDownY = e.Y;
			this.anchorIndex = this.MousePlace(e.X, e.Y);
			// A second press while dblclick is enabled, landing on the caret's current index,
			// counts as a double click. It selects from that index to the end of the word plus one
			// delimiter. dblclick is then re-enabled for the next press.
			if (this.dblclick.Enabled && this.watch >= 0)
				if (this.anchorIndex == this.watch)
			{
				selectionChanged = true;
				dblclick.Enabled = false;
				this.sel = new int[] {anchorIndex, anchorIndex};
				while(sel[1] < Text.Length)
				{
					sel[1]++;
					if (!char.IsLetterOrDigit(Text[sel[1] - 1]))
						break;
				}
				this.lastSelection[0] = this.sel[0];
				this.lastSelection[1] = this.sel[1];
			}
			this.dblclick.Enabled = true;
			if (this.watch != this.anchorIndex || selectionChanged)
			{
				this.watch = this.anchorIndex;
				this.PrePainter();
				Invalidate();
			}
			base.OnMouseDown(e);
		}
		public override void OnMouseUp(MouseEventArgs e)
		{
			this.isclicked = false;
		}


		/// <summary>
		/// Returns the character index nearest to pixel (x, y) by repeating PrePainter's layout.
		/// "\r" becomes its own token and starts a new line. For "a\rb" the tokens are "a", "\r"
		/// and "b": tokenStart goes 0, then 2 after "a" (the +1 covers the "\r" character), and it
		/// does not advance on the "\r" token itself, so "b" starts at index 2, as in the real
		/// text. If no line matches y, the previous caret index is returned.
		/// </summary>
		private int MousePlace(int x, int y)
		{
			string spacedText = this.text.Replace("\r", " \r ");
			int position = this.watch;
			this.g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));
			Point point = new Point(0, 0);
			string[] tokens = spacedText.Split(new char[]
			{
				' '
			});
			int tokenStart = 0;
			for (int i = 0; i < tokens.Length; i++)
			{
				if (tokens[i] == "\r")
				{
					point.X = 0;
					point.Y += this.lineHeight;
				}
				else
				{
					SizeF tokenSize = this.g.MeasureString(tokens[i], this.Font);
					// A token is hit when y is on its line and x lies between one and a half word
					// spacings left of it and half a word spacing past its end.
					if (y >= point.Y && y <= point.Y + this.lineHeight && x >= point.X - (this.wordSpacing + 1) * 3 / 2 && x <= point.X + tokenSize.Width + (this.wordSpacing + 1) / 2)
					{
						bool found = false;
						for (int j = 0; j <= tokens[i].Length; j++)
						{
							// Scans each character boundary j of the hit token, from 0 to its
							// length, and measures the prefix width. The first boundary within the
							// same tolerance gives the index. If none matches, the token's start
							// is used.
							int offset = (j > 0) ? ((int)this.g.MeasureString(tokens[i].Substring(0, j), this.Font).Width) : 0;
							if (x >= point.X + offset - (this.wordSpacing + 1) * 3 / 2 && x <= point.X + offset + (this.wordSpacing + 1) / 2)
							{
								position = tokenStart + j;
								found = true;
								break;
							}
						}
						if (found)
						{
							break;
						}
						position = tokenStart;
						break;
					}
					else
					{
						// A click on this line but past a token moves the candidate to that
						// token's end. A click beyond the last word therefore lands at the end of
						// the line.
						if (y >= point.Y && y <= point.Y + this.lineHeight)
						{
							position = tokenStart + tokens[i].Length;
						}
						point.X += (int)tokenSize.Width;
						point.X += this.wordSpacing;
						tokenStart += tokens[i].Length + 1;
					}
				}
			}
			return position;
		}
		private string StringModifier(string value)
		{
			// Turns "\r\n" and a lone "\n" into "\r", the only line break the layout code
			// recognizes.
			return value.Replace("\r\n", "\r").Replace("\n", "\r");
		}
		/// <summary>
		/// Applies one command string or literal text to text, watch and sel. DELETE, "\b", BACK
		/// and CUT remove the non-empty selection held in lastSelection. Without a selection,
		/// backspace and delete remove one character and CUT does nothing. UP and DOWN move one
		/// character like LEFT and RIGHT, and HOME and END go to the start and end of the whole
		/// text. Any other string is inserted at the caret, replacing the selection: "abc" with
		/// watch 1 and "X" gives "aXbc" with watch 2.
		/// </summary>
		private void InsertManager(string value)
		{
			value = this.StringModifier(value);
			if (value == "DELETE" || value == "\b" || value == "BACK" || value == "CUT")
			{
				if (this.lastSelection[0] != -1 && this.lastSelection[1] != -1 && this.lastSelection[0] != this.lastSelection[1])
				{
					if (this.Text.Length > 0)
					{
						int length = this.lastSelection[1] - this.lastSelection[0];
						this.watch = ((this.lastSelection[0] >= 0) ? this.lastSelection[0] : 0);
						this.Text = this.Text.Remove(this.watch, length);
					}
				}
				else if (value == "\b" || value == "BACK")
				{
					if (this.Text.Length > 0 && this.watch > 0)
					{
						this.Text = this.Text.Remove(this.watch - 1, 1);
						this.watch--;
					}
				}
				else if (value == "DELETE" && this.Text.Length > 0 && this.watch < this.Text.Length)
				{
					this.Text = this.Text.Remove(this.watch, 1);
				}
			}
			else if (value == "LEFT" || value == "UP")
			{
				if (this.Text.Length > 0 && this.watch > 0)
				{
					this.watch--;
				}
			}
			else if (value == "RIGHT" || value == "DOWN")
			{
				if (this.Text.Length > this.watch)
				{
					this.watch++;
				}
			}
			else if (value == "CLEFT")
			{
				// Control-left steps back one character and then moves to the start of that word.
				if (this.Text.Length > 0 && this.watch > 0)
				{
					this.watch--;
				}
				while (this.watch > 0)
				{
					if (!char.IsLetterOrDigit(this.Text[this.watch - 1]))
					{
						break;
					}
					this.watch--;
				}
			}
			else if (value == "CRIGHT")
			{
				// Control-right steps forward one character and then moves past the next
				// non-letter-or-digit character.
				if (this.Text.Length > this.watch)
				{
					this.watch++;
				}
				while (this.watch < this.Text.Length)
				{
					this.watch++;
					if (!char.IsLetterOrDigit(this.Text[this.watch - 1]))
					{
						break;
					}
				}
			}
			else if (value == "SLEFT")
			{
				// Shift-left extends the selection start to the beginning of the word before the
				// caret. It fills in a missing end by snapping right from the caret, then puts the
				// caret at the start.
				if (this.Text.Length > 0 && this.watch > 0)
				{
					this.watch--;
					this.sel[0] = this.watch;
				}
				if (this.sel[0] == -1)
				{
					this.sel[0] = this.watch;
				}
				while (this.sel[0] > 0)
				{
					if (!char.IsLetterOrDigit(this.Text[this.sel[0] - 1]))
					{
						break;
					}
					this.sel[0]--;
				}
				if (this.sel[1] == -1)
				{
					this.sel[1] = this.watch;
					while (this.sel[1] < this.Text.Length)
					{
						this.sel[1]++;
						if (!char.IsLetterOrDigit(this.Text[this.sel[1] - 1]))
						{
							break;
						}
					}
				}
				this.watch = this.sel[0];
			}
			else if (value == "SRIGHT")
			{
				// Shift-right moves the selection end forward and fills in a missing start by
				// snapping left to the word start. It then extends the end past the next delimiter
				// and puts the caret at the end.
				if (this.Text.Length > this.watch)
				{
					this.watch++;
					this.sel[1] = this.watch;
				}
				if (this.sel[0] == -1)
				{
					this.sel[0] = this.watch;
					while (this.sel[0] > 0)
					{
						if (!char.IsLetterOrDigit(this.Text[this.sel[0] - 1]))
						{
							break;
						}
						this.sel[0]--;
					}
				}
				if (this.sel[1] == -1)
				{
					this.sel[1] = this.sel[0];
				}
				while (this.sel[1] < this.Text.Length)
				{
					this.sel[1]++;
					if (this.sel[1] <= 0 || !char.IsLetterOrDigit(this.Text[this.sel[1] - 1]))
					{
						break;
					}
				}
				this.watch = this.sel[1];
			}
			else if (value == "HOME")
			{
				this.watch = 0;
			}
			else if (value == "END")
			{
				this.watch = this.Text.Length;
			}
			else if (value == "SELECTALL")
			{
				this.sel = new int[]
				{
					0,
					this.Text.Length
				};
			}
			else
			{
				if (this.lastSelection[0] != -1 && this.lastSelection[1] != -1 && this.lastSelection[0] != this.lastSelection[1])
				{
					int removeLength = this.lastSelection[1] - this.lastSelection[0];
					this.Text = this.Text.Remove((this.lastSelection[0] >= 0) ? this.lastSelection[0] : 0, removeLength);
					this.watch = this.lastSelection[0];
				}
				this.Text = this.Text.Insert((this.watch < 0) ? 0 : this.watch, value);
				this.watch += value.Length;
			}
			// Every command makes the caret the new drag anchor. Only the selecting commands keep
			// sel, and lastSelection is synced, so the next delete or insert uses the current
			// range.
			this.anchorIndex = this.watch;
			if (value != "SLEFT" && value != "SRIGHT" && value != "SELECTALL")
			{
				this.sel[0] = (this.sel[1] = -1);
			}
			this.lastSelection[0] = this.sel[0];
			this.lastSelection[1] = this.sel[1];
		}
		private string GetSelectedItems()
		{
			// Returns null when there is no selection, and otherwise the text from sel[0] for
			// sel[1] - sel[0] characters.
			if (this.sel[0] == -1 && this.sel[1] == -1)
			{
				return null;
			}
			return this.text.Substring(this.sel[0], this.sel[1] - this.sel[0]);
		}

		public override void OnCommandSend(string value)
		{
			// Each non-empty command, caret moves included, records a history step after it is
			// applied. An empty string only refreshes the layout and repaints.
			if (value != "")
			{
				this.InsertManager(value);
                this.CreateHistoryStep("");
			}
			this.PrePainter();
			Invalidate();
		}


		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// The layout is built lazily on the first paint if no command or mouse action has
			// built it yet.
			if (this.words == null)
			{
				this.PrePainter();
			}
			this.caretPenIndex = 0;
			for (int i = 0; i < this.words.Length; i++)
			{
				// Selected words are drawn with the selection brushes (background 2, text 3) while
				// the region has focus. The fill covers the word plus a trailing space unless a
				// line break follows it. An empty token is filled one space wide.
				if (this.selected[i] && base.Focused)
				{
					this.caretPenIndex = this.emphasize;
					this.emphasize = 1;
					this.backBrushIndex = 2;
					this.textBrushIndex = 3;
					SizeF spaceSize = e.Graphics.MeasureString(" ", this.Font);
					SizeF wordSize = (this.words[i].Length > 0) ? e.Graphics.MeasureString(this.words[i], this.Font) : spaceSize;
					if (this.words.Length - 1 > i && this.words[i + 1] != "\r")
					{
						wordSize.Width += spaceSize.Width;
					}
					e.Graphics.FillRectangle(this.brush[this.backBrushIndex], e.ClipRectangle.X + this.wordPositions[i].X, e.ClipRectangle.Y + this.wordPositions[i].Y, (int)wordSize.Width, (int)wordSize.Height);
				}
				// Underlined or linked text draws two overlapping underscores just left of each
				// word that does not start at the line's left edge, covering the gap before it.
				if (this.Underline || !string.IsNullOrEmpty(this.Link))
				{
					int underscoreWidth = (int)e.Graphics.MeasureString("_", this.Font).Width;
					if (this.wordPositions[i].X - underscoreWidth >= 0)
					{
						e.Graphics.DrawString("_", this.Font, this.brush[this.textBrushIndex], e.ClipRectangle.X + this.wordPositions[i].X - underscoreWidth, e.ClipRectangle.Y + this.wordPositions[i].Y);
						e.Graphics.DrawString("_", this.Font, this.brush[this.textBrushIndex], e.ClipRectangle.X + this.wordPositions[i].X - underscoreWidth / 2, e.ClipRectangle.Y + this.wordPositions[i].Y);
					}
				}
				// All positions are offsets from the clip rectangle's origin. The brush indices
				// are reset after each word, so selection styling applies to one word at a time.
				e.Graphics.DrawString(this.words[i], this.Font, this.brush[this.textBrushIndex], e.ClipRectangle.X + this.wordPositions[i].X, e.ClipRectangle.Y + this.wordPositions[i].Y);
				this.emphasize = 0;
				this.backBrushIndex = 1;
				this.textBrushIndex = 0;
			}
			// The caret is a vertical line one line high at the position PrePainter computed,
			// drawn only while the region has focus.
			if (this.watch >= 0 && base.Focused)
			{
				if (this.sel[0] != -1 && this.sel[1] != -1)
				{
					this.emphasize = 1;
				}
                e.Graphics.DrawLine(this.pen[this.caretPenIndex], e.ClipRectangle.X + this.cur.X, e.ClipRectangle.Y + this.cur.Y, e.ClipRectangle.X + this.cur.X, e.ClipRectangle.Y + this.cur.Y + this.lineHeight - 1);
			}
		}
        public override void PrePainter()
        {
            // Measures on a separate 1x1-bitmap graphics, so layout can be refreshed outside a
            // paint.
            Graphics graphics = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));
            this.PrePainter(graphics);
        }

        /// <summary>
        /// Lays the words out as MousePlace finds them (one line per "\r"), marks the selected ones, puts the caret
        /// at the character index watch and grows the region to the text.
        /// </summary>
        private void PrePainter(Graphics g)
        {
            this.words = this.text.Replace("\r", " \r ").Split(' ');
            this.wordPositions = new Point[this.words.Length];
            this.selected = new bool[this.words.Length];
            this.cur = Point.Empty;
            int selStart = System.Math.Min(this.sel[0], this.sel[1]), selEnd = System.Math.Max(this.sel[0], this.sel[1]);
            bool caretFound = false;
            int x = 0, y = 0, width = 0, start = 0;
            for (int i = 0; i < this.words.Length; i++)
            {
                this.wordPositions[i] = new Point(x, y);
                if (this.words[i] == "\r")
                {
                    // start has already moved past the "\r", so the break character sits at start
                    // - 1. In "ab\rcd" the break is index 2 and start is 3, and the break is
                    // marked when the selection covers index 2.
                    this.selected[i] = selStart != -1 && selStart < start && start - 1 < selEnd;
                    x = 0;
                    y += this.lineHeight;
                    continue;
                }
                // A word covers [start, start + length) and an empty word counts as one character
                // wide. It is marked when that range overlaps [selStart, selEnd). A missing
                // selection gives selStart -1.
                this.selected[i] = selStart != -1 && selStart < start + System.Math.Max(this.words[i].Length, 1) && start < selEnd;
                // The caret belongs to the first word whose range, end included, contains watch.
                // Its x adds the measured width of the characters before it.
                if (!caretFound && this.watch >= start && this.watch <= start + this.words[i].Length)
                {
                    this.cur = new Point(x + (this.watch > start ? (int)g.MeasureString(this.words[i].Substring(0, this.watch - start), this.Font).Width : 0), y);
                    caretFound = true;
                }
                x += (int)g.MeasureString(this.words[i], this.Font).Width + this.wordSpacing;
                width = System.Math.Max(width, x);
                start += this.words[i].Length + 1;
            }
            // Width is the widest line, which already includes a trailing word spacing, plus one
            // more spacing. Height is the number of lines times lineHeight plus 2. An empty text
            // gives two word spacings by one line plus 2.
            this.Size = new Size(System.Math.Max(width, this.wordSpacing) + this.wordSpacing, y + this.lineHeight + 2);
        }


        public override RegionBase Clone()
        {
            // The copy shares text and formatting, but Init gives it a fresh caret and no
            // selection.
            return new TextRegion(this);
        }
        public override string ToString()
		{
			return this.text;
		}
        public override HistoryStepBase GetHistoryStep()
        {
            return new HistoryStepTextRegion(this);
        }



        /// <summary>
        /// Writes one "p" element. Bold, underline and italic appear only when true, fontName only
        /// when it differs from "Courier New" (case-insensitive), and href only when a link is set.
        /// The text written is the translation for the context's language. The base data follows
        /// after the element is closed.
        /// </summary>
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
            writer.WriteStartElement("p");

            if (this != null)
            {
                if (this.Bold)
                {
                    writer.WriteAttributeString("bold", this.Bold.ToString().ToLower());
                }
                if (this.Underline)
                {
                    writer.WriteAttributeString("underline", this.Underline.ToString().ToLower());
                }
                if (this.Italic)
                {
                    writer.WriteAttributeString("italic", this.Italic.ToString().ToLower());
                }

                if (!string.IsNullOrEmpty(this.FontName) && !this.FontName.Equals("Courier New", StringComparison.CurrentCultureIgnoreCase))
                {
                    writer.WriteAttributeString("fontName", this.FontName);
                }
            }
            if (!string.IsNullOrEmpty(this.Link))
			{
                writer.WriteAttributeString("href", this.Link);
			}
            writer.WriteString(this.GetTranslationValue(parsingContext.Language).ToString());            
            writer.WriteEndElement();

			base.ToXml (writer, parsingContext);
		}
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
            // The text is stored under the "lang" attribute's language, or under the session's
            // current language if it is absent, always in upper case.
            string outputLanguage = reader.GetAttribute("lang");
            if(string.IsNullOrEmpty(outputLanguage))
            {
                outputLanguage = parsingContext.SessionProfile.CurrentLanguage.Abbr;
            }
            outputLanguage = outputLanguage.ToUpper();

			string textWorking = string.Empty;
			string link = string.Empty;
			string fontName = string.Empty;
            bool bold = false;
            bool underline = false;
            bool italic = false;
            bool buildIn = false;

            while (reader.Read())
			{
                reader.MoveToContent();
                // Each "p" element merges its attributes into the running values, so later
                // paragraphs override earlier ones. A new paragraph after non-empty text adds a
                // "\r" line break first. "font-name" takes precedence over "fontName".
                // Convert.ToBoolean throws on values other than true or false.
                if (reader.NodeType == XmlNodeType.Element 
                    && reader.Name == "p")
				{
                    if (!string.IsNullOrEmpty(reader.GetAttribute("bold")))
                    {
                        bold = System.Convert.ToBoolean(reader.GetAttribute("bold"));
                    }
                    if (!string.IsNullOrEmpty(reader.GetAttribute("underline")))
                    {
                        underline = System.Convert.ToBoolean(reader.GetAttribute("underline"));
                    }
                    if (!string.IsNullOrEmpty(reader.GetAttribute("italic")))
                    {
                        italic = System.Convert.ToBoolean(reader.GetAttribute("italic"));
                    }

                    if (!string.IsNullOrEmpty(reader.GetAttribute("font-name")))
                    {
                        fontName = reader.GetAttribute("font-name");
                    }
                    else if (!string.IsNullOrEmpty(reader.GetAttribute("fontName")))
                    {
                        fontName = reader.GetAttribute("fontName");
                    }

                    if (!string.IsNullOrEmpty(reader.GetAttribute("href")))
                    {
                        link = reader.GetAttribute("href");
                    }
                    if (!string.IsNullOrEmpty(reader.GetAttribute("build-in")))
                    {
                        buildIn = System.Convert.ToBoolean(reader.GetAttribute("build-in"));
                    }
                    if(!string.IsNullOrEmpty(textWorking))
                    {
                        textWorking += '\r';
                    }
				}
                else if (reader.NodeType == XmlNodeType.EndElement
                    && (reader.Name == "text"
                    || reader.Name == "description"
                    || reader.Name == "title"))
				{
					break;
                }

                if (reader.NodeType == XmlNodeType.Text)
				{
                    // For build-in paragraphs the text node is parsed as an integer index into the
                    // current language's StringsMathBookContent table.
                    if (buildIn)
                    {
                        textWorking += this.SessionProfile.CurrentLanguage.StringsMathBookContent[System.Convert.ToInt32(reader.Value)];
                    }
                    else
                    {
                        textWorking += reader.Value;
                    }                	
				}
			}
            this.SetTranslationValue(this.StringModifier(textWorking), outputLanguage);            
            
            // The properties go through their setters, so any value that changes records a history
            // step. With no font attribute, FontName becomes the empty string rather than the
            // constructor's default.
            this.FontName = fontName;
			this.Link = link;
			this.Bold = bold;
			this.Underline = underline;
			this.Italic = italic;

			base.FromXml (reader, parsingContext);
		}


        public override CursorType GetCursorType(MouseEventArgs e)
		{
            // Converts the event position to outer coordinates by adding Location and tests
            // strictly inside InnerBounds. Inside, a linked region shows a hand while Ctrl is held
            // and an I-beam otherwise. Outside, the base decides.
            if (e.X + this.Location.X > this.InnerBounds.Left)
            {
                if (e.X + this.Location.X < this.InnerBounds.Right)
                {
                    if (e.Y + this.Location.Y > this.InnerBounds.Top)
                    {
                        if (e.Y + this.Location.Y < this.InnerBounds.Bottom)
                        {
                            if (!string.IsNullOrEmpty(this.Link) && GlobalProfile.IsCtrlKeyPressed)
                            {
                                return CursorType.Hand;
                            }
                            else
                            {
                                return CursorType.IBeam;
                            }
                        }
                    }
                }
            }

			return base.GetCursorType(e);
		}


        public override RegionSelectionStatus GetSelectionStatus()
        {
            // A selection that covers no characters counts as none.
            if (!string.IsNullOrEmpty(GetSelectedItems()))
            {
                return RegionSelectionStatus.Selected;                
            }

            return RegionSelectionStatus.None;
        }

        bool IRegionWithEditableText.TryGetPreviousChar(out char letter)
        {
            // Reports the character just before the caret, if there is one.
            if (this.watch > 0)
            {
                letter = this.Text[this.watch - 1];
                return true;
            }
            letter = '\0';
            return false;
        }

        bool IRegionWithEditableText.SetPreviousChar(char letter)
        {
            if (this.watch > 0)
            {
                // Replaces the character before the caret without changing length or caret. For
                // "abc" with watch 2 and 'X', inserting at 1 gives "aXbc", and removing index 2
                // drops the shifted 'b', giving "aXc".
                this.Text = this.Text.Insert(this.watch - 1, letter.ToString()).Remove(this.watch, 1);
                return true;
            }
            return false;
        }



        #region HistoryStepTextRegion

        /// <summary>
        /// Snapshot of text, formatting, selection and caret used for undo and redo.
        /// </summary>
        private class HistoryStepTextRegion : HistoryStepBase
        {
            public string Text;
            public string FontName;
            public bool Bold;
            public bool Italic;
            public bool Underline;

            public int[] SelectedTextBounds;
            public int CurrentCursorIndex;
            
            
            public HistoryStepTextRegion(TextRegion region): base(region)
            {
                this.Text = region.text;
                this.FontName = region.fontName;
                this.Bold = region.bold;
                this.Italic = region.italic;
                this.Underline = region.underline;

                this.SelectedTextBounds = new int[2];

                // Copies the selection values into a new array, so later changes to sel do not
                // alter the snapshot.
                for (int i = 1; i >= 0; i--)
                {
                    SelectedTextBounds[i] = region.sel[i];
                }
                CurrentCursorIndex = region.watch;
            }           
            
            public override void Apply(RegionBase region)
            {
                TextRegion textRegion = region as TextRegion;
                // Text goes through its setter for line-break normalization and the translation
                // value. Formatting is written to the fields directly, so restoring records no new
                // history steps. Selection values are copied into the region's existing sel array.
                textRegion.Text = this.Text;
                textRegion.fontName = this.FontName;
                textRegion.bold = this.Bold;
                textRegion.italic = this.Italic;
                textRegion.underline = this.Underline;
                for (int i = 1; i >= 0; i--)
                {
                    textRegion.sel[i] = this.SelectedTextBounds[i];
                }
                textRegion.watch = this.CurrentCursorIndex;
                
                base.Apply(region);
            }

            public override bool Equals(object obj)
            {
                TextRegion.HistoryStepTextRegion step = obj as TextRegion.HistoryStepTextRegion;

                // Two steps are equal only if text and all formatting match. Selection and caret
                // are not compared, so a caret move alone does not make a step differ.
                if (step.Text != this.Text || step.FontName != this.FontName 
                    || step.Bold != this.Bold || step.Italic != this.Italic || step.Underline != this.Underline)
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

        #endregion
    }
}
