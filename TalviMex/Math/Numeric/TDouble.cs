/*
 * A scalar that holds either a complex value or a text. AddTerms writes the quoted text, or the
 * real part, the imaginary part with i, and then the units as a trailing product. Decisions on
 * which parts appear use the rounded parts. The written digits come from the unrounded parts,
 * which NumberFormat.Add rounds again.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A scalar: a real or complex number with units, or a text.
    /// </summary>
    public class TDouble : TObject
    {
        public Complex Value { get; private set; }
        /// <summary>
        /// When true, only Text is meaningful, and Value stays the default zero.
        /// </summary>
        public bool isText;

        /// <summary>
        /// The text without its quotes.
        /// </summary>
        public string Text;

        public TDouble(double value) : this(new Complex(value, 0)) { }

        public TDouble(Complex value)
        {
            Value = value;
        }

        public TDouble(string text)
        {
            isText = true;
            Text = text;
        }

        public override double ToDouble()
        {
            // Text and non-real values give NaN.
            return isText || Value.Imaginary != 0 ? double.NaN : Value.Real;
        }

        public TObject Pow(TObject exponent)
        {
            return Arithmetic.Power(this, exponent, null, null);
        }

        internal override void AddTerms(List<Term> terms, NumberFormat format)
        {
            if (isText)
            {
                terms.Add(new Term("\"" + Text + "\"", TermType.Operand));
                return;
            }
            double real = Value.Real, imaginary = Value.Imaginary;
            format.DropNegligible(ref real, ref imaginary);
            double re = format.Round(real), im = format.Round(imaginary);
            // The real part is written when the imaginary part shows as zero, so a plain 0 still
            // yields a term. A zero real part beside an imaginary part is skipped, giving 2*i
            // rather than 0+2*i.
            if (im == 0 || re != 0)
                format.Add(terms, real);
            if (im != 0)
            {
                // A coefficient that rounds to 1 is left out, so 3+i is written without 1*. When
                // there is no real part, the signed imaginary part is written, and -2i becomes
                // (-2)*i.
                if (System.Math.Abs(im) != 1)
                    format.Add(terms, re != 0 ? System.Math.Abs(imaginary) : imaginary);
                terms.Add(new Term("i", TermType.Operand));
                if (System.Math.Abs(im) != 1)
                    terms.Add(new Term("*", TermType.Operator, 2));
                else if (re == 0 && im < 0)
                    terms.Add(new Term("-", TermType.Operator, 1));
                // With a real part, the sign becomes the binary operator. For 3-2i the terms are
                // 3, 2, i, *, -.
                if (re != 0)
                    terms.Add(new Term(im < 0 ? "-" : "+", TermType.Operator, 2));
            }
            // A dimensioned value is written as value*units.
            if (!units.IsNone)
            {
                terms.AddRange(units.ToTerms());
                terms.Add(new Term("*", TermType.Operator, 2));
            }
        }
    }
}
