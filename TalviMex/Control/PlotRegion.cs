/*
 * Turns the region's math terms into 2D or 3D vertex arrays and hands them to the canvas `canv`
 * for drawing. `OnEvaluation` is the entry point. It registers the plot variables, rebuilds the
 * view, and calls `FunctionLoader2D` or `FunctionLoader3D`, which split a `sys` expression into
 * its items and send each one either to a matrix reader or to a sampler. When
 * `currentAnimationStep` names a qualifying `mat` definition, one frame is computed per item with
 * `t` bound to it, and the shared static timer steps through the frames via `ShowNextStep`. The
 * saved view (rotate, scale, transpose) lives in private fields, is pushed into the canvas by
 * `Reset(false)`, and round-trips through `ToXml` and `FromXml`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using Expression = TalviMex.Math.Numeric.Expression;

namespace TalviMex.Control
{
	public class PlotRegion : RegionHolder<Renderer>
	{
		#region Properties
		/// <summary>
		/// Screen-scaled length of one 3D unit. Every 3D coordinate is multiplied by it, and
		/// `Reset` uses it for axis lengths and viewing distance.
		/// </summary>
		private int UnitLength = 0;
		/// <summary>
		/// Half-extent of the 3D sampling grid in units. With (7, 7), x and y both run from -7 to
		/// 7.
		/// </summary>
		private Point Accuracy = Point.Empty;
		
		// XML
		internal bool DrawGrid { get { return canv.DrawGrid; } set { canv.DrawGrid = value; RefreshCanvas(); } }
		/// <summary>
		/// Like `DrawGrid`, this forwards to the canvas and redraws at once, so assigning it from
		/// `FromXml` repaints immediately.
		/// </summary>
		internal bool DrawAxes { get { return canv.DrawAxes; } set { canv.DrawAxes = value; RefreshCanvas(); } }
		/// <summary>
		/// Saved view. `OnEvaluation` captures it from the canvas, `Reset(false)` writes it back,
		/// the copy constructor duplicates it and `FromXml` loads it. Rotation and translation are
		/// whole numbers.
		/// </summary>
		private int rotate_x = 0, rotate_y = 0, rotate_z = 0, transpose_x = 0, transpose_y = 0, transpose_z = 0;

		private double scale_x = 1, scale_y = 1, scale_z = 1;
		/// <summary>
		/// When true, the saved view fields are reapplied to the canvas on the next evaluation. The
		/// copy constructor, `FromXml` and the capture in `OnEvaluation` set it; applying the view
		/// and the `PLOT5` command clear it.
		/// </summary>
		private bool prefs = false;

		/// <summary>
		/// 0 means the animation loops with no stop check. Otherwise playback stops after frames ×
		/// |Repeat| steps shown. With -1 the first frame is shown once more after stopping; any
		/// other nonzero value just stops.
		/// </summary>
		internal int Repeat { get; set; }
		
		/// <summary>
		/// Frames per second. With the 10 ms tick, 20 fps advances a frame every 1000 / 10 / 20 = 5
		/// ticks.
		/// </summary>
		internal int frameRate = 20;
		
		// Animator
		internal string currentAnimationStep = null;
		/// <summary>
		/// Rebuilt on every evaluation: names of definitions whose result is a `mat` call with more
		/// than one item and last item "1", the same test used to start an animation.
		/// </summary>
		internal List<string> possibleSteps = new List<string>();

		internal PlotType PType { get { return canv.PType; } set { canv.PType = value; } }
		RenderType RType { get { return canv.RType; } set { canv.RType = value; } }
		#endregion
		
		#region Ctor
		public PlotRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			// `Init` must run after the base constructor has created the canvas, because it writes
			// straight into `canv`.
			this.Init();
		}
		
		/// <summary>
		/// Copies the saved view and animation settings. `Init` then calls `Reset(false)`, which
		/// pushes these copied values into the new canvas. `prefs` is set so the next evaluation
		/// reapplies them.
		/// </summary>
		public PlotRegion(PlotRegion value) : base(value)
		{
			this.prefs = true;
			rotate_x = value.rotate_x; rotate_y = value.rotate_y; rotate_z = value.rotate_z;
			transpose_x = value.transpose_x; transpose_y = value.transpose_y; transpose_z = value.transpose_z;
			scale_x = value.scale_x; scale_y = value.scale_y; scale_z = value.scale_z;
			frameRate = value.frameRate;
			Repeat = value.Repeat;
			currentAnimationStep = value.currentAnimationStep;
			this.Init();
		}
		#endregion

		/// <summary>
		/// Gives the region empty frame arrays, restarts the shared timer at 10 ms, sets default
		/// geometry and rendering, and applies the saved view. It runs on every construction, so
		/// every instance re-enables the one static timer.
		/// </summary>
		private void Init()
		{
			// Empty arrays rather than null, because `CheckVertexIndex`, `animaTimer_Tick` and
			// `OnMouseWheelAction` read `.Length` without a null check.
			this.vertexes2D = new Vertex2D[0][][];
			this.vertexes3D = new Vertex3D[0][][,];
			PlotRegion.animaTimer.Interval = 10.0;
			PlotRegion.animaTimer.Enabled = true;
			
			this.UnitLength = GlobalProfile.ScreenFactorAccept(10);
			this.Accuracy = new Point(7, 7);
			
			this.canv.GridSize = GlobalProfile.ScreenFactorAccept(25);

			this.canv.METype = MouseEventType.Rotate;
			this.canv.RType = RenderType.Lines;
			this.canv.Color_Plot = Color.Blue;
			this.Reset(false);
			this.canv.Refresh();
		}

		/// <summary>
		/// Index of the frame currently shown. It is -1 before the first step, and
		/// `CheckVertexIndex` wraps it into range.
		/// </summary>
		internal int vertexIndex = -1;
		/// <summary>
		/// One element per animation frame. Each frame holds the curves of that frame, and a 3D
		/// curve is a two-dimensional grid of vertices.
		/// </summary>
		internal Vertex2D[][][] vertexes2D = null;
		internal Vertex3D[][][,] vertexes3D = null;
		/// <summary>
		/// Number of steps shown since the animator was subscribed, compared against frames ×
		/// |Repeat| to end playback.
		/// </summary>
		internal int realSteps;
		/// <summary>
		/// With `vertexIndex` at -1, as `OnEvaluation` leaves it, the step count starts at 0. The
		/// flag prevents attaching the handler twice, which would double the playback speed.
		/// </summary>
		internal void SubscribeAnimator()
		{
			realSteps = vertexIndex + 1;
			if(!animatorSubscribed)
			{
				animatorSubscribed = true;
				PlotRegion.animaTimer.Tick += new TickEventHandler(this.animaTimer_Tick);
			}
		}
		
		internal void UnsubscribeAnimator()
		{
			if(animatorSubscribed)
			{
				PlotRegion.animaTimer.Tick -= new TickEventHandler(this.animaTimer_Tick);
				animatorSubscribed = false;
			}
		}
		
		bool animatorSubscribed = false;

		/// <summary>
		/// One timer shared by all plot regions. Each subscribed region receives every tick and
		/// throttles on its own `frameRate`.
		/// </summary>
		internal static Timer animaTimer = new Timer();
		internal static int animaStep = 0;
		/// <summary>
		/// Drops the subscription once the region is no longer `Evaluable`. Otherwise it skips
		/// ticks that fall between frames, ends playback after the configured repeats, and advances
		/// one frame.
		/// </summary>
		private void animaTimer_Tick(object sender, EventArgs e)
		{
			if(!Evaluable)
			{
				UnsubscribeAnimator();
				return;
			}
			// Advances only when `animaStep` is a multiple of ticks-per-frame. For example, 1000 /
			// 10 / 20 = 5, so only every fifth step value passes.
			if((animaStep % (1000.0 / animaTimer.Interval / this.frameRate)) != 0)
				return;
			// This `if` has no braces, so the end-of-playback test below runs only when `Repeat`
			// is nonzero. `Repeat` 0 never stops.
			if(this.Repeat != 0)
			if(realSteps >= System.Math.Max(this.vertexes2D.Length, this.vertexes3D.Length) * System.Math.Abs(this.Repeat))
			{
				realSteps = 0;
				vertexIndex = -1;
				UnsubscribeAnimator();
				if(this.Repeat != -1)
					return;
			}
			ShowNextStep(true);
		}

		/// <summary>
		/// Moves the index one frame forward or back and wraps it through `CheckVertexIndex`. If
		/// that frame slot is null (not filled by the loaders), it restores the old index and keeps
		/// the current picture. Otherwise it gives the frame to the canvas, redraws, and counts the
		/// step.
		/// </summary>
		internal void ShowNextStep(bool forward)
		{
			var previousIndex = vertexIndex;
			vertexIndex += forward ? 1 : -1;
			// Returns false when there are no frames, so Alt+arrow does nothing on a plot that is
			// not animated.
			if(!CheckVertexIndex())
				return;
			if(this.PType == PlotType.Plot2D)
			{
				if(this.vertexes2D[vertexIndex] == null)
				{
					vertexIndex = previousIndex;
					return;
				}
				canv.v2d = this.vertexes2D[vertexIndex];
			}
			else if(this.PType == PlotType.Plot3D)
			{
				if(this.vertexes3D[vertexIndex] == null)
				{
					vertexIndex = previousIndex;
					return;
				}
				canv.v3d = this.vertexes3D[vertexIndex];
			}
			this.RefreshCanvas();
			realSteps++;
		}
		
		#region IDisposable Members
		public override void Dispose()
		{
			// The timer is static, so without this detach it would keep calling the handler of a
			// disposed region.
			PlotRegion.animaTimer.Tick -= new TickEventHandler(this.animaTimer_Tick);
			
			base.Dispose();
		}
		#endregion

		#region RegionBase Members
		/// <summary>
		/// Called after any change to the picture or the view, so the canvas recomputes and
		/// repaints.
		/// </summary>
		internal void RefreshCanvas()
		{
			this.canv.Refresh();
			this.canv.Actualize();			
			this.canv.Invalidate();
		}
		
		/// <summary>
		/// Commands have the form "PLOTn|value". The exact strings "PLOT3|0" and "PLOT3|1" are
		/// tested before the generic "PLOT3" prefix, so they only switch the plot type and reset
		/// the view without re-evaluating. Any other PLOT3 value also requests evaluation. A "PLOT"
		/// command matching no branch is dropped, not passed to the base.
		/// </summary>
		public override void OnCommandSend(string value)
		{
			if (value.StartsWith("PLOT"))
			{
				if (value == "PLOT3|0")
				{
					this.canv.PType = PlotType.Plot2D;
					this.Reset(false);
					this.RefreshCanvas();
				}
				else if (value == "PLOT3|1")
				{
					this.canv.PType = PlotType.Plot3D;
					this.Reset(false);
					// Default 3D orientation, the same rotation `OnEvaluation` applies when there
					// is no saved view.
					this.canv.Rotate(-100, 10, -2);
					this.RefreshCanvas();
				}
				else if (value.StartsWith("PLOT1"))
				{
					// The text after the first '|' is parsed as an integer and cast to
					// `RenderType`.
					this.canv.RType = (RenderType)Convert.ToInt32(value.Split(new char[] { '|' })[1]);
					this.canv.Refresh(); this.canv.Invalidate();
				}
				else if (value.StartsWith("PLOT2"))
				{
					this.canv.METype = (MouseEventType)Convert.ToInt32(value.Split(new char[] { '|' })[1]);
					this.canv.Refresh();
				}
				else if (value.StartsWith("PLOT3"))
				{
					var type = Convert.ToInt32(value.Split(new char[] { '|' })[1]);

					this.canv.PType = (PlotType)type;
					this.RequestEvaluation(false);
				}
				else if (value.StartsWith("PLOT5"))
				{
					// Discards the saved view and zeroes the canvas view, so the next evaluation
					// captures the default view.
					prefs = false;
					Reset(true);
					this.RequestEvaluation(false);
				}
			}
			else
			{
				base.OnCommandSend(value);
			}
		}
		#endregion
		
		#region Methods
		#region Matrix definer
		/// <summary>
		/// Reads matrix rows as points; the result is one curve. It reuses `newTn` when the caller
		/// already evaluated it. Two columns give an (x, y) point per row, and a NaN in either
		/// throws `Errors.Size`. With three or more columns, only rows whose third cell is text
		/// become labels; other rows stay null. Any other width leaves the curve null. Apart from
		/// `GeneralException`, failures are swallowed and whatever was filled is returned.
		/// </summary>
		private Vertex2D[][] Calculate2DPointsMat(Entry newIMG, TNumber newTn, Store store,
		                                          int Width, int Height, double dx, double dy, double startX, double startY)
		{
			Vertex2D[][] res = new Vertex2D[1][];

			try
			{
				TMatrix matrix;
				if (newTn != null)
				{
					matrix = (TMatrix)newTn;
				}
				else
				{
					matrix = (TMatrix)Decision.NumericCalculation(newIMG, store);
				}
				res[0] = new Vertex2D[matrix.unit.GetLength(0)];
				if (matrix.unit.GetLength(1) == 2)
				{
					for (int i = matrix.unit.GetLength(0) - 1; i >= 0; i--)
					{
						double d = matrix.unit[i, 0].obj.ToDouble(), d1 = matrix.unit[i, 1].obj.ToDouble();
						if (double.IsNaN(d) || double.IsNaN(d1))
							throw new GeneralException(Errors.Size);
						// Maps a value to canvas coordinates offset by -Width. With startX -10, dx
						// 0.05 and Width 400, x = 0 becomes 200 - 400 = -200.
						res[0][i] = new Vertex2D(((d - startX) / dx) - Width, ((d1 - startY) / dy) - Height);
					}
				}
				else if (matrix.unit.GetLength(1) >= 3)
				{
					for (int i = matrix.unit.GetLength(0) - 1; i >= 0; i--)
					{
						if (matrix.unit[i, 2].obj is TDouble && ((TDouble)matrix.unit[i, 2].obj).isText)
						{
							Vertex2DText t = new Vertex2DText(((matrix.unit[i, 0].obj.ToDouble() - startX) / dx) - Width, 
							                                  ((matrix.unit[i, 1].obj.ToDouble() - startY) / dy) - Height, ((TDouble)matrix.unit[i, 2].obj).Text);
							// A fourth column sets the font height, where values below 1 become
							// `float.MinValue`. A fifth column sets the colour, given as a colour
							// name or as an integer ARGB value.
							if (matrix.unit.GetLength(1) >= 4)
							{
								t.FontHeight = (float)matrix.unit[i, 3].obj.ToDouble();
								if (t.FontHeight < 1)
									t.FontHeight = float.MinValue;
							}
							if (matrix.unit.GetLength(1) >= 5)
							{
								Color c;
								if (matrix.unit[i, 4].obj is TDouble && ((TDouble)matrix.unit[i, 4].obj).isText)
								{
									c = GlobalProfile.GetColorByName(((TDouble)matrix.unit[i, 4].obj).Text);
								}
								else
								{
									c = Color.FromArgb((int)matrix.unit[i, 4].obj.ToDouble());
								}
								t.TextColor = c;
							}
							res[0][i]  = t;
						}
					}
				}
				else
				{
					res[0] = null;
				}
			}
			catch (GeneralException) { throw; }
			catch
			{
			}

			return res;
		}
		#endregion

		#region discrete values
		/// <summary>
		/// Samples the expression at Width + 1 x positions, starting at `startX` in steps of `dx`.
		/// It returns one curve per component; a null entry marks a gap in the curve.
		/// </summary>
		private Vertex2D[][] Calculate2DPoints(Entry newIMG, TNumber tempResult, Store store,
		                                       int Width, int Height, double dx, double dy, double startX, double startY)
		{
			Vertex2D[][] res;
			double x = startX;
			double y;
			int dots;
			int mCount = 1;

			try
			{
				// Finds out how many curves there are. A `TSystem` result gives one curve per
				// component. If evaluation throws (typically because x is free), the count is
				// guessed from the expression: `sys` items minus 2, or 2 for ± and ∓.
				if (tempResult == null)
					tempResult = Expression.Calculate(newIMG, store);
				if (tempResult.obj is TSystem)
				{
					mCount = ((TSystem)tempResult.obj).matrix.Length;
				}
			}
			catch
			{
				if (newIMG.Type == TermType.Function && newIMG.Text == Functions.Sys)
					mCount = newIMG.Items.Length - 2;
				else if (newIMG.Type == TermType.Operator)
					if (newIMG.Text == "±" || newIMG.Text == "∓")
					mCount = 2;
			}

			double[] valX = new double[mCount];
			double[] valY = new double[mCount];
			double[] valPY = new double[mCount];

			res = new Vertex2D[mCount][];
			for (int i = mCount - 1; i >= 0; i--)
			{
				res[i] = new Vertex2D[Width + 1];
			}

			// Temporary definition of x, updated at each sample. It is removed in `finally`, so
			// the store returns to its earlier size even on an early return or an exception.
			int idEP = store.AppendDefinition("x", new Term[0], new Entry("x"));
			try 
			{
				for (dots = 0; dots <= Width; dots++)
				{
					string value = MathMethods.LongNumber(x);
					store.UpdateAt(idEP, new Entry(value));

					y = Double.NaN;
					try
					{
						tempResult = Decision.NumericCalculation(newIMG, store);

						for (int vCount = mCount - 1; vCount >= 0; vCount--)
						{
							if (mCount == 1)
								y = (tempResult.obj).ToDouble();
							else
								y = ((TSystem)tempResult.obj).matrix[vCount].obj.ToDouble();
							
							valX[vCount] = ((x - startX) / dx) - Width;

							valY[vCount] = ((y - startY) / dy) - Height;

							// Blanks a point whose y jumps more than Height pixels from the
							// previous sample, so lines are not drawn across discontinuities such
							// as tan(x). After a NaN the comparison is false, so the next point is
							// kept.
							if (dots != 0 && System.Math.Abs(valY[vCount]-valPY[vCount]) > Height)
								valY[vCount] = double.NaN;
 
							// Non-finite values and values outside the Int16 range become gaps.
							if (double.IsNaN(valY[vCount]) || double.IsInfinity(valY[vCount]) || valY[vCount] > Int16.MaxValue || valY[vCount] < Int16.MinValue)
							{
								res[vCount][dots] = null;
							}
							else
							{
								res[vCount][dots] = new Vertex2D(valX[vCount], valY[vCount]);
							}
							valPY[vCount] = valY[vCount];
						}
					}
					catch (EmptyPlaceholderException e)
					{
						// An empty placeholder aborts the whole plot: the error is shown and null
						// is returned.
						this.ShowError(e, new Term("#", TermType.Operand, 0));
						return null;
					}
					catch (Exception e)
					{
						// `PlotException` decides whether to abort. If not, this sample stays null
						// and sampling goes on.
						if (PlotException(e, false))
							return null;
					}
					x += dx;
				}
			}
			finally
			{
				store.RemoveAt(idEP);
			}
			return res;
		}
		#endregion

		#region Calculators
		/// <summary>
		/// Derives the visible x and y range from the canvas size, the pixels-per-unit limits and
		/// the pan, and clears the error text. It simplifies the terms, splits a `sys` into items,
		/// and collects the curves of each item. It returns null if the worker is stopped or there
		/// are no terms.
		/// </summary>
		private Vertex2D[][] FunctionLoader2D(Store store)
		{
			if (WorkingThread.Verify(true) == WorkingThreadState.Stopped)
				return null;
			
			int Width = canv.Size.Width;
			int Height = canv.Size.Height;
			// The x range comes from `limits_y` and the y range from `limits_x`. With Width 400
			// and `limits_y` 20, x spans -10 to 10, or 0.05 units per pixel.
			double startX = -(double)Width / (canv.limits_y * 2);
			double endX = Width / (canv.limits_y * 2);
			double startY = -(double)Height / (canv.limits_x * 2);
			double endY = Height / (canv.limits_x * 2);
			double unitsPerPixelX = ((endX - startX) / Width);
			double unitsPerPixelY = ((endY - startY) / Height);

			// Shifts the range by the pan in pixels. With a `transpose_x` of 40 at 0.05 units per
			// pixel, x spans -12 to 8.
			startX -= canv.transpose_x * unitsPerPixelX;
			endX -= canv.transpose_x * unitsPerPixelX;
			startY -= canv.transpose_y * unitsPerPixelY;
			endY -= canv.transpose_y * unitsPerPixelY;

			double dx = (endX - startX) / Width;
			double dy = (endY - startY) / Height;

			// Writes the limits back from the final span. A translation does not change the span,
			// so the values stay the same up to rounding.
			canv.limits_x = Height / (endY - startY);
			canv.limits_y = Width / (endX - startX);

			ErrorText = "";
			
			if (math.Terms.Length < 1)
				return null;
			Entry newIMG = Entry.CreateMeta(math.Terms);
			
			// Simplification runs with symbolic optimisation. The previous mode is restored in
			// `finally`, and any failure keeps the entry as it was.
			OptimizationType savedOptimizationType = store.Optimization;
			store.Optimization = OptimizationType.Symbolic;
			try
			{
				newIMG = Decision.Preprocessing(newIMG, store);
				try
				{
					newIMG = Entry.Create(Expression.Calculate(newIMG, store).obj.ToTerms());
				}
				catch {}
			}
			catch {}
			finally
			{
				store.Optimization = savedOptimizationType;
			}

			int mCount = 0;
			Entry[] items = null;
			// For a `sys` call, only the first `Items.Length - 2` items are plotted.
			if (newIMG.Text == Functions.Sys && newIMG.Type == TermType.Function)
			{
				items = newIMG.Items;
				mCount = items.Length - 2;
			}
			else
			{
				items = new Entry[] {newIMG};
				mCount = items.Length;
			}

			List<Vertex2D[]>res = new List<Vertex2D[]>();
			for (int vCount = 0; vCount < mCount; vCount++)
			{
				WorkingThread.Verify(true);
				TNumber tempResult = null;
				try
				{
					tempResult = Expression.Calculate(items[vCount], store);
				}
				catch
				{
				}
				
				// `&&` binds tighter than `||`: the matrix path is taken if the item evaluated to
				// a matrix, or if it is written as a `mat` call.
				if (tempResult != null && tempResult.obj is TMatrix || (items[vCount].Text == Functions.Mat && items[vCount].Type == TermType.Function))
				{
					res.AddRange(Calculate2DPointsMat(items[vCount], tempResult, store, Width, Height, dx, dy, startX, startY));
				}
				else
				{
					res.AddRange(Calculate2DPoints(items[vCount], tempResult, store, Width, Height, dx, dy, startX, startY));
				}
			}
			return res.ToArray();
		}
		#endregion
		
		#region Matrix definer
		/// <summary>
		/// Reads matrix rows as 3D points in an n×1 grid (one curve), scaled by `UnitLength`. Three
		/// columns give (x, y, z); two columns give (x, y, 0). Any other width returns null, and
		/// evaluation errors are swallowed.
		/// </summary>
		private Vertex3D[][,] Calculate3DPointsMat(Entry newIMG, Store store)
		{
			Vertex3D[][,] res = new Vertex3D[1][,];

			try
			{
				TMatrix matrix = (TMatrix)Decision.NumericCalculation(newIMG, store);
				res[0] = new Vertex3D[matrix.unit.GetLength(0), 1];
				if (matrix.unit.GetLength(1) == 3)
				{
					for (int i = matrix.unit.GetLength(0) - 1; i >= 0; i--)
					{
						res[0][i, 0] = new Vertex3D(matrix.unit[i, 0].obj.ToDouble() * UnitLength, matrix.unit[i, 1].obj.ToDouble() * UnitLength, matrix.unit[i, 2].obj.ToDouble() * UnitLength);
					}
				}
				else if (matrix.unit.GetLength(1) == 2)
				{
					for (int i = matrix.unit.GetLength(0) - 1; i >= 0; i--)
					{
						res[0][i, 0] = new Vertex3D(matrix.unit[i, 0].obj.ToDouble() * UnitLength, matrix.unit[i, 1].obj.ToDouble() * UnitLength, 0.0);
					}
				}
				else
				{
					res = null;
				}
			}
			catch
			{
			}

			return res;
		}
		#endregion

		#region discrete values
		/// <summary>
		/// Evaluates z over an x-y grid from -Accuracy to +Accuracy with step `f` (0.5 on
		/// smartphones, 1 elsewhere). With Accuracy 7, that is 15×15 points at f = 1 and 29×29 at f
		/// = 0.5. One grid is built per `sys` component, and non-finite z values become gaps.
		/// </summary>
		private Vertex3D[][,] Calculate3DPoints(Entry newIMG, Store store)
		{
			Vertex3D[][,] res;
			double f = (GlobalProfile.Platform == PlatformType.Smartphone ? 0.5 : 1);
			TNumber temp;
			int mCount = 1;

			try
			{
				temp = Expression.Calculate(newIMG, store);
				if (temp.obj is TSystem)
				{
					mCount = ((TSystem)temp.obj).matrix.Length;
				}
			}
			catch (Exception e)
			{
				// Unlike the 2D sampler, an undefined symbol other than the x or y operand aborts
				// here, before any grid is allocated.
				if (PlotException(e, true))
					return null;
				if (newIMG.Type == TermType.Function && newIMG.Text == Functions.Sys)
					mCount = newIMG.Items.Length - 2;
				else if (newIMG.Type == TermType.Operator)
					if (newIMG.Text == "±" || newIMG.Text == "∓")
					mCount = 2;
			}

			res = new Vertex3D[mCount][,];
			for (int i = mCount - 1; i >= 0; i--)
			{
				res[i] = new Vertex3D[(int)(Accuracy.X * 2 / f) + 1, (int)(Accuracy.Y * 2 / f) + 1];
			}
			
			// These x and y definitions are not removed here. `OnEvaluation` trims the store back
			// to its earlier count in its `finally`.
			int idEPx = store.AddDefinition("x", new Entry("x"));
			int idEPy = store.AddDefinition("y", new Entry("y"));

			double dotsRel_x = -Accuracy.X;
			int dots_x = 0;

			while (dotsRel_x <= Accuracy.X)
			{
				string s = MathMethods.LongNumber(dotsRel_x);
				store.UpdateAt(idEPx, new Entry(s));

				double dotsRel_y = -Accuracy.Y;
				int dots_y = 0;

				while (dotsRel_y <= Accuracy.Y)
				{
					string s1 = MathMethods.LongNumber(dotsRel_y);
					store.UpdateAt(idEPy, new Entry(s1));

					double val_z = Double.NaN;
					try
					{
						temp = Decision.NumericCalculation(new Entry(newIMG), store);
						
						for (int vCount = mCount - 1; vCount >= 0; vCount--)
						{
							if (mCount == 1)
								val_z = temp.obj.ToDouble();
							else
								val_z = ((TSystem)(temp.obj)).matrix[vCount].obj.ToDouble();								

							if (double.IsNaN(val_z) || double.IsInfinity(val_z))
							{
								res[vCount][dots_x, dots_y] = null;
							}
							else
							{
								res[vCount][dots_x, dots_y] = new Vertex3D(
									dotsRel_x * UnitLength,
									dotsRel_y * UnitLength,
									val_z * UnitLength
								);
							}
						}
					}
					catch (EmptyPlaceholderException e)
					{
						this.ShowError(e, e.Element);
						return null;
					}
					catch (Exception e)
					{
						if (PlotException(e, true))
							return null;
					}
					dotsRel_y += f;
					dots_y++;
				}
				dotsRel_x += f;
				dots_x++;
			}
			return res;
		}
		#endregion

		#region Calculators
		/// <summary>
		/// Tries to simplify the terms symbolically. It splits a `sys` or `line` call into its
		/// first `Items.Length - 2` items, and reads each item as a matrix (for `mat` calls) or
		/// samples it on a grid. The range is fixed by `Accuracy`, not by the canvas.
		/// </summary>
		private Vertex3D[][,] FunctionLoader3D(Store store)
		{
			if (WorkingThread.Verify(true) == WorkingThreadState.Stopped)
				return null;
			ErrorText = "";
			
			if (math.Terms.Length < 1)
				return null;
			Entry newIMG = Entry.Create(math.Terms);

			try
			{
				newIMG = Decision.SymbolicCalculation(newIMG, store).ToEntry();
			}
			catch { }

			int mCount = 0;
			Entry[] items = null;
			if ((newIMG.Text == Functions.Sys || newIMG.Text == Functions.Line) && newIMG.Type == TermType.Function)
			{
				items = newIMG.Items;
				mCount = items.Length - 2;
			}
			else
			{
				items = new Entry[] {newIMG};
				mCount = items.Length;
			}

			List<Vertex3D[,]> res = new List<Vertex3D[,]>();
			for (int vCount = 0; vCount < mCount; vCount++)
			{
				WorkingThread.Verify(true);
				if (items[vCount].Text == Functions.Mat && items[vCount].Type == TermType.Function)
				{
					res.AddRange(Calculate3DPointsMat(items[vCount], store));
				}
				else
				{
					res.AddRange(Calculate3DPoints(items[vCount], store));
				}
			}
			return res.ToArray();
		}
		#endregion

		#region Error handle
		/// <summary>
		/// Returns true only after showing an error for a `NotDefinedException`. An undefined x
		/// operand (or y in 3D) returns false, because those symbols are plot variables.
		/// </summary>
		private bool PlotException(Exception e, bool is3D)
		{
			if (e is NotDefinedException)
			{
				NotDefinedException ndE = e as NotDefinedException;
				// This `if` has no braces. An x or y that is not an operand falls through and is
				// reported as an error.
				if (ndE.Element.Text == "x" || (is3D && ndE.Element.Text == "y"))
				if (ndE.Element.Type == TermType.Operand)
				{
					return false;
				}
				this.ShowError(e, ndE.Element);
				return true;
			}
			else
				return false;
		}
		#endregion
		#region Misc
		/// <summary>
		/// `full` zeroes the canvas view; otherwise the saved fields are applied. It then rebuilds
		/// the geometry for the current `PType`, so `PType` must be set before calling it.
		/// </summary>
		internal void Reset(bool full)
		{
			if (full)
			{
				canv.transpose_x = 0; canv.transpose_y = 0; canv.transpose_z = 0;
				canv.scale_x = 1; canv.scale_y = 1; canv.scale_z = 1;
				canv.rotate_x = 0; canv.rotate_y = 0; canv.rotate_z = 0;
			}
			else
			{
				canv.transpose_x = transpose_x; canv.transpose_y = transpose_y; canv.transpose_z = transpose_z;
				canv.scale_x = scale_x; canv.scale_y = scale_y; canv.scale_z = scale_z;
				canv.rotate_x = rotate_x; canv.rotate_y = rotate_y; canv.rotate_z = rotate_z;
			}
			if (canv.PType == PlotType.Plot3D)
			{
				canv.limits_x = GlobalProfile.ScreenFactorAccept(10);
				canv.limits_y = GlobalProfile.ScreenFactorAccept(10);
				canv.limits_z = GlobalProfile.ScreenFactorAccept(10);
				canv.cnx = canv.Size.Width / 2;
				canv.cny = canv.Size.Height / 2;
				// The 3D axes are one unit longer than the sampling range. The z axis length also
				// uses `Accuracy.X`.
				canv.dist = 50 * UnitLength;
				canv.axisX3D = new Vertex3D((Accuracy.X + 1) * UnitLength, 0, 0);
				canv.axisY3D = new Vertex3D(0, (Accuracy.Y + 1) * UnitLength, 0);
				canv.axisZ3D = new Vertex3D(0, 0, (Accuracy.X + 1) * UnitLength);
				canv.ortX3D = new Vertex3D(UnitLength, 0, 0);
				canv.ortY3D = new Vertex3D(0, UnitLength, 0);
				canv.ortZ3D = new Vertex3D(0, 0, UnitLength);
				canv.StartPoint3D = new Vertex3D(0, 0, 0);
			}
			else if (canv.PType == PlotType.Plot2D)
			{
				// 2D scale follows the aspect ratio. For 800×400, pn = 2 / 1.66 ≈ 1.205, so the
				// limits are about 12.05.
				double pn = ((double)canv.Size.Width / (double)canv.Size.Height) / 1.66;
				canv.limits_x = 10 * pn;
				canv.limits_y = 10 * pn;
				canv.cnx = canv.Size.Width;
				canv.cny = 0;
				canv.axisX2D = new Vertex2D(0, 0);
				canv.axisY2D = new Vertex2D(0, 0);
				canv.StartPoint2D = new Vertex2D(-canv.Size.Width / 2, -canv.Size.Height / 2);
			}
		}

		/// <summary>
		/// Re-centres the canvas exactly as `Reset` does for the current plot type, without
		/// changing zoom or pan.
		/// </summary>
		protected override void OnSizeChanged(MouseEventArgs e)
		{
			if (canv.PType == PlotType.Plot3D)
			{
				canv.cnx = canv.Size.Width / 2;
				canv.cny = canv.Size.Height / 2;
			}
			else if (canv.PType == PlotType.Plot2D)
			{
				canv.cnx = canv.Size.Width;
				canv.cny = 0;
			}
			canv.Refresh();
		}
		
		/// <summary>
		/// In 2D the wheel always zooms. In 3D it zooms only when neither Shift nor Ctrl is held.
		/// Shift freezes the x scale and Ctrl the y scale, and z always follows the step (1.1 in,
		/// 0.9 out).
		/// </summary>
		protected override void OnMouseWheelAction(MouseEventArgs e, int delta)
		{
			if (!(GlobalProfile.IsShiftKeyPressed || GlobalProfile.IsCtrlKeyPressed) || PType == PlotType.Plot2D)
			{
				double val = delta > 0 ? 1.1 : 0.9;
				double val1, val2;
				if (GlobalProfile.IsShiftKeyPressed)
					val1 = 1;
				else
					val1 = val;
				if (GlobalProfile.IsCtrlKeyPressed)
					val2 = 1;
				else
					val2 = val;
				if (vertexes2D.Length == 0 && vertexes3D.Length == 0)
				{
					canv.Scale(val1, val2, val);
				}
				else
				{
					// When frames exist, they are passed along so the canvas can rescale them too.
					canv.Scale(val1, val2, val, vertexes2D, vertexes3D);
				}
				canv.Actualize();
				// 2D re-evaluates because zooming changes the sampled x range.
				if (PType == PlotType.Plot2D)
					RequestEvaluation(false);
				RefreshCanvas();
			}
		}
		
		/// <summary>
		/// Wraps the frame index both ways. With 3 frames, 3 becomes 0 and -1 becomes 2. Returns
		/// false when there are no frames.
		/// </summary>
		private bool CheckVertexIndex()
		{
			int c = System.Math.Max(this.vertexes2D.Length, this.vertexes3D.Length);
			if (c == 0)
				return false;
			if (vertexIndex >= c)
				vertexIndex = 0;
			if (vertexIndex < 0)
				vertexIndex = c - 1;
			return true;
		}
		#endregion
		#region RegionHolder<Renderer> Members		
		
		public override void OnKeyDown(KeyEventArgs e)
		{
			// Ctrl is masked out, so Alt+Right and Ctrl+Alt+Right both step forward. The base
			// handler still runs afterwards.
			if(e.Alt && (e.KeyData & ~(Keys.Alt | Keys.Control)) == Keys.Right)
			{
				ShowNextStep(true);
				e.Handled = true;
			}
			else if(e.Alt && (e.KeyData & ~(Keys.Alt | Keys.Control)) == Keys.Left)
			{
				ShowNextStep(false);
				e.Handled = true;
			}
			base.OnKeyDown(e);
		}

		public override RegionBase Clone()
		{
			return new PlotRegion(this);
		}

		public override string ToString()
		{
			if (math.Terms != null && math.Terms.Length > 0)
			{
				return TermsConverter.ToString(math.Terms);
			}
			else
				return base.ToString();
		}

		/// <summary>
		/// Collects the names of animation candidates. It saves the current view unless a saved
		/// view is pending and the region has focus, then registers the plot variables as
		/// terminators. Next it resets the canvas, reapplies any saved view, and computes either
		/// animation frames or a single static plot.
		/// </summary>
		public override void OnEvaluation(Store store)
		{
			store.Optimization = OptimizationType.None;

			possibleSteps.Clear();
			for (int i = 0; i < store.Count; i++)
			{
				if (store[i].Result.Items.Length > 1 && store[i].Result.Items[store[i].Result.Items.Length - 1].Text == "1" && store[i].Result.Text == Functions.Mat && store[i].Result.Type == TermType.Function)
					possibleSteps.Add(store[i].Name);
			}
			if(currentAnimationStep == null)
				currentAnimationStep = string.Empty;
				
			// This capture must come before `Reset(true)` below, which zeroes the canvas view;
			// otherwise the user's view would be lost.
			if (!prefs || !Focused)
			{
				rotate_x = canv.rotate_x; rotate_y = canv.rotate_y; rotate_z = canv.rotate_z;
				scale_x = canv.scale_x; scale_y = canv.scale_y; scale_z = canv.scale_z;
				transpose_x = canv.transpose_x; transpose_y = canv.transpose_y; transpose_z = canv.transpose_z;
				prefs = true;
			}
			if (this.PType == PlotType.Plot2D)
			{
				store.AddTerminator(new Term("x", TermType.Operand, 0));
			}
			else
			{
				store.AddTerminator(new Term("x", TermType.Operand, 0));
				store.AddTerminator(new Term("y", TermType.Operand, 0));
			}

			if(!string.IsNullOrEmpty(this.currentAnimationStep))
			{
				store.AddTerminator(new Term("t", TermType.Operand, 0));
			}

			this.Reset(true);
			realSteps = 0;
			store.FractionsTypeNumeric = FractionsType.Decimal;
			if (PType == PlotType.Plot3D)
			{
				if (this.prefs)
				{
					// The saved view is applied once and then `prefs` is cleared, so later
					// evaluations keep the user's interactive changes.
					canv.Scale(scale_x, scale_y, scale_z);
					canv.Transpose(transpose_x, transpose_y, transpose_z);
					canv.Rotate(rotate_x, rotate_y, rotate_z);
					prefs = false;
				}
				else
					canv.Rotate(-100, 10, -2);


				// Anything the loaders add to the store, such as the grid's x and y, is removed in
				// `finally`.
				int count = store.Count;
				try
				{
					int index;
					if (store.Contains(new Entry(currentAnimationStep), out index))
					{
						var d = store[index];
						// Only a `mat` call with last item "1" animates. It gives `Items.Length -
						// 2` frames, each computed with t bound to the next item. This branch
						// returns early, so the refresh and the base evaluation below are skipped
						// for animations.
						if (d.Result.Items.Length > 1 && d.Result.Items[d.Result.Items.Length - 1].Text == "1" && d.Result.Text == Functions.Mat && d.Result.Type == TermType.Function)
						{
							var items = d.Result.Items;
							vertexes3D = new Vertex3D[items.Length - 2][][,];
							vertexIndex = -1;
							
							SubscribeAnimator();
							var idEP = store.AddDefinition("t", null);
							for(var i = 0; i < vertexes3D.Length; i++)
							{
								WorkingThread.Verify(true);
								store.UpdateAt(idEP, items[i]);
								vertexes3D[i] = FunctionLoader3D(store);
							}
							store.RemoveAt(idEP);
							return;
						}
					}
					else
					{
						vertexes3D = new Vertex3D[0][][,];
						canv.v3d = FunctionLoader3D(store);
					}
				}
				catch (ThreadAbortException)
				{
					this.ShowError(new GeneralException(Errors.Break), Term.Empty);
				}
				catch (InterruptCalculationException)
				{
					this.ShowError(new GeneralException(Errors.Break), Term.Empty);
				}
				catch (MathException e)
				{
					this.ShowError(e, e.Element);
				}
				catch
				{
					canv.v2d = null; canv.v3d = null;
				}
				finally
				{
					if(count < store.Count)
						store.RemoveRange(count, store.Count - count);
				}
			}

			if (PType == PlotType.Plot2D)
			{
				// When the canvas already has limits, the saved 2D view is not reapplied and
				// `prefs` stays set.
				if (canv.HasLimits)
				{
					canv.HasLimits = true;
				}
				else
				{
					if (this.prefs)
					{
						canv.Transpose(transpose_x, transpose_y, transpose_z);
						canv.Scale(scale_x, scale_y, scale_z);
						prefs = false;
					}
				}

				int count = store.Count;
				try
				{
					int index;
					if (store.Contains(new Entry(currentAnimationStep), out index))
					{
						var d = store[index];
						if (d.Result.Items.Length > 1 && d.Result.Items[d.Result.Items.Length - 1].Text == "1" && d.Result.Text == Functions.Mat && d.Result.Type == TermType.Function)
						{
							var items = d.Result.Items;
							// Same frame construction as in 3D, with one 2D frame per item.
							this.vertexes2D = new Vertex2D[items.Length - 2][][];
							vertexIndex = -1;
							
							SubscribeAnimator();
							var idEP = store.AddDefinition("t", null);
							for(var i = 0; i < vertexes2D.Length; i++)
							{
								WorkingThread.Verify(true);
								store.UpdateAt(idEP, items[i]);
								vertexes2D[i] = FunctionLoader2D(store);
							}
							store.RemoveAt(idEP);
							return;
						}
					}
					else
					{
						vertexes2D = new Vertex2D[0][][];
						canv.v2d = FunctionLoader2D(store);
					}
				}
				catch (ThreadAbortException)
				{
					canv.v2d = null;
					canv.v3d = null;
					this.ShowError(new GeneralException(Errors.Break), Term.Empty);
				}
				catch (InterruptCalculationException)
				{
					canv.v2d = null;
					canv.v3d = null;
					this.ShowError(new GeneralException(Errors.Break), Term.Empty);
				}
				catch (MathException e)
				{
					canv.v2d = null;
					canv.v3d = null;
					this.ShowError(e, e.Element);
				}
				catch
				{
					canv.v2d = null; canv.v3d = null;
				}
				finally
				{
					if(count < store.Count)
						store.RemoveRange(count, store.Count - count);
				}
			}

			this.RefreshCanvas();
			
			base.OnEvaluation(store);
		}
		#endregion

		/// <summary>
		/// Grid and axes attributes are written only when false; `FromXml` treats a missing one as
		/// true. Numbers have the system decimal symbol replaced by the standard one. Animation
		/// settings are written only when a step is set, and `repeat` only when nonzero.
		/// </summary>
		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			if (!DrawGrid)
				writer.WriteAttributeString("grid", DrawGrid.ToString().ToLower());

			if (!DrawAxes)
				writer.WriteAttributeString("axes", DrawAxes.ToString().ToLower());

			switch (PType)
			{
				case PlotType.Plot2D:
					writer.WriteAttributeString("type", "2d");
					break;
				case PlotType.Plot3D:
					writer.WriteAttributeString("type", "3d");
					break;
			}


			switch (RType)
			{
				case RenderType.Points:
					writer.WriteAttributeString("render", "points");
					break;
				case RenderType.Lines:
					writer.WriteAttributeString("render", "lines");
					break;
			}

			writer.WriteAttributeString("scale_x", canv.scale_x.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("scale_y", canv.scale_y.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("scale_z", canv.scale_z.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));

			writer.WriteAttributeString("rotate_x", canv.rotate_x.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("rotate_y", canv.rotate_y.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("rotate_z", canv.rotate_z.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));

			writer.WriteAttributeString("transpose_x", canv.transpose_x.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("transpose_y", canv.transpose_y.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			writer.WriteAttributeString("transpose_z", canv.transpose_z.ToString().Replace(GlobalProfile.DecimalSymbolSystem, GlobalProfile.DecimalSymbolStandard));
			
			if(currentAnimationStep != null && currentAnimationStep.Length > 0)
			{
				writer.WriteAttributeString("animate", currentAnimationStep);
				writer.WriteAttributeString("frameRate", frameRate.ToString());
				if(Repeat != 0)
				{
					writer.WriteAttributeString("repeat", Repeat.ToString());
				}
			}

			base.ToXml(writer, parsingContext);
		}

		/// <summary>
		/// A missing grid, axes, frameRate or repeat attribute keeps its default or current value.
		/// Type and render default to 2D and points when missing or unrecognised. Numbers are read
		/// back by turning ',' and the standard decimal symbol into the system one before `Convert`
		/// parses them.
		/// </summary>
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			string grid = reader.GetAttribute("grid");
			if (string.IsNullOrEmpty(grid))
				grid = "true";
			string axes = reader.GetAttribute("axes");
			if (string.IsNullOrEmpty(axes))
				axes = "true";

			string frameRate = reader.GetAttribute("frameRate");
			if(string.IsNullOrEmpty(frameRate))
				frameRate = this.frameRate.ToString();
			string repeat = reader.GetAttribute("repeat");
			if(string.IsNullOrEmpty(repeat))
				repeat = this.Repeat.ToString();

			PlotType type = PlotType.Plot2D;
			RenderType render = RenderType.Points;

			switch (reader.GetAttribute("type"))
			{
				case "2d":
					type = PlotType.Plot2D;
					break;
				case "3d":
					type = PlotType.Plot3D;
					break;
			}

			switch (reader.GetAttribute("render"))
			{
				case "points":
					render = RenderType.Points;
					break;
				case "lines":
					render = RenderType.Lines;
					break;
			}

			scale_x = Convert.ToDouble(reader.GetAttribute("scale_x").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
			// A scale_x of 0 is treated as no saved view: scale_x becomes 1 and the remaining
			// scale, rotate and transpose values keep their current values.
			if (scale_x == 0)
				scale_x = 1;
			else
			{
				scale_y = Convert.ToDouble(reader.GetAttribute("scale_y").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
				scale_z = Convert.ToDouble(reader.GetAttribute("scale_z").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));

				rotate_x = Convert.ToInt32(reader.GetAttribute("rotate_x").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
				rotate_y = Convert.ToInt32(reader.GetAttribute("rotate_y").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
				rotate_z = Convert.ToInt32(reader.GetAttribute("rotate_z").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));

				transpose_x = Convert.ToInt32(reader.GetAttribute("transpose_x").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
				transpose_y = Convert.ToInt32(reader.GetAttribute("transpose_y").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
				transpose_z = Convert.ToInt32(reader.GetAttribute("transpose_z").Replace(',', GlobalProfile.DecimalSymbolSystem).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem));
			}

			this.currentAnimationStep = reader.GetAttribute("animate");
			
			DrawGrid = Convert.ToBoolean(grid);
			DrawAxes = Convert.ToBoolean(axes);
			this.frameRate = Convert.ToInt32(frameRate);
			this.Repeat = Convert.ToInt32(repeat);
			RType = render;
			// `PType` is assigned before `Reset(false)` because `Reset` picks its geometry by the
			// canvas plot type.
			PType = type;

			math.Focused = false;
			// Marks the loaded view as pending, so the next evaluation reapplies it after its full
			// reset.
			prefs = true;
			Reset(false);
			this.RefreshCanvas();
			base.FromXml(reader, parsingContext);
		}
		#endregion
	}
}
