/*
 * Wraps one TObject so callers can use C# operators on computed values. Doubles and TObjects
 * convert implicitly. The arithmetic and comparison operators hand both wrapped objects to
 * Arithmetic with a null third argument. Scalar functions map each complex value through
 * Arithmetic.Scalar.
 */
using System;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A numeric result: holds one value object and gives it arithmetic and comparisons.
    /// </summary>
    public class TNumber
    {
        public TObject obj;

        public TNumber(TObject obj)
        {
            this.obj = obj;
        }

        public static implicit operator TNumber(double value)
        {
            return new TNumber(new TDouble(value));
        }

        public static implicit operator TNumber(TObject value)
        {
            return new TNumber(value);
        }

        /// <summary>
        /// The explicit casts throw InvalidCastException when obj is another type.
        /// </summary>
        public static explicit operator TMatrix(TNumber value)
        {
            return (TMatrix)value.obj;
        }

        public static explicit operator TInfinity(TNumber value)
        {
            return (TInfinity)value.obj;
        }

        public static TNumber operator +(TNumber a, TNumber b) { return Arithmetic.Add(a.obj, b.obj, null); }
        public static TNumber operator -(TNumber a, TNumber b) { return Arithmetic.Subtract(a.obj, b.obj, null); }
        public static TNumber operator *(TNumber a, TNumber b) { return Arithmetic.Multiply(a.obj, b.obj, null); }
        public static TNumber operator /(TNumber a, TNumber b) { return Arithmetic.Divide(a.obj, b.obj, null); }

        public static bool operator <(TNumber a, TNumber b) { return Arithmetic.Compare(a.obj, b.obj, null) < 0; }
        public static bool operator >(TNumber a, TNumber b) { return Arithmetic.Compare(a.obj, b.obj, null) > 0; }

        public static bool operator ==(TNumber a, TNumber b)
        {
            // Casting to object compares references, so this check does not call the operator
            // recursively. Two nulls are equal; one null is not.
            if ((object)a == null || (object)b == null)
                return (object)a == null && (object)b == null;
            return Arithmetic.AreEqual(a.obj, b.obj);
        }

        public static bool operator !=(TNumber a, TNumber b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is TNumber && this == (TNumber)other;
        }

        public override int GetHashCode()
        {
            return obj.ToDouble().GetHashCode();
        }

        public TNumber Re()
        {
            // Keeps the real part of each value and drops the imaginary part.
            return Arithmetic.Scalar(obj, null, v => new Complex(v.Real, 0));
        }

        public TNumber Trunc()
        {
            // Truncates both parts toward zero. For example, -2.7+1.5i gives -2+1i.
            return Arithmetic.Scalar(obj, null, v => new Complex(System.Math.Truncate(v.Real), System.Math.Truncate(v.Imaginary)));
        }

        public TNumber Ln()
        {
            return BuiltIns.Ln(obj, null);
        }

        public TNumber Round(int digits)
        {
            // Uses Math.Round's default midpoint rule, rounding to even, so 2.5 at 0 digits gives
            // 2. digits must be within 0..15.
            return Arithmetic.Scalar(obj, null, v => new Complex(System.Math.Round(v.Real, digits), System.Math.Round(v.Imaginary, digits)));
        }
    }
}
