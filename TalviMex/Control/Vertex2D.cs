/*
 * A 2D point that can be scaled about an anchor or shifted, then mapped to integer screen pixels
 * rx, ry.
 */
namespace TalviMex.Control
{
	internal class Vertex2D
	{
		public double X = 0;
		public double Y = 0;

		public int rx = 0;
		public int ry = 0;

		public Vertex2D(double x, double y)
		{
			X = x;
			Y = y;
		}

		public void Scale(double sx, double sy, Vertex2D a)
		{
			X = a.X + (X - a.X) * sx;
			Y = a.Y + (Y - a.Y) * sy;
		}

		public void Transpose(int incX, int incY)
		{
			X = X + incX;
			Y = Y + incY;
		}

		public void Perspective(int cnx, int cny)
		{
			rx = System.Convert.ToInt32(cnx + X);
			// Y is subtracted because screen rows grow downward; Convert.ToInt32 rounds half to
			// even, so 2.5 becomes 2.
			ry = System.Convert.ToInt32(cny - Y);
		}
	}
}
