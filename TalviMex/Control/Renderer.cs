using System;
using System.Drawing;
using System.Resources;
using TalviMex.Math;
using TalviMex.Manager;
using TalviMex.Math.Numeric;

namespace TalviMex.Control {
  /// <summary>
  /// Represents different types of graphs.
  /// </summary>
  public enum RenderType : int {
    /// <summary>
    /// Indicates that the graph must be rendered using lines.
    /// </summary>
    Lines = 1,
    /// <summary>
    /// Indicates that the graph must be rendered using points.
    /// </summary>
    Points = 0
  }

  /// <summary>
  /// Represents different types of plots.
  /// </summary>
  public enum PlotType : int {
    /// <summary>
    /// Indicates that the plot is a plane.
    /// </summary>
    Plot2D,
    /// <summary>
    /// Indicates that the plot is a surface.
    /// </summary>
    Plot3D
  }

  /// <summary>
  /// Represents different types of mouse actions.
  /// </summary>
  public enum MouseEventType : int {
    /// <summary>
    /// Indicates that when the mouse is moved, the surface would be rotated.
    /// </summary>
    Rotate,
    /// <summary>
    /// Indicates that when the mouse is moved, the surface would be scaled.
    /// </summary>
    Scale,
    /// <summary>
    /// Indicates that when the mouse is moved, the surface would be moved.
    /// </summary>
    Scroll
  }

  /// <summary>
  /// Represents a region that renders plots in 2D and 3D.
  /// </summary>
  public class Renderer : RegionEvaluable {
    // Public Data Memebers
    /// <summary>
    /// Defines if the plot is a plane or a surface.
    /// Default is a plane.
    /// </summary>
    public PlotType PType = PlotType.Plot2D;
    /// <summary>
    /// Defines the way the plot is rendered.
    /// Default is with lines.
    /// </summary>
    public RenderType RType = RenderType.Lines;
    /// <summary>
    /// Defines the action taken when an user uses the mouse.
    /// Default is a rotation.
    /// </summary>
    public MouseEventType METype = MouseEventType.Rotate;
    /// <summary>
    /// Represents a 3D matrix with the vertices in the 3D and a list on every matrix.
    /// </summary>
    internal Vertex3D[][,] v3d = null;
    /// <summary>
    /// Represents a 3D matrix with the vertices in the 2D and a list on every matrix.
    /// </summary>
    internal Vertex2D[][] v2d = null;
    /// <summary>
    /// Defines the undeformed position of the screen in x.
    /// </summary>
    public int cnx = 100;
    /// <summary>
    /// Defines the undeformed position of the screen in y.
    /// </summary>
    public int cny = 100;
    /// <summary>
    /// Defines the distance from the viewer to the object.
    /// </summary>
    public int dist = 500;
    /// <summary>
    /// Defines the degrees that was rotated over the x-axis.
    /// </summary>
    public int rotate_x = 0;
    /// <summary>
    /// Defines the degrees that was rotated over the y-axis.
    /// </summary>
    public int rotate_y = 0;
    /// <summary>
    /// Defines the degrees that was rotated over the z-axis.
    /// </summary>
    public int rotate_z = 0;
    /// <summary>
    /// Defines the pixels the object was transposed in the x direction.
    /// </summary>
    public int transpose_x = 0;
    /// <summary>
    /// Defines the pixels the object was transposed in the y direction.
    /// </summary>
    public int transpose_y = 0;
    /// <summary>
    /// Defines the pixels the object was transposed in the z direction.
    /// </summary>
    public int transpose_z = 0;
    /// <summary>
    /// Defines the value the object was scaled in the x direction.
    /// </summary>
    public double scale_x = 1;
    /// <summary>
    /// Defines the value the object was scaled in the y direction.
    /// </summary>
    public double scale_y = 1;
    /// <summary>
    /// Defines the value the object was scaled in the z direction.
    /// </summary>
    public double scale_z = 1;
    /// <summary>
    /// Defines the constant value used to transform the angles into radians.
    /// </summary>
    public double rad = 0.017453292519943295;
    /// <summary>
    /// Defines a 3D Vertex where the end of the x-axis is represented.
    /// </summary>
    internal Vertex3D axisX3D = new Vertex3D(100, 0, 0);
    /// <summary>
    /// Defines a 3D Vertex where the end of the y-axis is represented.
    /// </summary>
    internal Vertex3D axisY3D = new Vertex3D(0, 100, 0);
    /// <summary>
    /// Defines a 3D Vertex where the end of the z-axis is represented.
    /// </summary>
    internal Vertex3D axisZ3D = new Vertex3D(0, 0, 100);

    /// <summary>
    /// Points one unit along each axis, limits_* pixels from the origin. Scale moves them but never
    /// the axis ends, and GridPainting3D takes its tick positions from them.
    /// </summary>
    internal Vertex3D ortX3D;
    internal Vertex3D ortY3D;
    internal Vertex3D ortZ3D;

    internal Vertex3D StartPoint3D = new Vertex3D(0, 0, 0);
    /// <summary>
    /// Defines a 2D Vertex where the end of the x-axis is represented.
    /// </summary>
    internal Vertex2D axisX2D = null;
    /// <summary>
    /// Defines a 2D Vertex where the end of the y-axis is represented.
    /// </summary>
    internal Vertex2D axisY2D = null;

    internal Vertex2D StartPoint2D = new Vertex2D(0, 0);

    /// <summary>
    /// Pixels per plot unit. In 2D, limits_y is the horizontal spacing and limits_x the vertical
    /// one; see Scale.
    /// </summary>
    public double limits_x = 10, limits_y = 10, limits_z = 10;

    // Private Data Members
    private Pen pen_axis;
    private Brush brush_axis;
    private Brush brush_canvas;
    private Font font;
    /// <summary>
    /// Determines if the left mouse button is clicked.
    /// </summary>
    public bool IsClicked = false;

    private Point LastPosition = new Point();
    private Point mouseInitial = new Point();

    private Color color_axis;
    private Color color_plot;
    private Color color_canvas;

    private Pen pen_grid;
    private Brush brush_grid;
    private Font font_grid;

    private int gridSize = 30;
    /// <summary>
    /// Pixel step between grid ticks, left behind by CountIncc or GridPainting3D.
    /// </summary>
    private long lim = 0;

    private Pen[] graphPens;
    private Brush[] graphBrushes;

    /// <summary>
    /// Defines the grid size to paint the scales and the grids
    /// </summary>
    public int GridSize {
      set { gridSize = value; }
    }
    /// <summary>
    /// Defines the color of the axis.
    /// </summary>
    public Color Color_Axis {
      set {
        color_axis = value;
        brush_axis = new SolidBrush(color_axis);
        pen_axis = new Pen(color_axis);
      }
    }
    /// <summary>
    /// Defines the color of the plot.
    /// </summary>
    public Color Color_Plot {
      set { color_plot = value; }
    }
    /// <summary>
    /// Defines the color of the canvas.
    /// </summary>
    public Color Color_Canvas {
      set {
        color_canvas = value;
        brush_canvas = new SolidBrush(color_canvas);
      }
    }
    /// <summary>
    /// Specifies whether to draw grid, applicable for 2D.
    /// </summary>
    public bool DrawGrid { get; set; }
    /// <summary>
    /// Specifies whether to draw axes.
    /// </summary>
    public bool DrawAxes { get; set; }

    // pre-computed members for graphing
    public int _cnx;
    /// <summary>
    /// The underscore fields are the snapshot that painting reads, filled only by Actualize. Vertex
    /// fields are copied by reference, so their positions still follow later Rotate and Transpose
    /// calls.
    /// </summary>
    public int _cny;
    public int _dist;
    public int _rotate_x;
    public int _rotate_y;
    public int _rotate_z;
    public int _transpose_x;
    public int _transpose_y;
    public int _transpose_z;
    public double _scale_x;
    public double _scale_y;
    public double _scale_z;
    internal Vertex3D _axisX3D;
    internal Vertex3D _axisY3D;
    internal Vertex3D _axisZ3D;
    internal Vertex3D _ortX3D;
    internal Vertex3D _ortY3D;
    internal Vertex3D _ortZ3D;
    internal Vertex3D _StartPoint3D;
    internal Vertex2D _axisX2D;
    internal Vertex2D _axisY2D;
    internal Vertex2D _StartPoint2D;
    public double _limits_x;
    public double _limits_y;
    public double _limits_z;
    /// <summary>
    /// Null means that edge has not been fixed. All four must be set for HasLimits to be true.
    /// </summary>
    private double? leftLimit = null;
    private double? topLimit = null;
    private double? rightLimit = null;
    private double? bottomLimit = null;

    /// <summary>
    /// Class constructor for a 2D region.
    /// </summary>
    /// <param name="sessionProfile">The session profile of the worksheet</param>
    public Renderer(SessionProfile sessionProfile)
      : base(sessionProfile) {
      // One plot unit along each axis at the default 10 pixels per unit.
      ortX3D = new Vertex3D(limits_x, 0, 0);
      ortY3D = new Vertex3D(0, limits_y, 0);
      ortZ3D = new Vertex3D(0, 0, limits_z);
      this.Size = new Size(230, 150);
      DrawGrid = true;
      DrawAxes = true;

      Init();
    }
    /// <summary>
    /// Copy constructor for a 2D region.
    /// </summary>
    /// <param name="value">A 2D region object</param>
    public Renderer(Renderer value)
      : base(value) {
      scale_x = value.scale_x;
      scale_y = value.scale_y;
      scale_z = value.scale_z;
      cnx = value.cnx;
      cny = value.cny;
      dist = value.dist;
      rotate_x = value.rotate_x;
      rotate_y = value.rotate_y;
      rotate_z = value.rotate_z;
      transpose_x = value.transpose_x;
      transpose_y = value.transpose_y;
      transpose_z = value.transpose_z;
      PType = value.PType;
      RType = value.RType;
      METype = value.METype;
      // New vertex objects are made, so rotating the copy does not move the source's axes.
      axisX3D = new Vertex3D(value.axisX3D.X, value.axisX3D.Y, value.axisX3D.Z);
      axisY3D = new Vertex3D(value.axisY3D.X, value.axisY3D.Y, value.axisY3D.Z);
      axisZ3D = new Vertex3D(value.axisZ3D.X, value.axisZ3D.Y, value.axisZ3D.Z);
      limits_x = value.limits_x;
      limits_y = value.limits_y;
      limits_z = value.limits_z;
      ortX3D = new Vertex3D(value.ortX3D.X, value.ortX3D.Y, value.ortX3D.Z);
      ortY3D = new Vertex3D(value.ortY3D.X, value.ortY3D.Y, value.ortY3D.Z);
      ortZ3D = new Vertex3D(value.ortZ3D.X, value.ortZ3D.Y, value.ortZ3D.Z);
      // This constructor does not copy v2d or v3d, so the clone starts with no plot data.
      DrawGrid = value.DrawGrid;
      DrawAxes = value.DrawAxes;

      Init();
    }

    /// <summary>
    /// Initialize the class.
    /// </summary>
    private void Init() {
      graphPens = new Pen[] {
        new Pen(Color.Blue),
        new Pen(Color.Red),
        new Pen(Color.Green),
        new Pen(Color.Violet),
        new Pen(Color.SandyBrown),
        new Pen(Color.Brown)
      };
      graphBrushes = new Brush[] {
        new SolidBrush(Color.Blue),
        new SolidBrush(Color.Red),
        new SolidBrush(Color.Green),
        new SolidBrush(Color.Violet),
        new SolidBrush(Color.SandyBrown),
        new SolidBrush(Color.Brown)
      };
      // These setters build the axis pen and brushes, which the grid and marker code use.
      Color_Axis = Color.Black;
      Color_Plot = Color.Black;
      Color_Canvas = Color.White;

      brush_canvas = new SolidBrush(color_canvas);

      font = new Font(Font.Name, 10, FontStyle.Regular);

      rad = 0.017453292519943295;

      StartPoint2D = new Vertex2D(0, 0);
      StartPoint3D = new Vertex3D(0, 0, 0);

      LastPosition = new Point();
      mouseInitial = new Point();
      gridSize = 30;

      pen_grid = new Pen(Color.LightGray);
      brush_grid = new SolidBrush(Color.Gray);
      font_grid = new Font(Font.Name, 8, FontStyle.Regular);

      // Filling the snapshot here means painting never sees unset underscore fields.
      Actualize();
    }
    /// <summary>
    /// Actualizes the variables so that they can be used to compute the graph.
    /// </summary>
    public void Actualize() {
      _cnx = cnx;
      _cny = cny;
      _dist = dist;
      _rotate_x = rotate_x;
      _rotate_y = rotate_y;
      _rotate_z = rotate_z;
      _transpose_x = transpose_x;
      _transpose_y = transpose_y;
      _transpose_z = transpose_z;
      _scale_x = scale_x;
      _scale_y = scale_y;
      _scale_z = scale_z;
      _axisX3D = axisX3D;
      _axisY3D = axisY3D;
      _axisZ3D = axisZ3D;
      _ortX3D = ortX3D;
      _ortY3D = ortY3D;
      _ortZ3D = ortZ3D;
      _StartPoint3D = StartPoint3D;
      _axisX2D = axisX2D;
      _axisY2D = axisY2D;
      _StartPoint2D = StartPoint2D;
      _limits_x = limits_x;
      _limits_y = limits_y;
      _limits_z = limits_z;
    }

    /// <summary>
    /// Calculates the increment distance for the grid.
    /// </summary>
    /// <param name="limits">The limit of the screen that represents (the scale * variable number of pixels)</param>
    /// <returns>The increment distance</returns>
    private double CountIncc(double limits) {
      // Returns the grid step in plot units for a spacing of limits pixels per unit. With gridSize
      // 30 and limits 10, _c = 3 and the result is rounded up to the next power of two, 4, giving
      // 40 px lines. With limits 100, the halving loop stops at 0.5, giving 50 px lines.
      double _c, c;
      // Convert.ToInt64 rounds to nearest, with midpoints going to even, rather than truncating.
      _c = Convert.ToInt64(gridSize / limits);
      if (_c < 1) {
        for (c = 1; Convert.ToInt64(gridSize / limits / c) < 1; c *= 0.5) { }
        _c = c;
      }
      lim = (long)(limits * _c);
      // Integer division, because gridSize is int and lim is long.
      if (gridSize / lim >= 2)
        _c *= gridSize / lim;

      if (_c > 1)
        for (c = 1; c < _c; c *= 2) { }
      else
        c = _c;

      return c;
    }

    bool IsPaintNumberOfScale(long ind) {
      // Only even grid lines get a number, so labels sit on every other line.
      return ind % 2 == 0;
    }

    internal double LeftLimit {
      // Moves the origin so that value lands on the left edge. With limits_y 10 and value -5, the
      // origin ends up 50 px from the left.
      set {
        leftLimit = value;
        Transpose(-StartPoint2D.rx - (int)(limits_y * value), 0, 0);
        Refresh();
      }
    }

    internal double TopLimit {
      set {
        topLimit = value;
        // Same idea vertically, using limits_x because the 2D axes are swapped.
        Transpose(0, StartPoint2D.ry - (int)(limits_x * value), 0);
        Refresh();
      }
    }

    internal double RightLimit {
      // Scaling must come before the shift, because Transpose reads the new limits_y. With width
      // 230, left -5 and right 5, the spacing becomes 23 px per unit, a factor of 2.3 over 10. If
      // right equals left, the factor becomes infinite rather than throwing.
      set {
        rightLimit = value;
        if (leftLimit.HasValue) {
          double x = (this.Size.Width / (rightLimit.Value - leftLimit.Value));
          Scale(1, x / limits_y, 1);
        }
        Transpose(this.Size.Width - StartPoint2D.rx - (int)(limits_y * value), 0, 0);
        Refresh();
        Actualize();
      }
    }

    internal double BottomLimit {
      set {
        bottomLimit = value;
        // With height 150, top 5 and bottom -5, the spacing becomes 15 px per unit.
        if (topLimit.HasValue) {
          double y = (this.Size.Height / (topLimit.Value - bottomLimit.Value));
          Scale(y / limits_x, 1, 1);
        }
        Transpose(0, -(this.Size.Height - StartPoint2D.ry) - (int)(limits_x * value), 0);
        Refresh();
      }
    }
    public bool HasLimits {
      get {
        return (leftLimit.HasValue && topLimit.HasValue && rightLimit.HasValue && bottomLimit.HasValue);
      }
      // false forgets all four limits; a 2D mouse drag does this. true reapplies them in this
      // order because RightLimit needs leftLimit and BottomLimit needs topLimit.
      set {
        if (!value) {
          leftLimit = null;
          rightLimit = null;
          topLimit = null;
          bottomLimit = null;
        } else {
          if (HasLimits) {
            this.LeftLimit = leftLimit.Value;
            this.RightLimit = rightLimit.Value;
            this.TopLimit = topLimit.Value;
            this.BottomLimit = bottomLimit.Value;
          }
        }
      }
    }
    private void PaintHorizontalScale(PaintEventArgs e) {
      double incc = CountIncc(_limits_y);
      // min and max are the first and last grid-line indexes that fall across the visible width.
      long max = (long)((this.Size.Width - _StartPoint2D.X) / (incc * _limits_y));
      long min = (long)(-_StartPoint2D.X / (incc * _limits_y));

      // Labels are lifted one text height so they sit inside the bottom edge.
      long textHeight = (long)e.Graphics.MeasureString("8", font_grid).Height;
      for (long n = min; n <= max; n++) {
        int rx = (int)(n * incc * _limits_y) + _StartPoint2D.rx;
        CustomLineDrawing(e, pen_grid, rx, 0, rx, Size.Height);
        // The last line gets no label, which keeps its text off the right edge.
        if (n != max && IsPaintNumberOfScale(n)) {
          double s = n * incc;
          e.Graphics.DrawString(s.ToString(), font_grid, brush_grid,
                  e.ClipRectangle.X + rx, e.ClipRectangle.Y + Size.Height - (int)textHeight);
        }
      }
    }
    private void PaintVerticalScale(PaintEventArgs e) {
      double incc = CountIncc(_limits_x);
      long max = (long)((this.Size.Height - _StartPoint2D.Y) / (incc * _limits_x));
      long min = (long)(-_StartPoint2D.Y / (incc * _limits_x));

      for (long t = min; t <= max; t++) {
        int ry = (int)(t * incc * _limits_x) + _StartPoint2D.ry;
        CustomLineDrawing(e, pen_grid, 0, ry, Size.Width, ry);
        if (t != max) {
          // Negated because screen y grows downward while plot y grows upward.
          double s = -t * incc;
          e.Graphics.DrawString(s.ToString(), font_grid, brush_grid,
                  e.ClipRectangle.X, e.ClipRectangle.Y + ry);
        }
      }
    }

    private void GridPainting2D(PaintEventArgs e) {
      PaintHorizontalScale(e);
      PaintVerticalScale(e);
    }
    private void GridPainting3D(PaintEventArgs e) {
      // A zero step here would make the tick loop below add 0 forever, so lim falls back to the
      // region height.
      double incc = Convert.ToInt32(gridSize /_limits_x);
      lim = (int)(_limits_x * incc);
      if (lim == 0)
        lim = Size.Height;
      
      // Perspective divisor taken from each unit vertex's depth, matching how far the tick points
      // shrink.
      double cordZX = _ortX3D.Z / _dist + 1;
      double cordZY = _ortY3D.Z / _dist + 1;
      double cordZZ = _ortZ3D.Z / _dist + 1;

      double cordXX = _cnx - _StartPoint3D.rx + _ortX3D.X / cordZX;
      double cordXY = _cnx - _StartPoint3D.rx + _ortY3D.X / cordZY;
      double cordXZ = _cnx - _StartPoint3D.rx + _ortZ3D.X / cordZZ;
      double cordYX = _cny - _StartPoint3D.ry - _ortX3D.Y / cordZX;
      double cordYY = _cny - _StartPoint3D.ry - _ortY3D.Y / cordZY;
      double cordYZ = _cny - _StartPoint3D.ry - _ortZ3D.Y / cordZZ;

      // Ticks run out to the pixel length of the x axis, and the same count is used on all three
      // axes.
      int max = (int)System.Math.Sqrt((_axisX3D.X - _StartPoint3D.X) * (_axisX3D.X - _StartPoint3D.X) +
                                (_axisX3D.Y - _StartPoint3D.Y) * (_axisX3D.Y - _StartPoint3D.Y) +
                                (_axisX3D.Z - _StartPoint3D.Z) * (_axisX3D.Z - _StartPoint3D.Z));

      for (long n = lim; n <= max; n += lim) {
        double a = n * incc / lim;
        e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(cordXX * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYX * a + _StartPoint3D.ry), 2, 2);
        e.Graphics.DrawString(a.ToString(), font_grid, brush_grid,
                e.ClipRectangle.X + Convert.ToInt32(cordXX * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYX * a + _StartPoint3D.ry));

        e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(cordXY * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYY * a + _StartPoint3D.ry), 2, 2);
        e.Graphics.DrawString(a.ToString(), font_grid, brush_grid,
                e.ClipRectangle.X + Convert.ToInt32(cordXY * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYY * a + _StartPoint3D.ry));

        e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(cordXZ * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYZ * a + _StartPoint3D.ry), 2, 2);
        e.Graphics.DrawString(a.ToString(), font_grid, brush_grid,
                e.ClipRectangle.X + Convert.ToInt32(cordXZ * a + _StartPoint3D.rx),
                e.ClipRectangle.Y + Convert.ToInt32(cordYZ * a + _StartPoint3D.ry));
      }
    }

    /// <summary>
    /// Returns the pen with a specified number.
    /// </summary>
    /// <param name="n">The number of the pen</param>
    /// <returns>The pen with the defined number</returns>
    private Pen GetPen(int n) {
      // Colours repeat every six graphs: graph 6 reuses the pen of graph 0.
      return graphPens[n % 6];
    }
    private Brush GetBrush(int n) {
      return graphBrushes[n % 6];
    }

    /// <summary>
    /// The Paint method.
    /// </summary>
    /// <param name="e">The paint event argument</param>
    public override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);

      // Local copies keep the whole paint on the same arrays even if v2d or v3d is replaced
      // meanwhile.
      Vertex2D[][] v2dMatrix = v2d;
      Vertex3D[][,] v3dMatrix = v3d;

      e.Graphics.FillRectangle(brush_canvas, new Rectangle(e.ClipRectangle.X,
              e.ClipRectangle.Y, this.Size.Width, this.Size.Height));

      if (PType == PlotType.Plot3D) {
        // Draw axes

        if (DrawAxes) {

          CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisX3D.rx, _axisX3D.ry);
          e.Graphics.DrawString("x", font, brush_axis, e.ClipRectangle.X + _axisX3D.rx, e.ClipRectangle.Y + _axisX3D.ry);

          CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisY3D.rx, _axisY3D.ry);
          e.Graphics.DrawString("y", font, brush_axis, e.ClipRectangle.X + _axisY3D.rx, e.ClipRectangle.Y + _axisY3D.ry);

          CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisZ3D.rx, _axisZ3D.ry);
          e.Graphics.DrawString("z", font, brush_axis, e.ClipRectangle.X + _axisZ3D.rx, e.ClipRectangle.Y + _axisZ3D.ry);

          e.Graphics.DrawString("0", font, brush_axis, e.ClipRectangle.X + _StartPoint3D.rx, e.ClipRectangle.Y + _StartPoint3D.ry);
        }

        // Draw grid

        if (DrawGrid)
          GridPainting3D(e);

        // Draw 3D graph

        if(v3dMatrix != null)
          if (RType == RenderType.Lines) {
            int n3, i3, j3;
            // Graphs are drawn from the last index down, so graph 0 is painted last and ends up on
            // top.
            for (i3 = v3dMatrix.Length - 1; i3 >= 0; --i3)
              if (v3dMatrix[i3] != null) {
                for (n3 = v3dMatrix[i3].GetLength(0) - 1; n3 >= 0; --n3) {
                  for (j3 = v3dMatrix[i3].GetLength(1) - 1; j3 >= 0; --j3) {
                    // Vertices at or behind the viewer's plane, Z <= -dist, are skipped along with
                    // every edge touching them.
                    if (v3dMatrix[i3][n3, j3] != null && v3dMatrix[i3][n3, j3].Z > -dist) {
                      // Each vertex is joined to its neighbours at n+1 and j+1, which together
                      // form the mesh.
                      if (n3 + 1 < v3dMatrix[i3].GetLength(0) && v3dMatrix[i3][n3 + 1, j3] != null &&
                              v3dMatrix[i3][n3 + 1, j3].Z > -dist)
                        CustomLineDrawing(e, GetPen(i3), v3dMatrix[i3][n3, j3].rx, v3dMatrix[i3][n3, j3].ry,
                                v3dMatrix[i3][n3 + 1, j3].rx, v3dMatrix[i3][n3 + 1, j3].ry);
                      if (j3 + 1 < v3dMatrix[i3].GetLength(1) && v3dMatrix[i3][n3, j3 + 1] != null &&
                              v3dMatrix[i3][n3, j3 + 1].Z > -dist)
                        CustomLineDrawing(e, GetPen(i3), v3dMatrix[i3][n3, j3].rx, v3dMatrix[i3][n3, j3].ry,
                                v3dMatrix[i3][n3, j3 + 1].rx, v3dMatrix[i3][n3, j3 + 1].ry);
                    }
                  }
                }
              }
          } else if (RType == RenderType.Points) {
            int n3, i3, j3;
            for (i3 = v3dMatrix.Length - 1; i3 >= 0; --i3) {
              if (v3dMatrix[i3] != null) {
                for (n3 = v3dMatrix[i3].GetLength(0) - 1; n3 >= 0; --n3) {
                  for (j3 = v3dMatrix[i3].GetLength(1) - 1; j3 >= 0; --j3) {
                    if (v3dMatrix[i3][n3, j3] != null && v3dMatrix[i3][n3, j3].Z > -dist) {
                      e.Graphics.FillEllipse(GetBrush(i3), e.ClipRectangle.X + v3dMatrix[i3][n3, j3].rx - 1, e.ClipRectangle.Y + v3dMatrix[i3][n3, j3].ry - 1, 2, 2);
                    }
                  }
                }
              }
            }
          }
      } else if (PType == PlotType.Plot2D) {
      // 2D Plots

        // Draw grid

        if (DrawGrid)
          GridPainting2D(e);

        // Draw axes

        if (DrawAxes)
        {
          CustomLineDrawing(e, pen_axis, 0, _StartPoint2D.ry, this.Size.Width, _StartPoint2D.ry);
          e.Graphics.DrawString("x", font, brush_axis, e.ClipRectangle.X + this.Size.Width - 12, e.ClipRectangle.Y + _StartPoint2D.ry);

          CustomLineDrawing(e, pen_axis, _StartPoint2D.rx, 0, _StartPoint2D.rx, this.Size.Height);
          e.Graphics.DrawString("y", font, brush_axis, e.ClipRectangle.X + _StartPoint2D.rx, e.ClipRectangle.Y);
        }

        if(v2dMatrix != null)
          if (RType == RenderType.Lines) {
            int n2, i2;
            for (i2 = v2dMatrix.Length - 1; i2 >= 0; --i2) {
              if (v2dMatrix[i2] != null) {
                // Starts at Length-2 because each step draws the segment to n+1; the last entry is
                // never a segment start.
                for (n2 = v2dMatrix[i2].Length - 1 - 1; n2 >= 0; --n2) {
                  if (v2dMatrix[i2][n2] != null) {
                    // Text vertices are drawn as a marker or label and start no segment, although
                    // the previous point still draws a line to them.
                    if (v2dMatrix[i2][n2] is Vertex2DText) {
                      DrawVertex2DText(e, (Vertex2DText)v2dMatrix[i2][n2]);
                      continue;
                    }
                    if (v2dMatrix[i2][n2 + 1] != null)
                      CustomLineDrawing(e, GetPen(i2), v2dMatrix[i2][n2].rx, v2dMatrix[i2][n2].ry,
                              v2dMatrix[i2][n2 + 1].rx, v2dMatrix[i2][n2 + 1].ry);
                  }
                }
                // The loop above never visits the last entry, so a trailing text vertex is drawn
                // here.
                if (v2dMatrix[i2].Length > 0 && v2dMatrix[i2][v2dMatrix[i2].Length - 1] != null &&
                        v2dMatrix[i2][v2dMatrix[i2].Length - 1] is Vertex2DText)
                  DrawVertex2DText(e, (Vertex2DText)v2dMatrix[i2][v2dMatrix[i2].Length - 1]);
              }
            }
          } else if (RType == RenderType.Points) {
            int n2, i2;
            for (i2 = v2dMatrix.Length - 1; i2 >= 0; --i2)
              if (v2dMatrix[i2] != null)
                for (n2 = v2dMatrix[i2].Length - 1; n2 >= 0; --n2)
                  if (v2dMatrix[i2][n2] != null) {
                    // In point mode, a dot is drawn under every vertex, including text ones.
                    e.Graphics.FillEllipse(GetBrush(i2), e.ClipRectangle.X + v2dMatrix[i2][n2].rx - 1,
                            e.ClipRectangle.Y + v2dMatrix[i2][n2].ry - 1, 2, 2);

                    if (v2dMatrix[i2][n2] is Vertex2DText)
                      DrawVertex2DText(e, (Vertex2DText)v2dMatrix[i2][n2]);
                  }
          }
      }
    }
    internal void DrawVertex2DText(PaintEventArgs e, Vertex2DText v) {
      Font fnt;
      // float.MinValue means no size was given, and Color.Empty means the axis colour is used.
      if (v.FontHeight != float.MinValue)
        fnt = new Font(font.Name, v.FontHeight, font.Style);
      else
        fnt = font;
      Brush br;
      if (v.TextColor != Color.Empty)
        br = new SolidBrush(v.TextColor);
      else
        br = brush_axis;
      Pen p;
      if (v.TextColor != Color.Empty)
        p = new Pen(v.TextColor);
      else
        p = pen_axis;

      // Markers scale against a 10-point font: at 20 points f is 2, so "o" is drawn 12 px wide.
      float f = fnt.Size / 10;
      switch (v.Text) {
        case "o":
          e.Graphics.DrawEllipse(p, e.ClipRectangle.X + v.rx - (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(3 * f), (int)(6 * f), (int)(6 * f));
          break;
        case "x":
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx - (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(3 * f), e.ClipRectangle.X + v.rx + (int)(3 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f));
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx - (int)(3 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f), e.ClipRectangle.X + v.rx + (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(3 * f));
          break;
        case "*":
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx + (int)(0 * f), e.ClipRectangle.Y + v.ry - (int)(3 * f), e.ClipRectangle.X + v.rx + (int)(2 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f));
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx + (int)(2 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f), e.ClipRectangle.X + v.rx - (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(1 * f));
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx - (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(1 * f), e.ClipRectangle.X + v.rx + (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(1 * f));
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx + (int)(3 * f), e.ClipRectangle.Y + v.ry - (int)(1 * f), e.ClipRectangle.X + v.rx - (int)(2 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f));
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx - (int)(2 * f), e.ClipRectangle.Y + v.ry + (int)(3 * f), e.ClipRectangle.X + v.rx + (int)(0 * f), e.ClipRectangle.Y + v.ry - (int)(3 * f));
          break;
        case ".":
          e.Graphics.FillEllipse(br, e.ClipRectangle.X + v.rx - (int)(2 * f), e.ClipRectangle.Y + v.ry - (int)(2 * f), (int)(4 * f), (int)(4 * f));
          break;
        case "+":
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx - (int)(4 * f), e.ClipRectangle.Y + v.ry, e.ClipRectangle.X + v.rx + (int)(4 * f), e.ClipRectangle.Y + v.ry);
          e.Graphics.DrawLine(p, e.ClipRectangle.X + v.rx, e.ClipRectangle.Y + v.ry - (int)(4 * f), e.ClipRectangle.X + v.rx, e.ClipRectangle.Y + v.ry + (int)(4 * f));
          break;
        default:
          // Any text that is not one of the marker symbols is drawn as a plain string.
          e.Graphics.DrawString(v.Text, fnt, br, e.ClipRectangle.X + v.rx, e.ClipRectangle.Y + v.ry);
          break;
      }
    }

    /// <summary>
    /// The OnMouseDown method.
    /// </summary>
    /// <param name="e">The mouse event arguments</param>
    public override void OnMouseDown(MouseEventArgs e) {
      IsClicked = true;

      LastPosition = new Point(e.X, e.Y);
      mouseInitial = new Point(e.X, e.Y);

      base.OnMouseDown(e);
    }
    /// <summary>
    /// The OnMouseMove method.
    /// </summary>
    /// <param name="e">The mouse event arguments</param>
    public override void OnMouseMove(MouseEventArgs e) {
      if (IsClicked) {
        if (PType == PlotType.Plot3D) {
          if (METype == MouseEventType.Rotate) {
            // Pixel movement is used directly as degrees: a 10 px drag upward rotates 10 degrees
            // about x.
            Rotate(LastPosition.Y - e.Y, LastPosition.X - e.X, 0);
          } else if (METype == MouseEventType.Scale || e.Button == MouseButtons.Right) {
            if (LastPosition.Y - e.Y > 0)
              Scale(1.1, 1.1, 1.1);
            else
              Scale(0.9, 0.9, 0.9);
          } else if (METype == MouseEventType.Scroll)
            Transpose(-(LastPosition.X - e.X), LastPosition.Y - e.Y, 0);
        } else if (PType == PlotType.Plot2D) {
          // Dragging in 2D drops any fixed edge limits.
          HasLimits = false;
          // In 2D, Rotate mode pans the same way Scroll does.
          if (METype == MouseEventType.Scroll || METype == MouseEventType.Rotate) {
            Transpose(-(LastPosition.X - e.X), LastPosition.Y - e.Y, 0);
          } else if (METype == MouseEventType.Scale) {
            if (LastPosition.Y - e.Y > 0)
              Scale(1.1, 1.1, 0);
            else
              Scale(0.9, 0.9, 0);

            Actualize();
          }
          // Marks the region for recalculation, as Resize does.
          InDate = false;
        }

        LastPosition = new Point(e.X, e.Y);

        // Screen coordinates must be recomputed after the model moves and before the repaint.
        Refresh();
        this.Invalidate();
      }

      base.OnMouseMove(e);
    }
    /// <summary>
    /// The OnMouseUp method.
    /// </summary>
    /// <param name="e">The mouse event arguments</param>
    public override void OnMouseUp(MouseEventArgs e) {
      IsClicked = false;

      base.OnMouseUp(e);
    }

    /// <summary>
    /// The Resize method.
    /// </summary>
    protected override void Resize() {
      // Make sure that we get re-calculated.
      InDate = false;
      base.Resize();
    }

    /// <summary>
    /// Rotates the plot in 3D.
    /// </summary>
    /// <param name="_a">Degrees to rotate over the x-axis</param>
    /// <param name="_b">Degrees to rotate over the y-axis</param>
    /// <param name="_c">Degrees to rotate over the z-axis</param>
    public void Rotate(int _a, int _b, int _c) {

      // The totals accumulate, but the vertices are turned only by this call's delta.
      rotate_x += _a;
      rotate_y += _b;
      rotate_z += _c;

      double computed_rad;
      double cos_x, sin_x, cos_y, sin_y, cos_z, sin_z;
      computed_rad = _a * rad;
      sin_x = System.Math.Sin(computed_rad);
      cos_x = System.Math.Cos(computed_rad);
      computed_rad = _b * rad;
      sin_y = System.Math.Sin(computed_rad);
      cos_y = System.Math.Cos(computed_rad);
      computed_rad = _c * rad;
      sin_z = System.Math.Sin(computed_rad);
      cos_z = System.Math.Cos(computed_rad);

      if (v3d != null)
        for (int z = v3d.Length - 1; z >= 0; --z)
          if (v3d[z] != null)
            for (int x = v3d[z].GetLength(0) - 1; x >= 0; --x)
              for (int y = v3d[z].GetLength(1) - 1; y >= 0; --y)
                if (v3d[z][x, y] != null)
                  v3d[z][x, y].Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);

      // Vertices turn about StartPoint3D, which itself is not rotated.
      axisX3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);
      axisY3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);
      axisZ3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);

      ortX3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);
      ortY3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);
      ortZ3D.Rotate(sin_x, cos_x, sin_y, cos_y, sin_z, cos_z, StartPoint3D);
    }

    /// <summary>
    /// Scales the plot in 3D.
    /// </summary>
    /// <param name="_a">The scale value to apply to the x-axis</param>
    /// <param name="_b">The scale value to apply to the y-axis</param>
    /// <param name="_c">The scale value to apply to the z-axis</param>
    public void Scale(double _a, double _b, double _c) {

      scale_x *= _a;
      scale_y *= _b;
      scale_z *= _c;

      limits_x *= _a;
      limits_y *= _b;
      limits_z *= _c;

      if (PType == PlotType.Plot3D) {
        if(v3d != null)
          for (int z = v3d.Length - 1; z >= 0; --z)
            if (v3d[z] != null)
              for (int x = v3d[z].GetLength(0) - 1; x >= 0; --x)
                for (int y = v3d[z].GetLength(1) - 1; y >= 0; --y)
                  if (v3d[z][x, y] != null)
                    v3d[z][x, y].Scale(_a, _b, _c, StartPoint3D);
        // Axis end points are not scaled, so the axes keep their length while the tick spacing
        // changes.
        ortX3D.Scale(_a, _b, _c, StartPoint3D);
        ortY3D.Scale(_a, _b, _c, StartPoint3D);
        ortZ3D.Scale(_a, _b, _c, StartPoint3D);
      } else if (PType == PlotType.Plot2D) {
        if(v2d != null)
          for (int z = v2d.Length - 1; z >= 0; --z)
            if (v2d[z] != null)
              for (int x = v2d[z].Length - 1; x >= 0; --x)
                if (v2d[z][x] != null)
                  v2d[z][x].Scale(_b, _a, StartPoint2D);
      }
    }
    /// <summary>
    /// Same as Scale, but it applies to the given arrays instead of v2d and v3d. The scale and
    /// limits fields change once, however many arrays are passed.
    /// </summary>
    internal void Scale(double _a, double _b, double _c, Vertex2D[][][] v2ds, Vertex3D[][][,] v3ds) {

      scale_x *= _a;
      scale_y *= _b;
      scale_z *= _c;

      limits_x *= _a;
      limits_y *= _b;
      limits_z *= _c;

      if (PType == PlotType.Plot3D) {
        for (int z = 0; z < v3ds.Length; z++)
          if (v3ds[z] != null)
            for (int x = v3ds[z].Length - 1; x >= 0; --x)
              if(v3ds[z][x] != null)
                for (int y = v3ds[z][x].GetLength(0) - 1; y >= 0; --y)
                  for (int ij = v3ds[z][x].GetLength(1) - 1; ij >= 0; --ij)
                    if (v3ds[z][x][y, ij] != null)
                      v3ds[z][x][y, ij].Scale(_a, _b, _c, StartPoint3D);
        ortX3D.Scale(_a, _b, _c, StartPoint3D);
        ortY3D.Scale(_a, _b, _c, StartPoint3D);
        ortZ3D.Scale(_a, _b, _c, StartPoint3D);
      } else if (PType == PlotType.Plot2D) {
        for (int z = 0; z < v2ds.Length; z++)
          if (v2ds[z] != null)
            for (int x = v2ds[z].Length - 1; x >= 0; --x)
              if (v2ds[z][x] != null)
                for (int ij = v2ds[z][x].Length - 1; ij >= 0; --ij)
                  if (v2ds[z][x][ij] != null)
                    v2ds[z][x][ij].Scale(_b, _a, StartPoint2D);
      }
    }

    /// <summary>
    /// Transposes the plot in 3D.
    /// </summary>
    /// <param name="_a">The value to transpose on the x-axis</param>
    /// <param name="_b">The value to transpose on the y-axis</param>
    /// <param name="_c">The value to transpose on the z-axis</param>
    public void Transpose(int _a, int _b, int _c) {

      transpose_x += _a;
      transpose_y += _b;
      transpose_z += _c;

      if (PType == PlotType.Plot3D) {
        if (v3d != null)
          for (int z = v3d.Length - 1; z >= 0; --z)
            if (v3d[z] != null)
              for (int x = v3d[z].GetLength(0) - 1; x >= 0; --x)
                for (int y = v3d[z].GetLength(1) - 1; y >= 0; --y)
                  if (v3d[z][x, y] != null)
                    v3d[z][x, y].Transpose(_a, _b, _c);
        axisX3D.Transpose(_a, _b, _c);
        axisY3D.Transpose(_a, _b, _c);
        axisZ3D.Transpose(_a, _b, _c);
        ortX3D.Transpose(_a, _b, _c);
        ortY3D.Transpose(_a, _b, _c);
        ortZ3D.Transpose(_a, _b, _c);
        // The pivot moves with the plot, so later Rotate and Scale calls still turn about the
        // shifted origin.
        StartPoint3D.Transpose(_a, _b, _c);
      } else if (PType == PlotType.Plot2D) {
        if (v2d != null)
          for (int z = v2d.Length - 1; z >= 0; --z)
            if (v2d[z] != null)
              for (int x = v2d[z].Length - 1; x >= 0; --x)
                if (v2d[z][x] != null)
                  v2d[z][x].Transpose(_a, _b);
        axisX2D.Transpose(_a, _b);
        axisY2D.Transpose(_a, _b);
        StartPoint2D.Transpose(_a, _b);
      }
    }
    /// <summary>
    /// Refreshes the graph.
    /// </summary>
    public void Refresh() {

      // Recomputes screen rx and ry from the model coordinates using the live cnx, cny and dist,
      // not the snapshot.
      if (PType == PlotType.Plot3D) {
        if (v3d != null)
          for (int z = v3d.Length - 1; z >= 0; --z)
            if (v3d[z] != null)
              for (int x = v3d[z].GetLength(0) - 1; x >= 0; --x)
                for (int y = v3d[z].GetLength(1) - 1; y >= 0; --y)
                  if (v3d[z][x, y] != null)
                    v3d[z][x, y].Perspective(cnx, cny, dist);
        axisX3D.Perspective(cnx, cny, dist);
        axisY3D.Perspective(cnx, cny, dist);
        axisZ3D.Perspective(cnx, cny, dist);
        ortX3D.Perspective(cnx, cny, dist);
        ortY3D.Perspective(cnx, cny, dist);
        ortZ3D.Perspective(cnx, cny, dist);
        StartPoint3D.Perspective(cnx, cny, dist);
      } else if (PType == PlotType.Plot2D) {
        if (v2d != null)
          for (int z = v2d.Length - 1; z >= 0; --z)
            if (v2d[z] != null)
              for (int x = v2d[z].Length - 1; x >= 0; --x)
                if (v2d[z][x] != null)
                  v2d[z][x].Perspective(cnx, cny);
        axisX2D.Perspective(cnx, cny);
        axisY2D.Perspective(cnx, cny);
        StartPoint2D.Perspective(cnx, cny);
      }
    }

    public override RegionBase Clone() {
      return new Renderer(this);
    }
  }
}
