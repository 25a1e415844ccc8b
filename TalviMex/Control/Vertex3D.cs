/*
 * A 3D point that is rotated or scaled about an anchor vertex, or shifted, then
 * perspective-projected to integer screen pixels rx, ry.
 */
namespace TalviMex.Control
{
	internal class Vertex3D
	{
		public double X = 0;
		public double Y = 0;
		public double Z = 0;

		public int rx = 0;
		public int ry = 0;

		public Vertex3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public void Rotate(double sinX, double cosX, double sinY, double cosY, double sinZ, double cosZ, Vertex3D a)
		{
			// Rotates about X, then Y, then Z, each step using the previous result; temporaries
			// keep the old value for the second formula.
			double _y = a.Y + (Y - a.Y) * cosX - (Z - a.Z) * sinX;
			Z = a.Z + (Y - a.Y) * sinX + (Z - a.Z) * cosX;
			Y = _y;

			double _x = a.X + (X - a.X) * cosY + (Z - a.Z) * sinY;
			Z = a.Z - (X - a.X) * sinY + (Z - a.Z) * cosY;
			X = _x;

			_x = a.X + (X - a.X) * cosZ - (Y - a.Y) * sinZ;
			Y = a.Y + (X - a.X) * sinZ + (Y - a.Y) * cosZ;
			X = _x;
		}

		public void Scale(double sx, double sy, double sz, Vertex3D a)
		{
			X = a.X + (X - a.X) * sx;
			Y = a.Y + (Y - a.Y) * sy;
			Z = a.Z + (Z - a.Z) * sz;
		}
		
		public void Transpose(double incX, double incY, double incZ)
		{
			X = X + incX;
			Y = Y + incY;
			Z = Z + incZ;
		}

		public void Perspective(int cnx, int cny, int dist)
		{
			// With dist 100 and Z 100, cof is 2, halving X and Y.
			double cof = Z / dist + 1;

			// The cast truncates toward zero rather than rounding.
			rx = (int)(cnx + X / cof);
			ry = (int)(cny - Y / cof);
		}
	}
}
