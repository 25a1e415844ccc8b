using System.Drawing;

namespace TalviMex.Control
{
	/// <summary>
	/// A 2D plot point drawn as a text or a marker (o x * . +).
	/// </summary>
	internal class Vertex2DText : Vertex2D
	{
		public string Text;
		/// <summary>
		/// FontHeight and TextColor keep these defaults until a caller sets them.
		/// </summary>
		public float FontHeight = float.MinValue;
		public Color TextColor = Color.Empty;

		public Vertex2DText(double x, double y, string text) : base(x, y)
		{
			Text = text;
		}
	}
}
