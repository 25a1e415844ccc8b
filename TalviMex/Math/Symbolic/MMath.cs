/*
 * Rewrites symbolic MItem expression trees. It factors sums of like powers using algebraic
 * identities, pulls factors common to every term out of a sum, merges repeated bases in a product
 * by adding their exponents, and folds the numeric factors of a product into one reduced
 * coefficient. Factorization uses FactorEqual to narrow candidate factors term by term and
 * SmartFactorizationPart to divide each term by them, then multiplies the result back together.
 * PowerSimp and RecurseSimplify finish products through NumberSimplifierAfter, which reduces its
 * coefficient with FractionReduction. The static FactorizationInProgress counter is shared by
 * every call and limits how deeply Factorization nests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    internal class MMath
    {
        /// <summary>
        /// Nesting depth of Factorization. It is raised when a sum is entered and lowered before
        /// that sum's result is returned; once it is above 2, further sums come back untouched.
        /// </summary>
        public static int FactorizationInProgress = 0;

        //-----------------------------------------

        public static MItem Factor(MItem c1, MItem c2)
        {
            // Factors c1 + c2 when both are powers with the same whole exponent n of at least 2; a
            // negative term makes it a difference. Any other pair comes back as the plain sum of
            // c1 and c2. The positive term's base becomes op1, so a difference always reads op1
            // minus op2.
            MItem result;

            if (c1.Text == "^" 
                && c2.Text == "^" 
                && c1[1] == c2[1] 
                && c1[1].IsDouble() 
                && c1[1].ToDouble() % 1.0 == 0.0
                && c1[1].GetItemWithOptions(true, false).ToDouble() >= 2.0)
            {
                MItem op1, op2;
                bool minus;

                if (c1.Negative == false && c2.Negative == true)
                {
                    op1 = c1[0];
                    op2 = c2[0];
                    
                    minus = true;
                }
                else if (c1.Negative == true && c2.Negative == false)
                {
                    op2 = c1[0];
                    op1 = c2[0];

                    minus = true;
                }
                else
                {
                    // Equal signs, including two negative terms, are handled as the sum a^n + b^n.
                    op1 = c1[0];
                    op2 = c2[0];

                    minus = false;
                }

                // The exponent was checked above to be whole, so the cast drops no fraction.
                int n = (int)c1[1].ToDouble();

                //---------------------------

                if (n % 2 == 0 & minus == true)
                {
                    // Even n with a difference: a^n - b^n = (a^x - b^x)(a^x + b^x) with x = n/2,
                    // so n = 4 gives (a^2 - b^2)(a^2 + b^2).
                    int x = n / 2;

                    op1 ^= x; op2 ^= x;

                    result = (op1 - op2) * (op1 + op2);
                }
                else if (n % 3 == 0)
                {
                    // When n is divisible by 3, the sum or difference of cubes is applied to a^x
                    // and b^x with x = n/3. For a sum with n = 6 this gives (a^2 + b^2)((a^2)^2 -
                    // a^2 b^2 + (b^2)^2).
                    int x = n / 3;

                    op1 ^= x; op2 ^= x;

                    if (minus == true)
                        result = (op1 - op2) * ((op1 ^ Constants.Two) + op1 * op2 + (op2 ^ Constants.Two));
                    else
                        result = (op1 + op2) * ((op1 ^ Constants.Two) - op1 * op2 + (op2 ^ Constants.Two));
                }
                else if (n % 2 != 0)
                {

                    // For any other odd n, this builds the sum of a^(n-i) * b^(i-1) for i = 1..n.
                    // For a sum, the terms alternate in sign starting positive, so n = 5 gives a^4
                    // - a^3 b + a^2 b^2 - a b^3 + b^4.
                    MItem sigma = new MItem("+",  TermType.Operator, TermOrigin.memory, false, false);

                    bool neg = minus;

                    for (int i = 1; i < (n + 1); i++)
                    {
                        // C# binds ^ more loosely than -, so the second factor is op2 raised to (i
                        // - One). Each new term is appended to the sum's item array.
                        sigma.Items = MItem.ItemsAddRange(
                            sigma.Items, 
                            new MItem[]{(op1 ^ (n - i)) * (op2 ^ i - Constants.One)});

                        if (minus == false)
                        {
                            // sigma[i - 1] is the term just appended. Only a sum needs alternating
                            // signs; for a difference every term stays positive.
                            sigma[i - 1].Negative = neg;

                            neg = !neg;
                        }
                    }

                    // The series is multiplied by the matching binomial. An even n with a sum that
                    // is not divisible by 3, such as a^4 + b^4, matches none of the three cases
                    // and is returned below as the plain sum.
                    result = (minus == true ? (op1 - op2) : (op1 + op2)) * sigma;
                }
                else
                    result = new MItem(new MItem[] { c1, c2 }, "+", TermType.Operator, TermOrigin.memory, false, false);
            }
            else
                result = new MItem(new MItem[] { c1, c2 }, "+", TermType.Operator, TermOrigin.memory, false, false);

            return result;
        }

        //-----------------------------------------

        public static MItem RecurseSimplify(MItem item)
        {
            // Children are simplified first and stored back into item, so each product sees
            // operands that are already simplified. Only product operators are then rewritten;
            // other nodes are returned as they are.
            for (int i = 0; i < item.Items.Length; i++)
                item[i] = RecurseSimplify(item[i]);

            if (item.Type == TermType.Operator && item.Text == "*")
                return NumberSimplifierAfter(item);
            else
                return item;
        }

        //-----------------------------------------

        public static MItem NumberSimplifierAfter(MItem item)
        {
            // Splits the product into numerator and denominator factors and multiplies the numeric
            // factors on each side into one double. It then reduces that fraction and rebuilds the
            // product as coefficient, inverted denominator coefficient, then the remaining
            // symbolic factors. Example: 6 * x over 4 gives 6/4, reduced to 3/2, so the result is
            // 3 * (inverted 2) * x.
            List<MItem> num = item.GetNumeratorList();
            List<MItem> den = item.GetDenominatorList();

            double DNum = 1.0;
            double DDen = 1.0;

            double v;

            MItem result;

            //------
            // Justera till "rätt" matematisk idiom

            for (int i = num.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt does not shift factors not yet
                // visited. A number whose product would overflow to infinity is not folded and
                // stays as a symbolic factor.
                if (num[i].IsDouble())
                {
                    v = num[i].ToDouble();

                    if (Double.IsInfinity(DNum * v) == false)
                    {
                        DNum *= v;

                        num.RemoveAt(i);
                    }
                }
            }

            // The denominator is folded the same way; a zero here makes the FractionReduction call
            // below throw DivisionByZero.
            for (int i = den.Count - 1; i >= 0; i--)
            {
                if (den[i].IsDouble())
                {
                    v = den[i].ToDouble();

                    if (Double.IsInfinity(DDen * v) == false)
                    {
                        DDen *= v;

                        den.RemoveAt(i);
                    }
                }
            }

            //---

            MMath.FractionReduction(ref DNum, ref DDen);

            //------

            if (num.Count > 0 || den.Count > 0)
            {
                // Sized exactly: one slot for each coefficient other than 1, plus one for each
                // symbolic factor, so j finishes at operands.Count.
                List<MItem> operands = 
                    new List<MItem>(
                        new MItem[(  DNum == 1.0 ? 0 : 1) + 
                                  (  DDen == 1.0 ? 0 : 1) + 
                                     num.Count + den.Count]);

                int j = 0;

                if (DNum != 1.0)
                {
                    operands[j++] = new MItem(MathMethods.LongNumberSystem(DNum));
                }

                if (DDen != 1.0)
                {
                    MItem o = new MItem(MathMethods.LongNumberSystem(DDen));

                    // The denominator coefficient enters the product as an inverted factor.
                    o.Inverse = !o.Inverse;

                    operands[j++] = o;
                }

                for (int i = 0; i < num.Count; i++)
                    operands[j++] = num[i];

                for (int i = 0; i < den.Count; i++)
                {
                    // Each denominator factor has its Inverse flipped in place before it is added,
                    // which changes the instance taken from den.
                    den[i].Inverse = !den[i].Inverse;

                    operands[j++] = den[i];
                }

                // A lone operand needs no product wrapper.
                if (operands.Count == 1)
                    result = operands[0];
                else
                {
                    result = new MItem("*", TermType.Operator, TermOrigin.memory, false, false);
                    result.Items = operands.ToArray();
                }
            }
            else
            {
                // Only numbers were present. The result is a plain number when the reduced
                // denominator is 1; otherwise it is the number and the inverted denominator, with
                // a numerator equal to Constants.One dropped, so 1/3 becomes just the inverted 3.
                if (DDen == 1.0)
                    result = new MItem(MathMethods.LongNumberSystem(DNum));
                else
                {
                    MItem opNum = new MItem(MathMethods.LongNumberSystem(DNum));
                    MItem opDen = new MItem(MathMethods.LongNumberSystem(DDen));

                    opDen.Inverse = !opDen.Inverse;

                    bool numIsNotOne = (opNum != Constants.One);
                    bool denIsNotOne = (opDen != Constants.One);

                    if (numIsNotOne == true && denIsNotOne == true)
                        result = new MItem(new MItem[] { opNum, opDen }, "*", TermType.Operator, TermOrigin.memory, false, false, true);
                    else
                    {
                        if (numIsNotOne == true)
                            result = opNum;
                        else
                            result = opDen;
                    }
                }
            }

            //------

            if (item.Negative == true)
                result.Negative = !result.Negative;

            // The original product's sign is applied last by toggling the sign of the result.
            return result;
        }

        //-----------------------------------------

        private static MItem FactorEqual(MItem c1, MItem c2)
        {
            // Returns the part two factors share, or null. Each factor is split into a base and an
            // exponent, with a non-power given exponent One. Equal bases give the factor with the
            // smaller numeric exponent (x^2 and x^5 give x^2), or c1 when an exponent is not
            // numeric. Different numeric bases with exponent 1 give their common divisor unless it
            // is 1.
            MItem b1, e1;

            if (c1.Text == "^")
            {
                b1 = c1[0];
                e1 = c1[1];
            }
            else
            {
                b1 = c1;
                e1 = Constants.One;
            }

            MItem b2, e2;

            if (c2.Text == "^")
            {
                b2 = c2[0];
                e2 = c2[1];
            }
            else
            {
                b2 = c2;
                e2 = Constants.One;
            }

            if (b1 == b2)
            {
                if (e1.IsDouble() == true && e2.IsDouble() == true)
                {
                    if (e1.ToDouble() <= e2.ToDouble())
                        return c1;
                    else
                        return c2;
                }
                else
                    return c1;
            }
            else 
            {
                if (b1.IsDouble() == true && b2.IsDouble() == true && e1 == Constants.One && e1 == e2 && b2 != Constants.Zero)
                {
                    // n divided by its reduced form is the common divisor: 12 and 18 reduce to 2
                    // and 3, so divisor = 12 / 2 = 6.
                    double n = b1.ToDouble();
                    double d = b2.ToDouble();

                    double divisor = n;

                    FractionReduction(ref n, ref d);

                    divisor /= n;

                    // A divisor of 1 means nothing is shared. The double is returned through
                    // MItem's conversion from double.
                    if (divisor != 1.0)
                        return divisor;
                }
            }

            return null;
        }

        public static MItem Factorization(MItem value)
        {
            // Only sums are factored; any other item is returned unchanged.
            if (value.Text == "+")
            {
                // Beyond depth 2 the sum is returned before the counter is raised, so no decrement
                // is owed on this path.
                if (FactorizationInProgress > 2) // Undantag för att tillåta invertering av faktorers värde
                    return value;
                else
                    FactorizationInProgress++;
                //---

                bool[] flags = new bool[value.Items.Length];

                // c counts positive terms minus negative terms over all terms, including those
                // that cancel.
                int c = 0;

                // Marks pairs of terms where one equals the negation of the other. A flagged term
                // is never paired again, so each term cancels at most one partner.
                for (int i = 0; i < value.Items.Length; i++)
                {
                    for (int j = 0; j < value.Items.Length; j++)
                    {
                        if (i != j && flags[i] == false && flags[j] == false)
                        {
                            if (value[i].MathEqual(-value[j]) == true)
                                flags[i] = flags[j] = true;
                        }
                    }

                    c += value[i].Negative ? -1 : 1;
                }

                List<MItem> list = new List<MItem>(value.Items.Length);

                // If negative terms outnumber positive ones, every kept term is negated and the
                // sum's own sign is flipped to keep the value: a - b - c becomes -(-a + b + c).
                // The kept terms are the caller's instances, so their Negative changes in place.
                for (int i = 0, j = 0; i < value.Items.Length; i++)
                {
                    if (flags[i] == false)
                    {
                        list.Add(value[i]);

                        list[j].Negative = (c >= 0) ? list[j].Negative : !list[j].Negative;

                        j++;
                    }
                }

                //---

                MItem result;

                // When every term cancels, the shared Zero instance is returned.
                if (list.Count == 0)
                    result = Constants.Zero;
                else if (list.Count == 1)
                {
                    // With one term left, a new item is built that shares its Items, with the
                    // sum's possibly flipped sign folded into the term's sign.
                    result = new MItem(list[0].Text,
                                       list[0].Type,
                                       list[0].Origin,
                                       ((c >= 0) ? value.Negative : !value.Negative) ? !list[0].Negative : list[0].Negative,
                                       list[0].Inverse);

                    result.Items = list[0].Items;
                }
                else
                {
                    // Candidate common factors start as the first term's factors, or as the term
                    // itself if it is not a product, each taken through GetItemWithOptions(true,
                    // false).
                    List<MItem> factor = new List<MItem>((list[0].Text == "*") ?
                        (from x in list[0].Items   select x.GetItemWithOptions(true, false)) :
                        (from x in new MItem[] { list[0] } select x.GetItemWithOptions(true, false)));

                    //---

                    for (int i = 1; i < list.Count; i++)
                    {
                        // Narrows the candidates against term i. For a product, each candidate
                        // keeps the first shared part FactorEqual finds among the term's factors;
                        // otherwise the whole term is compared with each candidate. Example: 6x
                        // then 9x leaves 3 and x.
                        List<MItem> common = new List<MItem>();
                        
                        if (list[i].Text == "*")
                        {
                            for (int j = 0; j < factor.Count; j++)
                                for (int k = 0; k < list[i].Items.Length; k++)
                                {
                                    MItem r = MMath.FactorEqual(list[i][k].GetItemWithOptions(true, false), factor[j]);

                                    if (r != null)
                                    {
                                        common.Add(r);

                                        break;
                                    }
                                }
                        }
                        else
                        {
                            for (int j = 0; j < factor.Count; j++)
                            {
                                MItem r = MMath.FactorEqual(list[i].GetItemWithOptions(true, false), factor[j]);

                                if (r != null)
                                    common.Add(r);
                            }
                        }

                        //---

                        factor = common;

                        // Nothing is common to the terms seen so far, and later terms cannot
                        // restore it.
                        if (factor.Count == 0)
                            break;
                    }

                    if (factor.Count > 0)
                    {
                        MItem multiplier = factor[0];

                        for (int i = 1; i < factor.Count; i++)
                            multiplier *= factor[i];

                        multiplier = Expression.Simplify(multiplier);

                        //---

                        for (int i = 0; i < factor.Count; i++)
                            for (int j = 0; j < list.Count; j++)
                            {
                                // Every term is divided by each common factor in turn.
                                list[j] = MMath.SmartFactorizationPart(factor[i], list[j]);
                            }

                        // The quotient sum keeps the adjusted sign and the input's Inverse, and is
                        // simplified before it is multiplied by the common multiplier.
                        result = new MItem(list.ToArray(), "+", TermType.Operator, TermOrigin.memory, (c >= 0) ? value.Negative : !value.Negative, value.Inverse);

                        result = multiplier * Expression.Simplify(result);
                    }
                    else
                    {
                        // With no common factor, the kept terms are returned as a new sum with the
                        // adjusted sign.
                        result = new MItem("+", TermType.Operator, TermOrigin.memory, (c >= 0) ? value.Negative : !value.Negative, value.Inverse);

                        result.Items = list.ToArray();
                    }
                }

                //---

                FactorizationInProgress--;

                return result;
            }

            return value;
        }

        /// <summary>
        /// Divides one term by one factor. A term equal to the factor becomes a fresh 1 carrying
        /// the term's sign. A product divided by a non-numeric factor loses its first factor equal
        /// to it. Numeric factors, and terms with no match, fall back to item / multiplier.
        /// </summary>
        private static MItem SmartFactorizationPart(MItem multiplier, MItem item)
        {
            bool neg = (item.Negative);

            // Enklaste fallet:
            // ta bort alla delar med faktorn
            if (item.GetItemWithOptions(true, false).MathEqual(multiplier))
            {
                // OneCopy rather than the shared One, because its sign may be changed next.
                item = Constants.OneCopy;

                if (neg == true)
                    item.Negative = !item.Negative;

                return item;
            }
            else if (item.Text == "*" && multiplier.IsDouble() == false)
            {
                // Undersök faktorer i items som har faktorn som base
                // - fallet 2xy undersökt med sätt 2x(+)
                bool flagDone = false;

                for (int i = 0; i < item.Items.Length; i++)
                {
                    bool factorNegative = (item[i].Negative);

                    if (item[i].GetItemWithOptions(true, false).MathEqual(multiplier))
                    {
                        // The remaining factors, each simplified.
                        MItem[] cp = new MItem[item.Items.Length - 1];

                        for (int j = 0, k = 0; j < item.Items.Length; j++)
                        {
                            if (j != i)
                                cp[k++] = Expression.Simplify(item[j]);
                        }

                        // Simplifierat, förenkla uttrycket
                        if (cp.Length == 1)
                        {
                            // With one factor left, a new item is made from it, taking the
                            // product's sign. Otherwise a product of the rest keeps the product's
                            // sign and Inverse.
                            item = MItem.Create(cp[0]);

                            if (neg == true)
                                item.Negative = !item.Negative;
                        }
                        else
                            item = MItem.Create(cp, item.Text, item.Type, item.Origin, item.Negative, item.Inverse);

                        //---

                        if (factorNegative == true)
                            item.Negative = !item.Negative;

                        // If the removed factor was negative, its sign is moved onto what remains.
                        flagDone = true;

                        break;
                    }
                }

                if (flagDone == true)
                    return Expression.Simplify(item);
            }

            return item / multiplier;
        }

        //------

        public static MItem PowerSimp(MItem item)
        {
            // Only products are merged; other items come back unchanged.
            if (item.Text != "*")
                return item;
            else
            {
                // Collects each factor as a base and exponent pair and adds the exponents of bases
                // that match by MathEqual, so x * x^2 becomes x ^ (1 + 2). A product with no
                // repeated base is returned untouched.
                bool found;
                bool baseRepeated = false;
                bool negative = item.Negative;

                List<MItem[]> bases = new List<MItem[]>(item.Items.Length);

                MItem b, e;

                //---

                foreach (MItem t in item.Items)
                {
                    if (t.Text == "^")
                    {
                        // When the base carries Inverse, it is taken through
                        // GetItemWithOptions(false, true). The exponent is negated when exactly
                        // one of the base and the power is inverted, and the power's own sign
                        // moves into the overall sign.
                        if (t[0].Inverse == true)
                            b = t[0].GetItemWithOptions(false, true);
                        else
                            b = t[0];

                        e = t[1];

                        if (t.Negative == true) 
                            negative = !negative;

                        if((t[0].Inverse ^ t.Inverse) == true)
                            e = -e;
                    }
                    else
                    {
                        // A plain factor counts as exponent 1, negated when the factor is
                        // inverted.
                        if (t.Inverse == true)
                            b = t.GetItemWithOptions(false, true);
                        else
                            b = t;

                        e = Constants.OneCopy;

                        if (t.Inverse == true)
                            e = -e;
                    }

                    found = false;

                    // Pairs are stored as arrays so the summed exponent can be written back while
                    // iterating.
                    foreach (MItem[] p in bases)
                    {
                        if (p[0].MathEqual(b) == true)
                        {
                            p[1] = p[1] + e;

                            found = true;

                            break;
                        }
                    }

                    if (found == false)
                        bases.Add(new MItem[] { b, e });
                    else
                    {
                        if (baseRepeated == false)
                            baseRepeated = true;
                    }
                }

                //---

                if (baseRepeated == false)
                    return item;

                // Bases whose exponents add up to zero cancel and are dropped.
                List<MItem> items = new List<MItem>(bases.Count);

                foreach (MItem[] p in bases)
                    if (p[1].MathEqual(Constants.Zero) == false)
                        items.Add(p[0] ^ p[1]);

                //---

                MItem result;

                if (items.Count == 0)
                {
                    // When everything cancelled, the result is 1 with the product's sign and
                    // Inverse restored.
                    result = Constants.OneCopy;

                    if (negative == true)
                        result = -result;

                    if (item.Inverse == true)
                        result = Constants.One / result;
                }
                else if (items.Count == 1)
                {
                    // A single remaining power is returned directly, with sign and Inverse applied
                    // the same way.
                    result = items[0];

                    if (negative == true)
                        result = -result;

                    if (item.Inverse == true)
                        result = Constants.One / result;
                }
                else 
                {
                    // Several powers form a new product, which NumberSimplifierAfter then folds
                    // numerically.
                    result = new MItem(item.Text, item.Type, item.Origin, negative, item.Inverse);

                    result.Items = items.ToArray();

                    result = NumberSimplifierAfter(result);
                }

                return result;
            }
        }

        //-----------------------------------------
        
        public static void FractionReduction(ref Double num, ref Double den)
        {
            // Reduces num/den in place to lowest terms. A zero denominator throws DivisionByZero,
            // and a zero numerator gives 0/1.
            if (den == 0.0)
                throw new GeneralException(Errors.DivisionByZero);

            if (num == 0.0)
            {
                den = 1.0;

                return;
            }

            // The sign is moved to the numerator.
            if (den < 0.0)
            {
                num = - num;
                den = - den;
            }

            // If either side is 1, the fraction is already in lowest terms.
            if (den != 1.0 && num != 1.0)
            {
                double absNum = System.Math.Abs(num);
                double absDen = System.Math.Abs(den);

                // Euclid's algorithm: take remainders until one side is zero; the other is then
                // the greatest common divisor, which is also their sum. Example: 12/-8 becomes
                // -12/8; 12 % 8 = 4 and 8 % 4 = 0, so both sides are divided by 4, giving -3/2.
                while (absNum != 0.0 && absDen != 0.0)
                {
                    if (absNum > absDen)
                        absNum %= absDen;
                    else
                        absDen %= absNum;
                }

                num = num / (absNum + absDen);
                den = den / (absNum + absDen);
            }
        }
    }
}
