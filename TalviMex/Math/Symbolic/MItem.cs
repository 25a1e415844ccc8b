/*
 * Represents a symbolic expression as a tree of MItem nodes and implements its arithmetic. Text
 * names an operator, a function or an operand literal, Items holds the child subtrees, and the
 * Negative and Inverse flags stand for a unary minus and a reciprocal on the whole node instead of
 * separate nodes. The +, *, / and ^ operators go through a fixed order of steps: matrix dispatch
 * to MMatrix, rules for ∞, shortcuts for zero and one, folding of numeric literals in double,
 * merging of fractions and products, and finally MMath helpers such as Factor, Factorization,
 * NumberSimplifierAfter and PowerSimp. Equality first compares nodes field by field and then falls
 * back to MathEqual, which matches the children of operators in any order. ToTermsList flattens
 * the tree into a postfix Term list, in which children come first and an operator term carries its
 * argument count; ToString and ToEntry are built on that list.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// A tree node. A quotient a/b is held as a "*" node whose child b has Inverse set, and a
    /// difference is held as a "+" node whose subtracted children have Negative set.
    /// </summary>
    public class MItem : IPrimitive<MItem>, IPrimitive
    {
        #region Properties

        /// <summary>
        /// Holds the operator symbol ("+", "*", "^"), the function name, or the operand literal.
        /// Quoted text starts with '"' and unit literals start with an apostrophe; both prefixes
        /// are tested throughout the class.
        /// </summary>
        public string Text { get; set; }
        
        public TermType Type { get; set; }

        /// <summary>
        /// Zero for leaf operands, because every leaf constructor sets Items to an empty array.
        /// </summary>
        public int ArgsCount { get { return Items.Length; } }
        
        /// <summary>
        /// Holds the child subtrees. The copying constructor leaves a null entry as null in the
        /// copy.
        /// </summary>
        public MItem[] Items { get; set; }
 
        /// <summary>
        /// Reads or writes the Items array directly, so an index outside it throws as an array
        /// access would.
        /// </summary>
        public MItem this[int Index]
        {
            get { return Items[Index]; }
            set { Items[Index] = value; }
        }

        /// <summary>
        /// Sign of the whole node. Arithmetic flips this flag instead of wrapping the node in a
        /// negation.
        /// </summary>
        public bool Negative { get; set; }
 
        /// <summary>
        /// Marks the node as a reciprocal. Inside a "*" node, a child whose Inverse differs from
        /// the parent's Inverse lies in the denominator (see GetNumeratorList and ToTerms).
        /// </summary>
        public bool Inverse { get; set; }

        /// <summary>
        /// IsDouble requires UserInput. Any operand with another origin counts as a variable in
        /// ContainsVariable and GetVariablesList.
        /// </summary>
        public TermOrigin Origin { get; set; }
        
        #endregion
        
        #region MItem
        
        /// <summary>
        /// Deep copy; it goes through the copying constructor below, so the children are copied
        /// recursively.
        /// </summary>
        public MItem (MItem value) 
            : this(value.Items, value.Text, value.Type, value.Origin, value.Negative, value.Inverse)
        {
        }

        /// <summary>
        /// Builds a plain leaf operand, with Negative and Inverse left false.
        /// </summary>
        internal MItem (string text, TermOrigin origin)
        {
            Text = text;
            Type = TermType.Operand;
            Items = new MItem[0];
            Origin = origin;
        }

        /// <summary>
        /// Copies each child recursively and keeps the MMatrix subtype through its copy
        /// constructor, so the new node shares no child objects with the source.
        /// </summary>
        public MItem (MItem[] items, string text, TermType type, TermOrigin origin, bool negative, bool inverse)
        {
            Text = text;
            Type = type;
            
            // A fresh array, so later changes to the copy's Items do not reach the source.
            Items = new MItem[items.Length];
            for (int i=0; i < items.Length; i++) 
            {
                if (items[i] == null)
                    continue;

                if (items[i] is MMatrix)
                    Items[i] = new MMatrix(items[i]);
                else
                    Items[i] = new MItem(items[i]);
            }
            
            Negative = negative;
            Origin = origin;
            Inverse = inverse;
        }
        
        /// <summary>
        /// Parses a literal. A leading '-' becomes Negative, and text starting with a digit or with
        /// the system decimal separator is a UserInput number; any other text becomes a Builtin
        /// operand.
        /// </summary>
        public MItem(string text)
        {
            Items = new MItem[0];
            // An empty text throws IndexOutOfRangeException here, because text[0] does not exist.
            if (text[0] == '-') 
            {
                Negative = true;
                text = text.Remove(0, 1);
            } 
            else 
                Negative = false;
            
            Inverse = false;
            
            // Uses the system decimal symbol, so the text must already be in system notation.
            int decimalPoint = text.IndexOf(GlobalProfile.DecimalSymbolSystem);
            
            if (Char.IsDigit(text[0]) || decimalPoint == 0)
            {
                Origin = TermOrigin.UserInput;
                
                // A digit-leading text without a separator skips this block and is stored
                // unchanged as an operand below.
                if (decimalPoint > -1) 
                {
                    string number = MathMethods.LongNumberSystem(Convert.ToDouble(text));
                    string[] items = number.Split(GlobalProfile.DecimalSymbolSystem);
                    // If the normalized number still has exactly one separator, it becomes an
                    // exact fraction; otherwise the normalized text is stored as a plain operand.
                    if (items.Length == 2)
                    {
                        Type = TermType.Operator;
                        Text = "*";
                        
                        // Joining both parts drops the separator. If the normalized text is
                        // "0.25", the numerator is 025 = 25 and the denominator is 10^2 = 100,
                        // before FractionReduction is applied to both by reference.
                        double numerator = Convert.ToDouble(String.Join(String.Empty, items));
                        double denominator = System.Math.Pow(10, items[1].Length);
                        
                        MMath.FractionReduction(ref numerator, ref denominator);
                        
                        MItem num = new MItem(MathMethods.LongNumberSystem(numerator));
                        // The denominator is stored as an Inverse child, so the "*" node reads
                        // numerator · (1/denominator).
                        MItem denum = new MItem(MathMethods.LongNumberSystem(denominator)); denum.Inverse = !denum.Inverse;
                        Items = new MItem[] {num, denum};
                        
                        return;
                    }
                    Type = TermType.Operand; Text = number;
                    return;
                }
            }
            else 
                Origin = TermOrigin.Builtin;

            Type = TermType.Operand;
            Text = text;
        }
        
        public MItem(string text, TermType type, TermOrigin origin, bool negative, bool inverse)
        {
            Text = text;
            Type = type;

            Items = new MItem[0];

            Negative = negative;
            Origin = origin;
            Inverse = inverse;
        }

        /// <summary>
        /// Stores the passed array itself instead of copying the children, so the caller and this
        /// node share the same child objects.
        /// </summary>
        public MItem(MItem[] items, string text, TermType type, TermOrigin origin, bool negative, bool inverse, bool withoutCopy)        
        {
            Text = text;
            Type = type;

            Items = items;
            
            Negative = negative;
            Origin = origin;
            Inverse = inverse;
        }
        
        #endregion
        
        #region Operators
        
        /// <summary>
        /// Formats the double with LongNumberSystem and parses it back with the string constructor,
        /// so a value whose text keeps a separator becomes a "*" fraction node.
        /// </summary>
        public static implicit operator MItem(double value)
        {
            return new MItem(MathMethods.LongNumberSystem(value));
        }
        
        /// <summary>
        /// Returns a copy with Negative flipped; Create keeps a matrix function as an MMatrix.
        /// </summary>
        public static MItem operator -(MItem c1)
        {
            return Create(c1.Items,c1.Text,c1.Type,c1.Origin,!c1.Negative,c1.Inverse);
        }

        /// <summary>
        /// Subtraction is addition of the negated right operand, so every rule of + applies.
        /// </summary>
        public static MItem operator -(MItem c1, MItem c2)
        {
            return c1 + (-c2);
        }

        public static MItem operator + (MItem c1, MItem c2)
        {
            // Any matrix operand is handed to the MMatrix operators before the scalar rules below.
            if (c1 is MMatrix && c2 is MMatrix)
                return (MMatrix)c1 + (MMatrix)c2;
            if (c1 is MMatrix)
                return (MMatrix)c1 + c2;
            if (c2 is MMatrix)
                return c1 + (MMatrix)c2;
             
            // Строка проверки выражения на "∞"
            if (c1.Text == "∞" && c2.Text == "∞" && c1.Type == c2.Type && c1.Type == TermType.Operand)
            {
                // ∞ + ∞ with equal signs keeps that ∞; with opposite signs it is ∞ − ∞ and throws
                // IndeterminateForm.
                if (!c1.Inverse && !c2.Inverse)
                {
                    if (c1.Negative != c2.Negative)
                        throw new GeneralException(Errors.IndeterminateForm);
                    return new MItem(c1);
                }
                // An inverted ∞ (1/∞) acts as zero, so the other operand is returned as a copy.
                return new MItem(c1.Inverse ? c2 : c1);
            }
            else
            {
                // A lone ∞ absorbs any addend and keeps its own sign, while a lone inverted ∞ acts
                // as zero and yields a copy of the other operand.
                if (c1.Text == "∞" && c1.Type == TermType.Operand)
                {
                    if (!c1.Inverse)
                        return new MItem("∞", TermType.Operand, TermOrigin.Builtin, 
                                         c1.Negative, false);
                    return new MItem(c2);
                }
                if (c2.Text == "∞" && c2.Type == TermType.Operand)
                {
                    if (!c2.Inverse)
                        return new MItem("∞", TermType.Operand, TermOrigin.Builtin, 
                                         c2.Negative, false);
                    return new MItem(c1);
                }
            }
            
            // Cancels x + (−x); MathEqual accepts reordered sums and products here.
            if (c1.MathEqual(-c2))
                return Constants.Zero;

            // == treats any two "0" texts with the same Inverse as equal, whatever their sign.
            if (c1 == Constants.Zero)
                return new MItem(c2);
            
            if (c2 == Constants.Zero)
                return new MItem(c1);
            
            // Two plain numeric literals are added in double arithmetic.
            if (c1.IsDouble() && c2.IsDouble())
                return new MItem(MathMethods.LongNumberSystem(c1.ToDouble() + c2.ToDouble()));

            // Проверка дробей
            if (c1.Text == "*" || c2.Text == "*" || c1.Inverse || c2.Inverse)
            {   
                // The fraction path needs at least one denominator factor on either side;
                // otherwise the code falls through to the sum handling.
                var denominatorList1 = c1.GetDenominatorList();
                var denominatorList2 = c2.GetDenominatorList();
                
                if (denominatorList1.Count != 0 || denominatorList2.Count != 0)
                {
                    var numeratorList1 = c1.GetNumeratorList();
                    var numeratorList2 = c2.GetNumeratorList();
                    
                    MItem numerator = 1d;
                    MItem denominator = 1d;
                    MItem allDenum = 1d;
                    
                    // Cross-multiplies a/b + c/d into (a·d + c·b)/(b·d). For 1/2 + 1/3: numerator
                    // = 1·3 = 3, the second term (named denominator) = 1·2 = 2, allDenum = 3·2 =
                    // 6, giving (3 + 2)/6.
                    for (int i = 0; i < numeratorList1.Count; i++)
                        numerator *= numeratorList1[i];
                    for (int i = 0; i < denominatorList2.Count; i++)
                    {
                        numerator *= denominatorList2[i];
                        allDenum *= denominatorList2[i];
                    }
                    
                    for (int i = 0; i < numeratorList2.Count; i++)
                        denominator *= numeratorList2[i];
                    for (int i = 0; i < denominatorList1.Count; i++)
                    {
                        denominator *= denominatorList1[i];
                        allDenum *= denominatorList1[i];
                    }
                    
                    // A non-product operand enters its numerator list without its sign, so each
                    // operand's own sign is applied to its cross product here.
                    numerator.Negative = c1.Negative ? !numerator.Negative : numerator.Negative;
                    denominator.Negative = c2.Negative ? !denominator.Negative : denominator.Negative;
                
                    // Recurses through + and /. The inner addition sees only products, so it does
                    // not take this fraction path again unless a product still holds inverted
                    // factors.
                    return (numerator+denominator)/allDenum;
                }
            }
            
            MItem result;
            // Two sums with the same sign are concatenated under that sign. With differing signs,
            // each sign is pushed into the children; for example (a+b) + −(c+d) becomes +(a, b,
            // −c, −d).
            if (c1.Text == "+" && c2.Text == "+")
            {
                if (c1.Negative == c2.Negative)
                    result = new MItem(ItemsAddRange(c1.Items, c2.Items), 
                                       c1.Text, c1.Type, c1.Origin, c1.Negative, c1.Inverse);
                else
                {
                    int index = 0;
                    MItem[] newItems = new MItem[c1.Items.Length + c2.Items.Length];
                    for (int i=0; i < c1.Items.Length; i++)
                    {
                        newItems[index] = new MItem(c1[i]);
                        if (c1.Negative) newItems[index].Negative = !newItems[index].Negative;
                        index++;
                    }
                    for (int i=0; i < c2.Items.Length; i++)
                    {
                        newItems[index] = new MItem(c2[i]);
                        if (c2.Negative) newItems[index].Negative = !newItems[index].Negative;
                        index++;
                    }
                    
                    result = new MItem(newItems, "+", 
                                       TermType.Operator, TermOrigin.UserInput, false, false);
                }   
            }
            else if (c1.Text == "+")
            {
                // A sum plus a non-sum appends an unsigned copy of the other operand. If the signs
                // differ, the appended term is marked negative, because the result keeps c1's
                // sign.
                MItem c2_ = c2.GetItemWithOptions(true, false);
                result = new MItem(c1);
                if (c1.Negative == c2.Negative)
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c2_});
                else 
                {
                    c2_.Negative = true;
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c2_});
                }
            }
            else if (c2.Text == "+")
            {
                // Mirror of the case above, with c2 as the sum; the added term goes to the end of
                // c2's children.
                MItem c1_ = c1.GetItemWithOptions(true, false);
                result = new MItem(c2);
                if (c1.Negative == c2.Negative)
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c1_});
                else 
                {
                    c1_.Negative = true;
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c1_});
                }
            }
            else
            {
                // Logarithms of one argument and the same kind combine: lg a + lg b = lg(ab), lg a
                // − lg b = lg(a/b), −lg a + lg b = lg(b/a), and −lg a − lg b = lg(1/(ab)).
                if (!c1.Inverse && !c2.Inverse && c1.Text == c2.Text && 
                                              c1.Items.Length == 1 &&
                                              c2.Items.Length == 1) 
                {
                    if (c1.Type == TermType.Function && c2.Type == TermType.Function)
                    {
                        if (c1.Text == Functions.Lg || c1.Text == Functions.Ln)
                        {
                            MItem num;
                            if (!c1.Negative && !c2.Negative)
                                num = c1.Items[0] * c2.Items[0];
                            else if (!c1.Negative && c2.Negative)
                                num = c1.Items[0] / c2.Items[0];
                            else if (c1.Negative && !c2.Negative)
                                num = c2.Items[0] / c1.Items[0];
                            else
                                num = 1d / (c2.Items[0] * c1.Items[0]);
                            
                            return Create(new MItem[] {num}, 
                                          c1.Text, c1.Type, c1.Origin, false, false);
                        }
                    }
                }
                // All remaining pairs go to MMath.Factor. Every non-returning branch then passes
                // its result through MMath.Factorization.
                result = MMath.Factor(c1, c2);
            }
            return MMath.Factorization(result);
        }

        public static MItem operator *(MItem c1, MItem c2)
        {
            // 1·1 returns a fresh 1 whose sign is the XOR of both signs.
            if (c1.Text == "1" && c2.Text == "1")
                return new MItem("1",TermType.Operand,TermOrigin.UserInput,c1.Negative != c2.Negative,false);
            
            // A factor with Text "0" and Inverse set is 1/0. It is allowed only against a
            // non-inverted ∞, giving ∞; otherwise DivisionByZero is thrown. This check runs before
            // the matrix dispatch.
            if ((c1.Inverse && c1.Text == "0") || (c2.Inverse && c2.Text == "0"))
            {
                if ((!c1.Inverse && c1.Text == "∞") || (!c2.Inverse && c2.Text == "∞"))
                    return new MItem("∞");
                
                throw new GeneralException(Errors.DivisionByZero);
            }
            
            if (c1 is MMatrix && c2 is MMatrix)
                return (MMatrix)c1 * (MMatrix)c2;
            if (c1 is MMatrix)
                return (MMatrix)c1 * c2;
            if (c2 is MMatrix)
                return c1 * (MMatrix)c2;
                        
            // Multiplying by a literal 1 returns a copy of the other operand, flipped if the 1 is
            // negative. ∞ and quoted strings are excluded so that they reach their own rules and
            // errors below.
            if (c1.Text == "1" && c2.Text != "∞" && !c2.Text.StartsWith("\""))
            {
                MItem copy = new MItem(c2);
                if (c1.Negative) copy.Negative = !copy.Negative;
                return copy;
            }

            if (c2.Text == "1" && c1.Text != "∞" && !c1.Text.StartsWith("\""))
            {
                MItem copy = new MItem(c1);
                if (c2.Negative) copy.Negative = !copy.Negative;
                return copy;
            }
            
            // Строка проверки выражения на "∞"
            if (c1.Text == "∞" && c2.Text == "∞" && c1.Type == c2.Type && c1.Type == TermType.Operand)
            {
                // ∞·∞ gives ∞ with the XOR of the signs, (1/∞)·(1/∞) gives zero, and ∞·(1/∞)
                // throws IndeterminateForm.
                if (!c1.Inverse && !c2.Inverse)
                    return new MItem(c1.Items,c1.Text,c1.Type,c1.Origin,c1.Negative != c2.Negative,false);
                if (c1.Inverse && c2.Inverse)
                    return Constants.Zero;
                if (c1.Inverse != c2.Inverse)
                    throw new GeneralException(Errors.IndeterminateForm);
            }
            else
            {
                // A non-inverted ∞ times 0 is indeterminate, and times quoted text is an error;
                // otherwise the result is a signed ∞. An inverted ∞ makes the product zero.
                if (c1.Text == "∞" && c1.Type == TermType.Operand)
                {
                    if (!c1.Inverse)
                    {
                        if (c2.Text == "0" && !c2.Inverse)
                            throw new GeneralException(Errors.IndeterminateForm);
                        if (c2.Text.StartsWith("\""))
                            throw new GeneralException(Errors.ThisOperationCanNotBeUsedInString);
                        return new MItem("∞", TermType.Operand, TermOrigin.Builtin,
                                         c1.Negative != c2.Negative, false);
                    }
                    return Constants.Zero;
                }
                if (c2.Text == "∞" && c2.Type == TermType.Operand)
                {
                    if (!c2.Inverse)
                    {
                        if (c1.Text == "0" && !c1.Inverse)
                            throw new GeneralException(Errors.IndeterminateForm);
                        if (c1.Text.StartsWith("\""))
                            throw new GeneralException(Errors.ThisOperationCanNotBeUsedInString);
                        return new MItem("∞", TermType.Operand, TermOrigin.Builtin,
                                         c1.Negative != c2.Negative, false);
                    }
                    return Constants.Zero;
                }
            }
            
            // The result's sign is computed once here. Both operands are then stripped of their
            // sign, so the branches below work on magnitudes; the sign is restored at the end or
            // assigned directly where a branch returns early.
            bool negative = c1.Negative != c2.Negative;

            MItem c1_ = c1.GetItemWithOptions(true, false);
            MItem c2_ = c2.GetItemWithOptions(true, false);

            // Zero absorbs the product, except that quoted text cannot take part in arithmetic.
            if (c1_ == Constants.Zero || c2_ == Constants.Zero)
            {
                if (c1_.Text.StartsWith("\"") || c2_.Text.StartsWith("\""))
                    throw new GeneralException(Errors.ThisOperationCanNotBeUsedInString);

                return Constants.Zero;
            }

            // Проверка на единицу
            if (c1_ == Constants.One)
            {
                if (c2_.Text.StartsWith("\""))
                    throw new GeneralException(Errors.ThisOperationCanNotBeUsedInString);

                // c2_ is already an unsigned copy, so assigning the combined sign gives the final
                // value.
                c2_.Negative = negative;
                return c2_;
            } 

            if (c2_ == Constants.One)
            {
                if (c1_.Text.StartsWith("\""))
                    throw new GeneralException(Errors.ThisOperationCanNotBeUsedInString);

                c1_.Negative = negative;
                return c1_;
            }
            
            MItem result;
            
            // Меняем местами если нужно (сначала идет то что в числителе)
            if (c1_.Inverse && !c2_.Inverse)
            {
                MItem temp = c2_;
                c2_ = c1_;
                c1_ = temp;
            }

            // A numerator times a denominator becomes a single "*" node whose children keep their
            // Inverse flags. After the swap above, c1_ is the non-inverted operand.
            if (!c1_.Inverse && c2_.Inverse)
            {
                List<MItem> items;
                if (c1_.Text == "*" && c2_.Text == "*")
                {
                    items = new List<MItem>(new MItem[c1_.Items.Length + c2_.Items.Length]); 
                    int index = 0;
                    for (int i = 0; i < c1_.Items.Length; i++)
                    {
                        items[index] = c1_[index];
                        index++;
                    }
                    
                    for (int i = 0; i < c2_.Items.Length; i++)
                    {
                        items[index] = c2_[i];
                        // c2_.Inverse is true in this branch, so every child of 1/(a·b) is toggled
                        // into a reciprocal factor of the flat product.
                        items[index].Inverse = c2_.Inverse ? !items[index].Inverse : items[index].Inverse;
                        index++;
                    }
                } 
                else if (c1_.Text == "*")
                {
                    items = new List<MItem>(new MItem[c1_.Items.Length + 1]);
                    for (int i = 0; i < c1_.Items.Length; i++)
                        items[i] = c1_[i];
                    // A non-product reciprocal is appended as is, with Inverse still set.
                    items[items.Count-1] = c2_;
                }
                else if (c2_.Text == "*")
                {
                    items = new List<MItem>(new MItem[c2_.Items.Length + 1]);
                    items[0] = c1_;
                    for (int i = 1; i < items.Count; i++)
                    {
                        items[i] = c2_[i-1];
                        items[i].Inverse = c2_.Inverse ? !items[i].Inverse : items[i].Inverse;
                    }
                }
                else
                {
                    // A number over a number is reduced by FractionReduction. If the denominator
                    // becomes 1, the numerator alone is returned with the sign; otherwise both
                    // texts are rewritten in place and c2_ keeps Inverse.
                    if (c1_.IsDouble() && c2_.GetItemWithOptions(false, true).IsDouble()) 
                    {
                        double num = c1_.ToDouble();
                        double denum = c2_.GetItemWithOptions(false, true).ToDouble();
                        MMath.FractionReduction(ref num, ref denum);
                        c1_.Text = MathMethods.LongNumberSystem(num);
                        if (denum == 1)
                        {
                            c1_.Negative = negative;
                            return c1_;
                        }
                        c2_.Text = MathMethods.LongNumberSystem(denum);
                    }
                    
                    items = new List<MItem>(new MItem[] {c1_, c2_});
                }
                
                // The product node is built unsigned; the sign is applied after the branches.
                result = Create(items.ToArray(), "*", TermType.Operator, TermOrigin.UserInput, false, false);
            }
            else if (!c1_.Inverse && !c2_.Inverse)
            {
                // The product uses the signed originals c1 and c2, so the returned literal already
                // carries the sign. An overflow to infinity falls through to a symbolic product.
                if (c1_.IsDouble() && c2_.IsDouble())
                {
                    double value = c1.ToDouble() * c2.ToDouble();
                    if (!double.IsInfinity(value))
                        return new MItem(MathMethods.LongNumberSystem(value));
                }
                    
                // Products are flattened: the children of both are merged, or a non-product factor
                // is appended to the existing product's children.
                if (c1_.Text == "*" && c2_.Text == "*")
                {
                    result = new MItem(c1_);
                    result.Items = ItemsAddRange(result.Items, c2_.Items);
                }
                else if (c1_.Text == "*")
                {
                    result = new MItem(c1_);
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c2_});
                }
                else if (c2_.Text == "*")
                {
                    result = new MItem(c2_);
                    result.Items = ItemsAddRange(result.Items, new MItem[] {c1_});
                }
                else
                {
                    result = Create(new MItem[] {c1_, c2_}, "*", TermType.Operator, TermOrigin.UserInput, false, false);
                }
                // NumberSimplifierAfter runs only on products of two non-inverted factors.
                result = MMath.NumberSimplifierAfter(result);
            }
            else // c1_.Inverse && c2_.Inverse
            {
                // (1/a)·(1/b) is computed as 1/(a·b): the un-inverted factors are multiplied and
                // the result is flipped.
                result = c1_.GetItemWithOptions(false, true) * c2_.GetItemWithOptions(false, true);
                result.Inverse = !result.Inverse;
            }
                            
            if (negative)
                result.Negative = !result.Negative;
                
            // Every symbolic product that is not returned early passes through MMath.PowerSimp.
            return MMath.PowerSimp(result);
        }

        /// <summary>
        /// Dividing by 1 copies c1 (flipped if the 1 is negative), 0/x is zero, and x/x is one
        /// unless x is 0 or ∞. Any other case multiplies by c2 with Inverse toggled.
        /// </summary>
        public static MItem operator /(MItem c1, MItem c2)
        {
            if (c2.Text == "1")
            {
                MItem result = Create(c1);
                if (c2.Negative)
                    result.Negative = !result.Negative;
                return result;
            }
            if (c1.Text == "0" && c2.Text != "0") return Constants.ZeroCopy;
            if (c1.MathEqual(c2) && c2.Text != "0" && c2.Text != "∞") return Constants.OneCopy;
            return c1*Create(c2.Items, c2.Text, c2.Type, c2.Origin, c2.Negative, !c2.Inverse);
        }

        public static MItem operator ^(MItem c1, MItem c2)
        {
            // A matrix raised to a non-matrix exponent is handled by MMatrix.
            if (c1 is MMatrix && !(c2 is MMatrix))
                return (MMatrix)c1 ^ c2;
            
            // A positive 1 raised to any exponent is 1; this check runs before the rules for ∞.
            if (c1.Text == "1" && !c1.Negative)
                return Constants.OneCopy;

            // An operand exponent ∞ is resolved to a literal 0 or ∞ from whether the base is zero
            // and from the exponent's Inverse and Negative flags; no other property of the base is
            // used.
            if (c2.Text == "∞" && c2.Type == TermType.Operand)
            {
                if (c1 == Constants.Zero)
                {
                    if (!c2.Inverse)
                        return Constants.ZeroCopy;
                    return new MItem("∞");
                }
                if (!c2.Inverse)
                {
                    if (!c2.Negative)
                        return new MItem("∞");
                    return Constants.ZeroCopy;
                }
                return Constants.ZeroCopy;
            }
            else
            {
                // ∞^0 is indeterminate, ∞ raised to a negative exponent is zero, and any other
                // exponent returns a copy of the ∞.
                if (c1.Text == "∞" && c1.Type == TermType.Operand)
                {
                    if (c2 == Constants.Zero)
                        throw new GeneralException(Errors.IndeterminateForm);
                    if (c2.Negative)
                        return Constants.Zero;
                    return new MItem(c1);
                }
            }

            // x^0 is 1 and 0^0 throws. 0^x is zero and x^1 returns c1 itself rather than a copy,
            // so the caller shares that object.
            if (c2 == Constants.Zero)
            {
                if (c1 == Constants.Zero)
                    throw new GeneralException(Errors.IndeterminateForm);
                return 1d;
            }
            if (c1 == Constants.Zero)
                return Constants.ZeroCopy;
            if (c2 == Constants.One)
                return c1;
            // A negative exponent is turned into 1/(c1^|c2|); after this line, every exponent
            // reaching the code below is non-negative.
            if (c2.Negative)
                return Constants.One / (c1 ^ c2.GetItemWithOptions(true, false));
            
            MItem result;
            // Two plain numbers are folded with Math.Pow unless the result overflows.
            if (c1.IsDouble() && c2.IsDouble())
            {
                double c1Value = c1.ToDouble();
                double c2Value = c2.ToDouble();

                c1Value = System.Math.Pow(c1Value, c2Value);
                if (!double.IsInfinity(c1Value))
                    return new MItem(MathMethods.LongNumberSystem(c1Value));
            }
            else if (c1.GetItemWithOptions(false, true).IsDouble() && c2.IsDouble())
            {
                double c1Value = c1.GetItemWithOptions(false, true).ToDouble();
                double c2Value = c2.ToDouble();
                MItem item = new MItem(MathMethods.LongNumberSystem(System.Math.Pow(c1Value, c2Value))); 
                item.Inverse = !item.Inverse;
                return item;
            }
            
            #region Специальное создание для i
            
            // Integer powers of i cycle with period 4. Exponent 2: even and 2/2 = 1 is odd, giving
            // −1. Exponent 4 gives 1. Exponent 3: (3+1)/2 = 2 is even, giving −i. Exponent 5: 6/2
            // = 3 is odd, giving i.
            if (c1.Type == TermType.Operand && c1.Text == "i")
            {
                if(c2.IsDouble()) 
                {
                    double exponent = c2.ToDouble();
                    if (exponent == (int)exponent) {
                        if (exponent % 2 == 0) { 
                            if ((exponent/2)%2 == 0)
                                return 1d;
                            else
                                return -1d;
                        }
                        else {
                            if (((exponent+1)/2)%2==0)
                                return new MItem("-i");
                            else
                                return new MItem("i");
                        }
                    }
                }
            }
            
            #endregion
            
            #region Преобразование вида "(x^y)^z"

            // (x^y)^z becomes x^(y·z) only when the base is a positive built-in variable, a unit
            // literal or a non-negative number, or when both exponents are numeric and share the
            // same Inverse.
            if (c1.Text == "^" && !c1.Negative)
            {
                bool constantIsBuiltInVariable = 
                    GlobalProfile.IsBuiltInVariable(c1[0]) && !c1[0].Negative;
                bool constantIsMeasureUnits = 
                    constantIsBuiltInVariable || (c1[0].Text[0] == '\'' && !c1[0].Negative);
                bool constantIsPositiveDouble =
                    constantIsMeasureUnits || (c1[0].IsDouble() && !c1[0].Negative);
                
                if(constantIsPositiveDouble || ((c1[1].Inverse == c2.Inverse) && c1[1].GetItemWithOptions(false,true).IsDouble() && c2.GetItemWithOptions(false,true).IsDouble()))
                {
                    MItem c1_ = c1[0] ^ (c1[1] * c2);
                    // The outer node's Inverse is carried over to the merged power.
                    if (c1.Inverse)
                        c1_.Inverse = !c1_.Inverse;
                    return c1_;
                }
            }
            else if (c1.Text == "*")
            {
                // The exponent is spread over every factor when it is an integer with no variable;
                // otherwise only factors without variables or with a non-negative number are
                // powered one by one.
                bool c2HasNoText = !c2.ContainsVariable();
                bool c2IsInteger = c2.IsDouble() && (c2.ToDouble() == (int)c2.ToDouble());
                bool c2CouldBeParsedAsInteger = c2HasNoText && c2IsInteger;
                
                MItem c1_ = new MItem(c1);
                
                // Moves the product's sign into one factor before distributing: the first negative
                // numeric factor, or else the last factor. For example −(2·x) becomes 2·(−x).
                if (c1_.Negative)
                {
                    c1_.Negative = false;
                    for (int i = 0; i < c1_.Items.Length; i++)
                    {
                        if ((c1_[i].IsDouble() && c1_[i].Negative) || ((i == c1_.Items.Length-1)))
                        {
                            c1_[i].Negative = !c1_[i].Negative;
                            break;
                        }
                    }   
                }
                
                List<MItem> items = new List<MItem>();
                List<MItem> varItems = new List<MItem>();
                
                bool canUsePowerDistribution = false;
                
                // Any failure while powering a factor, other than InterruptCalculationException,
                // drops the distribution, and the partial results are discarded in favour of the
                // plain power node built below.
                try 
                {
                    for (int i = 0; i < c1_.Items.Length; i++)
                    {
                        bool itemContainsVar = c1_[i].ContainsVariable();
                        if (c2CouldBeParsedAsInteger || !itemContainsVar || (c1_[i].IsDouble() && !c1_[i].Negative))
                        {
                            items.Add(c1_[i] ^ c2);
                            canUsePowerDistribution = true;
                        }
                        else 
                        {
                            varItems.Add(c1_[i]);
                        }
                    }
                }
                catch (InterruptCalculationException)
                {
                    // Rethrown so that an interrupted calculation is not swallowed by the
                    // catch-all below.
                    throw;
                }
                catch 
                {
                    canUsePowerDistribution = false;
                }
                
                if (canUsePowerDistribution)
                {
                    // The remaining factors that contain variables are raised together as one
                    // power. For example, in (2·x)^y with a variable y, 2^y is computed and x^y is
                    // appended.
                    if (varItems.Count > 1)
                    {
                        var item = new MItem(new MItem[] { new MItem(varItems.ToArray(), "*", TermType.Operator, 
                                                        TermOrigin.UserInput, false, false, true), c2 }, "^",
                                                TermType.Operator, TermOrigin.UserInput, false, false);   
                        items.Add(item);
                    }
                    else if (varItems.Count > 0) 
                    {
                        var item = new MItem(new MItem[] { varItems[0], c2 }, "^",
                                                TermType.Operator, TermOrigin.UserInput, false, false);
                        items.Add(item);
                    }

                    // c1_ is a copy of c1, so the caller's product is left unchanged.
                    c1_.Items = items.ToArray();
                    return c1_;
                }
            }

            #endregion Преобразование вида "(x^y)^z"

            // The general case: a "^" node built by Create, which copies both c1 and c2.
            result = Create(new MItem[] {c1,c2}, "^", TermType.Operator, 
                            TermOrigin.UserInput, false, false);
            
            // (1/x)^y is stored as 1/(x^y): the base loses its Inverse and the power node gains
            // one.
            if (c1.Inverse)
            {
                result.Items[0].Inverse = !result.Items[0].Inverse;
                result.Inverse = !result.Inverse;
            }
            
            // A negative base with a numeric exponent is made positive, and the result is negated
            // when exponent % 2 is not zero; for example (−x)^3 becomes −(x^3) and (−x)^2 becomes
            // x^2.
            if (c1.Negative && c2.IsDouble())
            {
                result[0].Negative = false;
                if (c2.ToDouble()%2 != 0)
                    result.Negative = true;
            }
            else 
            {
                #region e^ln(y*x) and 10^lg(y*x)
                
                string baseText, lnOrLg;
            
                // Rewrites x^(y · 1/ln x) as e^y by removing the reciprocal logarithm whose
                // argument equals the base.
                if (result.Text == "^" && result[1].Type == TermType.Operator && result[1].Text == "*")
                {
                    for (int i = 0; i < result[1].Items.Length; i++)
                    {
                        if (result[1][i].Inverse && result[1][i].Type == TermType.Function && result[1][i].Text == Functions.Ln 
                            && result[1][i][0].MathEqual(result[0]))
                        {
                            result[1].Negative = result[1][i].Negative ? !result[1].Negative : result[1].Negative;
                            result[1].Items = ItemsRemoveAt(result[1].Items, i);
                            if (result[1].Items.Length >= 2)
                                result = new MItem("e") ^ result[1];
                            else
                                result = new MItem("e") ^ result[1][0];
                            break;
                        }
                    }
                }
                
                // Pass j = 0 handles base e with ln and pass j = 1 handles base 10 with lg; the
                // loop stops once the result is no longer a power.
                for (int j = 0; (result.Text == "^") && (j < 2); j++)
                {
                    if (j == 0)
                    {
                        baseText = "e";
                        lnOrLg = Functions.Ln;
                    }
                    else
                    {
                        baseText = "10";
                        lnOrLg = Functions.Lg;
                    }
                    
                    if (!result[0].Negative && !result[0].Inverse && result[0].Type == TermType.Operand && result[0].Text == baseText && !result[1].Inverse)
                    {    
                        // e^ln(y) becomes y. A negative logarithm, as in e^(−ln y), gives 1/y.
                        if (result[1].Items.Length == 1 && result[1].Type == TermType.Function && result[1].Text == lnOrLg)
                        {
                            bool negative = result[1].Negative;
                            result = result[1][0];
                            if (negative) result.Inverse = !result.Inverse;
                        }
                        else if (result[1].Type == TermType.Operator && result[1].Text == "*")
                        {
                            // e^(ln(a)·b) becomes a^b: the first non-inverted single-argument log
                            // factor is removed, and its argument becomes the new base.
                            for (int i = 0; i < result[1].Items.Length; i++)
                            {
                                if (!result[1][i].Inverse && result[1][i].Type == TermType.Function && result[1][i].Text == lnOrLg && result[1][i].Items.Length == 1)
                                {
                                    MItem logArgument = result[1][i][0];
                                    // The removed factor's sign is folded into the remaining
                                    // product's sign, so the value of the exponent is unchanged.
                                    result[1].Negative = result[1][i].Negative ? !result[1].Negative : result[1].Negative;
                                    result[1].Items = ItemsRemoveAt(result[1].Items, i);
                                    if (result[1].Items.Length >= 2)
                                        result = logArgument ^ result[1];
                                    else
                                        result = logArgument ^ result[1][0];
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            
            return result;
        }

        /// <summary>
        /// Checks run in this order: same reference, null, Inverse, and two "0" texts (equal
        /// whatever their sign or origin). Then the fields are compared, and then the children from
        /// last to first. At the first differing child, the result is whatever MathEqual decides,
        /// which allows reordered operands.
        /// </summary>
        public static bool operator ==(MItem c1, MItem c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;

            if ((object)c1 == null || (object)c2 == null)
                return false;

            if (c1.Inverse != c2.Inverse)
                return false;

            if (c1.Text == "0" && c2.Text == "0")
                return true;
            
            if (c1.Items.Length != c2.Items.Length || c1.Negative != c2.Negative ||
                c1.Origin != c2.Origin || c1.Text != c2.Text || c1.Type != c2.Type)
                return false;
            
            for (int i = c1.Items.Length -1; i >= 0; i--)
                if (c1.Items[i] != c2.Items[i])
                    return c1.MathEqual(c2);
            
            return true;
        }

        public static bool operator !=(MItem c1, MItem c2)
        {
            return !(c1 == c2);
        }
        
        #endregion
        
        #region MathEqual & Equals
        
        /// <summary>
        /// Requires the same Text, sign and number of children. Inverse may differ only for "*",
        /// where 1/(a·b) is matched against a product of reciprocal children.
        /// </summary>
        public bool MathEqual(MItem value)
        {
            if (Text != value.Text)
                return false;

            if (Text != "+" && Text != "*" && Text != value.Text)
                return this == value;
            
            // invs is true when the two Inverse flags differ; each pair of children must then
            // differ in Inverse while being otherwise equal.
            bool invs = !(Inverse == value.Inverse);
            if ((Negative != value.Negative) || (invs && Text != "*" ||
                Items.Length != value.Items.Length)) return false;
            
            
            // Operators other than "†" match their children in any order. Each child of this node
            // is paired with an unpaired child of value through the flags and mark arrays, so a+b
            // equals b+a.
            if (Type == TermType.Operator && Text != "†")
            {
                int[] flags = new int[Items.Length];
                int[] mark = new int[Items.Length];
                int l = Items.Length;
                for (int i = 0; i < l; i++)
                    for (int j = 0; j < l; j++)
                    {
                        if (flags[i] != -1 && mark[j] != -1 && !invs)
                        {
                            if (this[i] == value[j])
                            {
                                flags[i] = -1;
                                mark[j] = -1;
                            }
                        }
                        else if (invs && flags[i] != -1 && mark[j] != -1)
                        {
                            if ((this[i].Inverse != value[j].Inverse) &&
                                (EqualWithoutInverse(this[i],value[j])))
                            {
                                flags[i] = -1;
                                mark[j] = -1;
                            }
                        }
                    }
                
                
                // Any child left unpaired on either side means the operands differ.
                for (int i = 0; i < l; i++)
                    if (flags[i] != -1 || mark[i] != -1) 
                        return false;
            }
            else
            {
                // Functions, operands and "†" compare their children by position.
                for (int i = Items.Length -1; i >= 0; i--)
                    if (Items[i] != value.Items[i]) 
                        return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Копия метода оператора "==", но без проверки Inverse
        /// </summary>
        private static bool EqualWithoutInverse(MItem c1, MItem c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;

            if ((object)c1 == null || (object)c2 == null)
                return false;

            if (c1.Text == "0" && c2.Text == "0")
                return true;
            
            if (c1.Items.Length != c2.Items.Length || c1.Negative != c2.Negative ||
                c1.Origin != c2.Origin || c1.Text != c2.Text || c1.Type != c2.Type)
                return false;
            
            for (int i = c1.Items.Length -1; i >= 0; i--)
                if (c1.Items[i] != c2.Items[i])
                    return c1.MathEqual(c2);
            
            return true;
        }
        
        /// <summary>
        /// The cast throws InvalidCastException for a non-MItem argument; a null argument casts to
        /// null, and == then returns false.
        /// </summary>
        public override bool Equals(object obj) 
        {
            return this == (MItem)obj;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        
        #endregion
        
        #region Static
        
        /// <summary>
        /// Factory that keeps the MMatrix subtype and copies the children like the copying
        /// constructor.
        /// </summary>
        public static MItem Create(MItem item)
        {
            return Create(item.Items, item.Text, item.Type, item.Origin, item.Negative, item.Inverse);
        }
        
        /// <summary>
        /// A Mat function with more than two items becomes an MMatrix; anything else becomes a
        /// plain MItem.
        /// </summary>
        public static MItem Create(MItem[] items, string text, TermType type, 
                                   TermOrigin origin, bool negative, bool inverse)
        {
            if (type == TermType.Function && text == Functions.Mat && items.Length > 2)
                return new MMatrix(items, negative, inverse);
            
            return new MItem(items, text, type, origin, negative, inverse);
        }

        /// <summary>
        /// Same choice as the overload above, but the new node shares the given array instead of
        /// copying its children.
        /// </summary>
        public static MItem Create(MItem[] items, string text, TermType type,
                                   TermOrigin origin, bool negative, bool inverse, bool withoutCopying)
        {
            if (type == TermType.Function && text == Functions.Mat && items.Length > 2)
                return new MMatrix(items, negative, inverse, true);

            return new MItem(items, text, type, origin, negative, inverse, true);
        }
        
        #region Items
        
        /// <summary>
        /// Returns a new array that references the same child objects, so the children end up
        /// shared between the inputs and the result.
        /// </summary>
        public static MItem[] ItemsAddRange(MItem[] c1, MItem[] c2)
        {
            int index = 0;
            MItem[] newItems = new MItem[c1.Length + c2.Length];
            for (int i=0; i < c1.Length; i++)
                newItems[index++] = c1[i];
            for (int i=0; i < c2.Length; i++)
                newItems[index++] = c2[i];    
            return newItems;
        }
        
        /// <summary>
        /// index must lie between 0 and items.Length; items from index onward move one slot to the
        /// right.
        /// </summary>
        public static MItem[] ItemsInsertInto(MItem[] items, int index, MItem item)
        {
            MItem[] newItems = new MItem[items.Length+1];
            for (int i=0; i < index; i++)
                newItems[i] = items[i];
            
            newItems[index] = item;
            
            for (int i=index; i < items.Length; i++)
                newItems[i+1] = items[i];
            
            return newItems;
        }
        
        public static MItem[] ItemsRemoveAt(MItem[] items, int index)
        {
            return ItemsRemoveRange(items, index, 1);
        }
        
        /// <summary>
        /// Once i reaches index, reading skips count elements ahead. For [a, b, c, d] with index 1
        /// and count 2: i = 0 copies a, then i = 1 reads items[3] = d, giving [a, d].
        /// </summary>
        public static MItem[] ItemsRemoveRange(MItem[] items, int index, int count)
        {
            MItem[] newItems = new MItem[items.Length-count];
            int correction = 0;
            for (int i=0; i < newItems.Length; i++)
            {
                if (i == index) 
                    correction = count;
                newItems[i] = items[i+correction];
            }
            
            return newItems;
        }
        
        #endregion Items
        #endregion Static
        
        #region Методы
        
        /// <summary>
        /// For a product, the children whose Inverse equals the node's Inverse are numerator
        /// factors; they are returned with Inverse cleared and their sign kept. A non-inverted
        /// non-product returns itself unsigned, and an inverted one returns an empty list.
        /// </summary>
        public List<MItem> GetNumeratorList()
        {
            List<MItem> numeratorList = new List<MItem>(Items.Length);
            bool inv = Inverse;
            if (Text == "*")
            {
                for (int i = 0; i < Items.Length; i++)
                    if (Items[i].Inverse == inv) numeratorList.Add(Items[i].GetItemWithOptions(false, true));
            }
            else if (!inv) 
                numeratorList.Add(GetItemWithOptions(true, false));
            return numeratorList;
        }
        
        /// <summary>
        /// For a product, the children whose Inverse differs from the node's are returned with
        /// Inverse cleared. A non-product is a denominator only when it is inverted, and it is then
        /// returned without either flag.
        /// </summary>
        public List<MItem> GetDenominatorList()
        {
            List<MItem> denominatorList = new List<MItem>(Items.Length);
            bool inv = Inverse;
            if (Text == "*")
            {
                for (int i = 0; i < Items.Length; i++)
                    if (Items[i].Inverse == !inv) denominatorList.Add(Items[i].GetItemWithOptions(false, true));
            }
            else if (inv) 
                denominatorList.Add(GetItemWithOptions(true,true));
            return denominatorList;
        }
        
        /// <summary>
        /// Adds the node objects themselves, visiting children last to first, and does not filter
        /// out repeated variables.
        /// </summary>
        public void GetVariablesList(ref List<MItem> variables)
        {
           if (Type == TermType.Operand && Origin != TermOrigin.UserInput) 
                variables.Add(this);
            
            for (int i = Items.Length-1; i >= 0; i--)
                Items[i].GetVariablesList(ref variables);
        }

        /// <summary>
        /// Returns a fresh node through Create; each requested flag is cleared, and the other flags
        /// are kept.
        /// </summary>
        public MItem GetItemWithOptions(bool unSigned, bool unInversed)
        {
            return Create(Items, Text, Type, Origin, 
                          !unSigned && Negative, !unInversed && Inverse); 
        }
        #endregion
        
        #region Методы-проверки
        
        /// <summary>
        /// Only non-inverted UserInput operands count as numeric literals.
        /// </summary>
        public bool IsDouble()
        {
            return Type == TermType.Operand && !Inverse && Origin == TermOrigin.UserInput;
        }
        
        public double ToDouble()
        {
            // The sign is prepended to the text returned by MathMethods.ParseString before
            // conversion.
            return Convert.ToDouble((Negative ? "-" : "")+MathMethods.ParseString(Text));
        }
        
        /// <summary>
        /// Every function is symbolic except Sys with more than two arguments, whose children are
        /// searched instead. Units, quoted text, e, π, i and ∞ are not symbolic, but any other
        /// non-UserInput operand is.
        /// </summary>
        public bool ContainsSymbolicEntries()
        {
            if (Type == TermType.Function)
            {
                if (ArgsCount <= 2 || Text != Functions.Sys)
                    return true;
            }
            if (Type == TermType.Operand)
            {
                if (Text.StartsWith("'")) return false; // Данный литерал является единицей измерения
                if (Text.StartsWith("\"") && Text.EndsWith("\"")) return false; // Текст внутри кавычек, все ок
                if (Text == "e" || Text == "π" || Text == "i" || Text == "∞") return false;  
                if (Origin != TermOrigin.UserInput) return true; // выдаем в случае, если литерал это переменная
            }
            for (int i = Items.Length-1; i >= 0; i--)
                if (Items[i].ContainsSymbolicEntries()) return true;
            return false;
        }
        
        public bool ContainsVariable()
        {
            // Unlike ContainsSymbolicEntries, this check has no exceptions, so any non-UserInput
            // operand counts, including constants built with Builtin origin.
            if (Type == TermType.Operand && Origin != TermOrigin.UserInput)
                return true;
            
            for (int i = Items.Length-1; i >= 0; i--)
                if (Items[i].ContainsVariable()) return true;
            return false;
        }
        
        public bool ContainsVariable(List<MItem> variables)
        {
            // Matches on Type, Origin and Text only, so the sign and Inverse of an occurrence do
            // not matter.
            if (Type == TermType.Operand && Origin != TermOrigin.UserInput)
                for (int i = variables.Count-1; i >= 0; i--)
                    if (Type == variables[i].Type && 
                        Origin == variables[i].Origin &&
                        Text == variables[i].Text) 
                            return true;
            
            for (int i = Items.Length-1; i >= 0; i--)
                if (Items[i].ContainsVariable(variables)) return true;
            return false;
        }
        
        public bool ContainsUnits()
        {
            // Finds a unit literal (apostrophe prefix) at any depth.
            if (Type == TermType.Operand && Text.StartsWith("'"))
                return true;
            
            for (int i = Items.Length - 1; i >= 0; --i)
                if (Items[i].ContainsUnits())
                    return true;
            
            return false;
        }
        
        #endregion Методы-проверки
        
        #region Методы-конвертации
        
        public override string ToString()
        {
            return TermsConverter.ToString(ToTermsList());
        }

        public Entry ToEntry()
        { 
            return Entry.Create(ToTermsList());
        }
        
        public Term[] ToTerms()
        {   
            return ToTermsList().ToArray();
        }
        
        /// <summary>
        /// Builds a postfix Term list: each operand is followed later by the operators that use it,
        /// together with their argument counts.
        /// </summary>
        public List<Term> ToTermsList()
        {   
            List<Term> terms = new List<Term>();
            ToTerms(terms, false, false);
            return terms;
        }
        
        private void ToTerms(List<Term> terms, bool nonInv, bool nonNeg)
        { 
            // A parent passes nonInv or nonNeg when its own output already expresses this node's
            // flag, so the flag is not emitted twice.
            bool inv = !nonInv ? Inverse : false;
            bool neg = !nonNeg ? Negative : false;
            if (Text == "*")
            {
                // For a product, the numerator factors are emitted first with a "*" after each
                // second one, or "1" if there are none. The denominator factors follow the same
                // way, and one "/" ends the sequence: a·(1/b)·(1/c) gives a b c * /.
                int c = 0, i = 0;
                for (; i < Items.Length;i++)
                {
                    if (inv == Items[i].Inverse)
                    {
                        Items[i].ToTerms(terms, true, false);
                        c++;
                    }
                    if (c == 2)
                    {
                        terms.Add(new Term(Text, TermType.Operator, 2));
                        c--;
                    }
                }
                if (c == 0) terms.Add(new Term("1", TermType.Operand, 0));
                c = 0;i = 0;
                for (; i < Items.Length;i++)
                {
                    if (inv != Items[i].Inverse)
                    {
                        Items[i].ToTerms(terms, true, false);
                        c++;
                    }
                    if (c == 2)
                    {
                        terms.Add(new Term(Text, TermType.Operator, 2));
                        c--;
                    }
                }
                if (c > 0)
                    terms.Add(new Term("/", TermType.Operator, 2));
            }
            else
            {
                // A non-product reciprocal is written as 1 x /; for Text "1" this is skipped,
                // since 1/1 is 1.
                if (inv && Text != "1")
                    terms.Add(new Term("1", TermType.Operand, 0));

                // In a sum, the first child keeps its sign; each later child is emitted unsigned
                // and followed by "-" or "+", so a + (−b) + c gives a b - c +.
                if (Items.Length > 1 && Text == "+")
                {
                    Items[0].ToTerms(terms, false, false);
                    for (int i = 1; i < Items.Length;i++)
                    {
                        Items[i].ToTerms(terms, false, true);
                        terms.Add(new Term(Items[i].Negative ? "-" : "+", TermType.Operator, 2));
                    }
                }
                else
                {
                    foreach (MItem o in Items)
                        o.ToTerms(terms, false, false);
                    // The node term follows its children and carries the child count. The decimal
                    // separator is translated from system to standard notation, except in quoted
                    // text.
                    terms.Add(new Term(Text.StartsWith("\"") && Text.EndsWith("\"")
                                                    ? Text: Text.Replace(GlobalProfile.DecimalSymbolSystem,GlobalProfile.DecimalSymbolStandard), Type, Items.Length));
                }

                if (inv && Text != "1")
                    terms.Add(new Term("/", TermType.Operator, 2));
            }
           
            // The sign is a unary "-" term after the node, and it is skipped for "0".
            if (neg && Text != "0")
                terms.Add(new Term("-", TermType.Operator, 1));
        }
        #endregion
    }
}
