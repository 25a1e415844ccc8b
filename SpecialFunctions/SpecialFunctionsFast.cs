/*
 * Registers a set of programming, matrix and aggregate terms with the session and evaluates them
 * when asked, with TryEvaluateExpression routing function entries to HandleFunction and operator
 * entries to HandleOperator. Each branch matches a term by its text and argument count, evaluates
 * arguments through Decision in numeric, symbolic or preprocessing form, and returns true with a
 * result or false so the entry is left to other evaluators. Branches that change the shared
 * Store's Optimization, SkipClearOnError, IsUnderVectorization or IsDefProcessing save the old
 * value and restore it in a finally block. The loop forms and four-argument sum and product bind
 * an index variable in the Store, rerun their body for each value, stop on a RuleException whose
 * message is "break", and call WorkingThread.Verify(true) after each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using Expression = TalviMex.Math.Numeric.Expression;

namespace SpecialFunctions
{
    /// <summary>
    /// Main class for the plugin "Special functions".
    /// </summary>
    public class SpecialFunctionsFast :
        IPluginLowLevelEvaluationFast
    {
        /// <summary>
        /// Filled by Initialize with one AssemblyInfo carrying a name, version 0.98 and a fixed
        /// GUID.
        /// </summary>
        private AssemblyInfo[] dependences;

        #region IPlugin Members

        /// <summary>
        /// Gets information about the terms handled by this plugin.
        /// </summary>
        /// <param name="sessionProfile">Profile of the current session.</param>
        /// <returns>An array of TermInfo.</returns>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            // Each TermInfo pairs a term name and kind with a localized description taken by index
            // from the current language's function descriptions, a section and its argument slots.
            // A name may be registered more than once with different argument counts, and
            // HandleFunction tells those forms apart by ArgsCount.
            List<TermInfo> list = new List<TermInfo>();
            // Both logical operators take two expressions and have no description; HandleOperator
            // evaluates them.
            list.Add(new TermInfo("&", TermType.Operator, string.Empty, FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Expression),
                                  new ArgumentInfo(ArgumentSections.Expression)));

            list.Add(new TermInfo("|", TermType.Operator, string.Empty, FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Expression),
                                  new ArgumentInfo(ArgumentSections.Expression)));

            // Three-argument for: a bare loop variable, the range expression whose values it
            // takes, and the body.
            list.Add(new TermInfo(Functions.For, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[117],
                                  FunctionSections.Programming, true,
                                  new ArgumentInfo(ArgumentSections.Variable),
                                  new ArgumentInfo(ArgumentSections.Action),
                                  new ArgumentInfo(ArgumentSections.Action)) { IsUndefinedArgumentsSupported = false });
            // Four-argument for, matching ForIteration's init, condition, step and body parameters
            // in that order.
            list.Add(new TermInfo(Functions.For, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[71],
                                  FunctionSections.Programming, true, new ArgumentInfo(ArgumentSections.Variable, true),
                                  new ArgumentInfo(ArgumentSections.Condition, true),
                                  new ArgumentInfo(ArgumentSections.Action, true),
                                  new ArgumentInfo(ArgumentSections.Action, true)));

            // while takes a condition that is re-evaluated before each pass and the body to run.
            list.Add(new TermInfo(Functions.While, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[73],
                                  FunctionSections.Programming, true,
                                  new ArgumentInfo(ArgumentSections.Condition),
                                  new ArgumentInfo(ArgumentSections.Action)));

            // The default argument list has two placeholders and two trailing operands;
            // HandleFunction preprocesses only the first ArgsCount - 2 items of a line entry, so
            // the two trailing operands are never evaluated.
            list.Add(new TermInfo(Functions.Line, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[74],
                                  FunctionSections.Programming, true, new Term[] {
                                  new Term("#", TermType.Operand, 0),
                                  new Term("#", TermType.Operand, 0),
                                  new Term("2", TermType.Operand, 0),
                                  new Term("1", TermType.Operand, 0) }) { IsUndefinedArgumentsSupported = true });

            // The two branch slots are labelled "true" and "false"; HandleFunction evaluates only
            // the one the condition selects.
            list.Add(new TermInfo(Functions.If, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[68],
                                  FunctionSections.Programming, true,
                                  new ArgumentInfo(ArgumentSections.Condition),
                                  new ArgumentInfo("true", true),
                                  new ArgumentInfo("false", true)));

            // try takes the expression to attempt and the expression evaluated instead if it
            // throws.
            list.Add(new TermInfo("try", TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[129],
                                  FunctionSections.Programming, true,
                                  new ArgumentInfo(ArgumentSections.Expression),
                                  new ArgumentInfo(ArgumentSections.Expression)));
            
            // vectorize takes one action whose function is applied element by element over any
            // matrix arguments.
            list.Add(new TermInfo("vectorize", TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[125],
                                  FunctionSections.MatricesAndVectors, true, true,
                                  new ArgumentInfo(ArgumentSections.Action)));
            
            // length, rows, cols, row and col all expect a matrix; their handlers fall through to
            // return false when the argument is not a mat entry.
            list.Add(new TermInfo(Functions.Length, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[67],
                                  FunctionSections.MatricesAndVectors, true, new ArgumentInfo(ArgumentSections.MatrixOrVector)));
           
			list.Add(new TermInfo(Functions.Rows, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[49],
								  FunctionSections.MatricesAndVectors, true,
                                  new ArgumentInfo(ArgumentSections.MatrixOrVector)));
            
			list.Add(new TermInfo(Functions.Cols, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[50],
								  FunctionSections.MatricesAndVectors, true,
                                  new ArgumentInfo(ArgumentSections.MatrixOrVector)));
            
			list.Add(new TermInfo(Functions.Row, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[46],
								  FunctionSections.MatricesAndVectors, true, new ArgumentInfo(ArgumentSections.MatrixOrVector),
                                  new ArgumentInfo(ArgumentSections.RealNumber)) { IsUndefinedArgumentsSupported = false });
            
			list.Add(new TermInfo(Functions.Col, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[47],
								  FunctionSections.MatricesAndVectors, true, new ArgumentInfo(ArgumentSections.MatrixOrVector),
                                  new ArgumentInfo(ArgumentSections.RealNumber)) { IsUndefinedArgumentsSupported = false });
            
            list.Add(new TermInfo("transpose", TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[35],
                                  FunctionSections.MatricesAndVectors, true, new ArgumentInfo(ArgumentSections.MatrixOrVector, true)));
            
            // Two forms of range share a name: begin and end only, or begin, end and a third value
            // that sets the step.
            list.Add(new TermInfo(Functions.Range, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[80], FunctionSections.Unknown, true, true, new ArgumentInfo(ArgumentSections.RealNumber),
                                  new ArgumentInfo(ArgumentSections.RealNumber)));

            list.Add(new TermInfo(Functions.Range, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[118], FunctionSections.Unknown, true, true, new ArgumentInfo(ArgumentSections.RealNumber),
                                  new ArgumentInfo(ArgumentSections.RealNumber),
                                  new ArgumentInfo(ArgumentSections.RealNumber)));
            
            // One-argument sum adds the elements of a matrix or vector through ForIterationFunc.
            list.Add(new TermInfo(Functions.Sum, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[121], FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.MatrixOrVector)));
            // Four-argument sum: the expression to accumulate, the index variable, and two integer
            // bounds.
            list.Add(new TermInfo(Functions.Sum, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[53], FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Action),
                                  new ArgumentInfo(ArgumentSections.Variable),
                                  new ArgumentInfo(ArgumentSections.RealNumber),
                                  new ArgumentInfo(ArgumentSections.RealNumber)) { IsUndefinedArgumentsSupported = false });

            // Product uses the same argument layout as the four-argument sum and shares
            // ForIterationFunc4 with it.
            list.Add(new TermInfo(Functions.Product, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[54], FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Action),
                                  new ArgumentInfo(ArgumentSections.Variable),
                                  new ArgumentInfo(ArgumentSections.RealNumber),
                                  new ArgumentInfo(ArgumentSections.RealNumber)) { IsUndefinedArgumentsSupported = false });
            
            list.Add(new TermInfo("UnitsOf", TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[126], FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Expression)));

            list.Add(new TermInfo("appVersion", TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[128], FunctionSections.Unknown, true,
                                  new ArgumentInfo(ArgumentSections.Expression)));

            // eval is handled by the branch that evaluates numerically and keeps the call
            // unevaluated when a name is undefined.
            list.Add(new TermInfo(Functions.Eval, TermType.Function,
                                  sessionProfile.CurrentLanguage.StringsFunctionsDescription[86],
                                  FunctionSections.Unknown, true, new ArgumentInfo(ArgumentSections.Action, true)));
            
            // Clear lists no argument slots; its handler accepts any number of arguments,
            // including none.
            list.Add(new TermInfo("Clear", TermType.Function,
                                  string.Empty, FunctionSections.Programming, true));

            return list.ToArray();
        }

        /// <summary>
        /// Initializes the plugin.
        /// </summary>
        public void Initialize()
        {
            // Replaces any earlier dependences array on each call.
            this.dependences = new AssemblyInfo[] { new AssemblyInfo("TalviMex Studio",
                                                    new Version(0, 98),
                                                    new Guid("A37CBA83-B69C-4c71-9992-55FF666763BD")) 
                                                  };
        }
        #endregion

        #region IPluginLowLevelEvaluationFast Members
        
        /// <summary>
        /// result starts as null so every false return leaves nothing behind; entries that are
        /// neither functions nor operators are never handled here.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
        {
            result = null;
            if (value.Type == TermType.Function)
                return HandleFunction(value, context, ref result);
            if (value.Type == TermType.Operator)
                return HandleOperator(value, context, ref result);
            return false;
        }
        #endregion

        #region Other methods

        /// <summary>
        /// Evaluates "&amp;" and "|" by numeric value with short-circuiting, treating 0 as false
        /// and any other value as true, and returns "0" or "1". For example 2 &amp; 3 gives "1",
        /// while 1 &amp; 0 gives "0".
        /// </summary>
        public bool HandleOperator(Entry value, Store context, ref Entry result)
        {
            if (value.Text == "&")
            {
                // Numeric mode is forced for the comparisons; the finally block restores the
                // caller's mode even after an early return or an exception.
                OptimizationType save_opt = context.Optimization;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    for (int i = 0; i < value.ArgsCount; i++)
                    {
                        // Returning on the first zero means the later arguments are never
                        // evaluated.
                        if (Decision.NumericCalculation(value.Items[i], context) == 0.0)
                        {
                            result = new Entry("0");
                            return true;
                        }
                    }
                    result = new Entry("1");
                    return true;
                }
                catch
                {
                    // Any evaluation failure, such as an argument with no numeric value, is
                    // reported as not handled, with result still null.
                    return false;
                }
                finally
                {
                    context.Optimization = save_opt;
                }
            }

            // Mirror of the "&" branch: the first non-zero argument gives "1" without evaluating
            // the rest, and all-zero gives "0".
            if (value.Text == "|")
            {
                OptimizationType save_opt = context.Optimization;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    for (int i = 0; i < value.ArgsCount; i++)
                    {
                        if (Decision.NumericCalculation(value.Items[i], context) != 0.0)
                        {
                            result = new Entry("1");
                            return true;
                        }
                    }
                    result = new Entry("0");
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    context.Optimization = save_opt;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries each supported term in turn by text and argument count; branches that throw
        /// propagate the error, while the matrix, transpose and UnitsOf branches swallow errors and
        /// fall through to the final return false.
        /// </summary>
        public bool HandleFunction(Entry value, Store context, ref Entry result)
        {
            if (value.Text == Functions.For && value.ArgsCount == 3)
            {
                // Loops yield no value, so a null result is returned with true.
                ForIteration(value.Items[0], value.Items[1], value.Items[2], context);
                result = null;
                return true;
            }
            else if (value.Text == Functions.For && value.ArgsCount == 4)
            {
                ForIteration(value.Items[0], value.Items[1], value.Items[2], value.Items[3], context);
                result = null;
                return true;
            }
            else if (value.Text == Functions.While && value.ArgsCount == 2)
            {
                WhileIteration(value.Items[0], value.Items[1], context);
                result = null;
                return true;
            }
            else if (value.Text == Functions.Line && value.ArgsCount >= 3)
            {
                // Preprocesses the items in order and keeps only the last value; the last two
                // items are skipped. For line(a:=1, b:=a+1, 2, 1) the loop runs for i = 0 and 1
                // and the result is the value of b:=a+1.
                for (int i = 0; i < value.ArgsCount - 2; i++)
                {
                    result = Decision.Preprocessing(value.Items[i], context);
                }
                return true;
            }
            else if (value.Text == Functions.If && value.ArgsCount == 3)
            {
                // The condition must evaluate to exactly 0 or 1; any other number throws
                // kBadDataType, which is not caught here. Only the selected branch is
                // preprocessed, and that happens while numeric mode is still set.
                OptimizationType save_opt = context.Optimization;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    TNumber exprval = Decision.NumericCalculation(value.Items[0], context);

                    if (exprval == 0.0)
                        result = value.Items[2];
                    else if (exprval == 1.0)
                        result = value.Items[1];
                    else
                        throw new GeneralException(Errors.kBadDataType);
                    result = Decision.Preprocessing(result, context);
                    return true;
                }
                finally
                {
                    context.Optimization = save_opt;
                }
            }
                     
            else if (value.Text == "try" && value.ArgsCount == 2)
            {
                // SkipClearOnError is raised while the first expression runs and restored in
                // finally, whichever path is taken.
                bool old_value = context.SkipClearOnError;
                context.SkipClearOnError = true;
                try
                {
                    // The first expression is evaluated in the caller's current mode: numeric,
                    // symbolic, or plain preprocessing for any other mode.
                    if (context.Optimization == OptimizationType.Numeric)
                        result = Entry.Create(Decision.NumericCalculation(value.Items[0], context).obj.ToTerms());
                    else if (context.Optimization == OptimizationType.Symbolic)
                        result = Decision.SymbolicCalculation(value.Items[0], context).ToEntry();
                    else
                        result = Decision.Preprocessing(value.Items[0], context);
                    return true;
                }
                catch (Exception ex)
                {
                    // GeneralException supplies localized text through the session profile; other
                    // exceptions use Message.
                    string s = ex is GeneralException ex_ge
                        ? ex_ge.GetErrorText(context.SessionProfile)
                        : ex.Message;

                    // Double quotes become single quotes so the message can be wrapped in double
                    // quotes as one string literal, which is stored under the first built-in
                    // special variable before the handler runs.
                    s = s.Replace("\"", "'");
                    context.AddDefinition(context.SessionProfile.BuiltInSpecialVariables[0].Name, new Entry("\"" + s + "\""));
                    // The handler is evaluated outside the try block, so an error it throws
                    // propagates to the caller.
                    result = Decision.Preprocessing(value.Items[1], context);
                    return true;
                }
                finally
                {
                    context.SkipClearOnError = old_value;
                }
            }
            else if (value.Text == "vectorize" && value.ArgsCount == 1)
            {
                // Preprocesses the argument with IsUnderVectorization set, then spreads the outer
                // function over any mat or sys arguments. For f(M, x) with M a 2x2 matrix, the
                // result is a 2x2 mat whose element i is f(M's element i, x), so scalar arguments
                // repeat in every element.
                bool old_value = context.IsUnderVectorization;
                try
                {
                    context.IsUnderVectorization = true;
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    
                    // A null or argument-less result cannot be spread and is returned as it
                    // stands.
                    if (itemsHandled == null || itemsHandled.Items.Length == 0)
                        result = itemsHandled;
                    else
                    {
                        int rows = 0;
                        int cols = 0;
                        List<Entry> handled = new List<Entry>();
                        foreach(Entry entry in itemsHandled.Items)
                        {
                            Entry itemHandled;
                            // Matrix arguments are kept as they are. Other operator or function
                            // arguments are evaluated again, el with more than two arguments as an
                            // element lookup and anything else wrapped in vectorize so nested
                            // calls spread too. Plain operands pass through unchanged.
                            if (!(entry.Type == TermType.Function && (entry.Text == Functions.Mat || entry.Text == Functions.Sys)
                                && entry.Items.Length > 2))
                            {
                                if (entry.Type == TermType.Operator || entry.Type == TermType.Function)
                                {
                                    if (entry.Text == Functions.El && entry.Type == TermType.Function && entry.ArgsCount > 2)
                                        Elements.TryGetElementByIndex(entry, context, out itemHandled);
                                    else
                                        // In this case we must wait until we receive all the arguments
                                        itemHandled = Decision.Preprocessing(new Entry(value.Text, value.Type, entry),
                                                                              context);
                                }
                                else
                                    itemHandled = entry;
                            }
                            else
                                itemHandled = entry;
      
                            // Only entries that are still mat or sys with trailing size items
                            // affect the shape; their last two items hold the row and column
                            // counts as text.
                            if (itemHandled.Type == TermType.Function && (itemHandled.Text == Functions.Mat
                                || itemHandled.Text == Functions.Sys) && itemHandled.Items.Length > 2)
                            {
                                int r = Convert.ToInt32(itemHandled.Items[itemHandled.Items.Length - 2].Text);
                                int c = Convert.ToInt32(itemHandled.Items[itemHandled.Items.Length - 1].Text);

                                // The first positive size seen fixes the shape, and any later
                                // matrix argument of another size throws kDifferentSizeArray.
                                if (rows == 0 && r > 0) rows = r;
                                else if (rows > 0 && rows != r) throw new GeneralException(Errors.kDifferentSizeArray);

                                if (cols == 0 && c > 0) cols = c;
                                else if (cols > 0 && cols != c) throw new GeneralException(Errors.kDifferentSizeArray);
                            }

                            handled.Add(itemHandled);
                        }

                        // The product stays 0 when no argument was a sized matrix, in which case
                        // the preprocessed entry is the result.
                        if (rows * cols > 0)
                        {
                            // rows * cols element slots plus two trailing items for the row and
                            // column counts.
                            Entry[] argsMatrix = new Entry[rows * cols + 2];
                            result = new Entry(Functions.Mat, TermType.Function, argsMatrix);
                            argsMatrix[argsMatrix.Length - 2] = new Entry(rows.ToString());
                            argsMatrix[argsMatrix.Length - 1] = new Entry(cols.ToString());

                            for (int i = 0; i < (argsMatrix.Length - 2); i++)
                            {
                                // Each element is a new call with the same text and type as the
                                // preprocessed argument and its own argument array.
                                Entry[] args = new Entry[itemsHandled.ArgsCount];
                                argsMatrix[i] = new Entry(itemsHandled.Text, itemsHandled.Type, args);

                                for (int j = 0; j < handled.Count; j++)
                                {
                                    Entry item = handled[j];

                                    // Element i of a matrix argument goes into slot j; scalar
                                    // arguments are shared by every element.
                                    if (item.Type == TermType.Function && (item.Text == Functions.Mat
                                      || item.Text == Functions.Sys) && item.Items.Length > 2)
                                        args[j] = item.Items[i];
                                    else
                                        args[j] = item;
                                }
                            }
                        }
                        else
                            result = itemsHandled;
                    }
                }
                finally
                {
                    context.IsUnderVectorization = old_value;
                }

                // The flag has been restored by this point, so each item is preprocessed again in
                // the caller's vectorization mode; for a mat result that includes the two trailing
                // size items.
                if (result == null)
                    return true;
                Entry items = new Entry(result.Text, result.Type, new Entry[result.Items.Length]);
                for (int i = 0; i < result.Items.Length; i++)
                {
                    items.Items[i] = Decision.Preprocessing(result.Items[i], context);
                }
                result = items;
                
                return true;
            }
                
            else if (value.Text == Functions.Length && value.ArgsCount == 1)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);

                    // Any failure from here on, including a non-numeric size, lands in the empty
                    // catch and the branch falls through to return false.
                    Int32 length = itemsHandled.Items.Length;

                    // Only a mat with trailing size items is handled; length is rows times cols,
                    // so mat(1,2,3,4,5,6,2,3) gives "6".
                    if (itemsHandled.Type == TermType.Function && itemsHandled.Text == Functions.Mat
                      && itemsHandled.ArgsCount > 2)
                    {
                        result = new Entry(Convert.ToString(Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 1].Text)
                                                              * Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 2].Text)));
                        return true;
                    }
                }
                catch
                {
                }
            }

            else if (value.Text == Functions.Rows && value.ArgsCount == 1)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    if (itemsHandled.Type == TermType.Function && itemsHandled.Text == Functions.Mat
                      && itemsHandled.ArgsCount > 2)
                    {
                        // Returns the row-count item of the matrix itself, not a new number.
                        result = itemsHandled.Items[itemsHandled.Items.Length - 2];
                        return true;
                    }
                }
                catch
                {
                }
            }
                
            else if (value.Text == Functions.Cols && value.ArgsCount == 1)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    if (itemsHandled.Type == TermType.Function && itemsHandled.Text == Functions.Mat
                      && itemsHandled.ArgsCount > 2)
                    {
                        // The column count is the last item of a mat entry.
                        result = itemsHandled.Items[itemsHandled.Items.Length - 1];
                        return true;
                    }
                }
                catch
                {
                }
            }
            
            else if (value.Text == Functions.Row && value.ArgsCount == 2)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    if (itemsHandled.Type == TermType.Function && itemsHandled.Text == Functions.Mat
                      && itemsHandled.ArgsCount > 2)
                    {
                        // The requested row is 1-based and converted to a 0-based index.
                        int index = Convert.ToInt32(Decision.NumericCalculation(value.Items[1], context).obj.ToDouble()) - 1;
                        int rows = Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 2].Text);
                        int cols = Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 1].Text);

                        // This exception is caught by the empty catch below, so an out-of-range
                        // index makes the branch fall through to return false.
                        if (rows <= index || index < 0) throw new GeneralException(Errors.kBadDataType);
                        
                        // Builds a 1 x cols mat from the selected row.
                        Entry[] rargsMat = new Entry[cols + 2];
                        rargsMat[rargsMat.Length - 2] = new Entry("1");
                        rargsMat[rargsMat.Length - 1] = new Entry(cols.ToString());
                        result = new Entry(Functions.Mat, TermType.Function, rargsMat);

                        // Elements are stored row by row, so row index r starts at item r * cols.
                        // For a 2x3 matrix, row(M, 2) gives index 1 and copies items 3, 4 and 5.
                        for (int i = 0, j = cols; i < j; i++)
                            rargsMat[i] = itemsHandled.Items[i + index * cols];
                        return true;
                    }
                }
                catch
                {
                }
            }
            
            else if (value.Text == Functions.Col && value.ArgsCount == 2)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    if (itemsHandled.Type == TermType.Function && itemsHandled.Text == Functions.Mat
                      && itemsHandled.ArgsCount > 2)
                    {
                        // Same 1-based to 0-based conversion as the row branch; an index outside
                        // 1..cols throws and is caught by the empty catch.
                        int index = Convert.ToInt32(Decision.NumericCalculation(value.Items[1], context).obj.ToDouble()) - 1;
                        int rows = Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 2].Text);
                        int cols = Convert.ToInt32(itemsHandled.Items[itemsHandled.Items.Length - 1].Text);

                        if (cols <= index || index < 0) throw new GeneralException(Errors.kBadDataType);

                        // Builds a rows x 1 mat from the selected column.
                        Entry[] rargsMat = new Entry[rows + 2];
                        rargsMat[rargsMat.Length - 2] = new Entry(rows.ToString());
                        rargsMat[rargsMat.Length - 1] = new Entry("1");
                        result = new Entry(Functions.Mat, TermType.Function, rargsMat);

                        // Column index c takes items c, c + cols, c + 2 * cols and so on. For a
                        // 2x3 matrix, col(M, 3) gives index 2 and copies items 2 and 5.
                        for (int i = 0, j = rows; i < j; i++)
                            rargsMat[i] = itemsHandled.Items[index + i * cols];
                        return true;
                    }
                }
                catch
                {
                }
            }

            else if (value.Text == "transpose" && value.ArgsCount == 1)
            {
                try
                {
                    Entry itemsHandled = Decision.Preprocessing(value.Items[0], context);
                    // The preprocessed argument is wrapped back into a transpose call and
                    // simplified symbolically; any failure falls through to return false.
                    result = TalviMex.Math.Symbolic.Expression.SimplifyEx(
                      new Entry(value.Text, value.Type, itemsHandled), context).ToEntry();
                    return true;
                }
                catch
                {
                }
            }
            
            else if (value.Text == Functions.Range && value.ArgsCount == 2)
            {
                // Range runs in numeric mode with no explicit step; the finally block restores the
                // caller's mode.
                OptimizationType save_opt = context.Optimization;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    result = Range(value.Items[0], value.Items[1], null, context);
                    return true;
                }
                finally
                {
                    context.Optimization = save_opt;
                }
            }
            
            else if (value.Text == Functions.Range && value.ArgsCount == 3)
            {
                // Same as the two-argument form, with the third argument used by Range to derive
                // the step.
                OptimizationType save_opt = context.Optimization;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    result = Range(value.Items[0], value.Items[1], value.Items[2], context);
                    return true;
                }
                finally
                {
                    context.Optimization = save_opt;
                }
            }

            else if (value.Text == Functions.Sum && value.ArgsCount == 1)
            {
                // Sums the elements of one vector or matrix by joining them with a two-argument
                // "+".
                result = ForIterationFunc(value.Items[0], new Term("+", TermType.Operator, 2), context);
                return true;
            }

            else if (value.Text == Functions.Sum && value.ArgsCount == 4)
            {
                // ForIterationFunc4 sets its flag to false when the loop fails, so the entry is
                // reported as not handled and result is null.
                result = ForIterationFunc4(value, new Term("+", TermType.Operator, 2), context, out bool sum);
                return sum;
            }

            else if (value.Text == Functions.Product && value.ArgsCount == 4)
            {
                // Product differs from the four-argument sum only in the operator passed.
                result = ForIterationFunc4(value, new Term("*", TermType.Operator, 2), context, out bool prod);
                return prod;
            }
            
            else if (value.Text == "UnitsOf" && value.ArgsCount == 1)
            {
                try
                {
                    // Takes the symbolic value, reduces it to its units, and clears the sign, so a
                    // negative quantity reports positive units; any failure falls through to
                    // return false.
                    MItem item = Decision.SymbolicCalculation(value.Items[0], context);
                    item = UnitsOf(item, context);
                    item.Negative = false;
                    result = item.ToEntry();
                    
                    return true;
                }
                catch
                {
                }
            }

            else if (value.Text == "appVersion" && value.ArgsCount == 1)
            {
                // The argument is truncated to an int. A negative value selects the context's
                // generator version with -n components, and any other value selects the
                // application version with n components. The text is wrapped in double quotes so
                // the result is a string.
                int roundTrip = (int)Decision.NumericCalculation(value.Items[0], context).obj.ToDouble();
                if (roundTrip < 0)
                    result = new Entry($"{"\""}{context.GeneratorVersion.ToString(-roundTrip)}{"\""}");
                else
                    result = new Entry($"{"\""}{GlobalProfile.Info.Version.ToString(roundTrip)}{"\""}");

                return true;
            }

            else if (value.Text == Functions.Eval && value.ArgsCount == 1)
            {
                // The argument is preprocessed in numeric mode with IsDefProcessing off, and both
                // flags are restored before the value is computed.
                OptimizationType save_opt = context.Optimization;
                bool save_isDef = context.IsDefProcessing;
                Entry item;
                try
                {
                    context.Optimization = OptimizationType.Numeric;
                    context.IsDefProcessing = false;                   
                    item = Decision.Preprocessing(value.Items[0], context);
                }
                finally
                {
                    context.Optimization = save_opt;
                    context.IsDefProcessing = save_isDef;
                }

                try
                {
                    // The value is turned into terms through ToTerms, using the session's numeric
                    // fraction setting and midpoint rounding to even.
                    TNumber num = Expression.Calculate(item, context);
                    result = Entry.Create(num.obj.ToTerms(15, 15, context.FractionsTypeNumeric, false, false, MidpointRounding.ToEven));
                }
                catch (NotDefinedException)
                {
                    // An undefined name leaves an eval call around the preprocessed argument
                    // instead of failing; other exceptions propagate.
                    result = new Entry(value.Text, value.Type, item);
                }
                return true;
            }

            else if (value.Text == "Clear")
            {
                // Every argument is cleared from the store, and "1" is returned for any argument
                // count.
                foreach (Entry entry in value.Items)
                    context.Clear(entry);

                result = new Entry("1");
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Empty; the class holds only the dependences array.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
        
        #region Auxiliary Methods
        /// <summary>
        /// Reduces a symbolic value to its units by recursion, replacing arguments in place. Plain
        /// numeric operands become 1 and operands starting with a single quote are kept as unit
        /// names. For example 3 * 'm becomes 1 * 'm, and a value containing no units becomes 1.
        /// </summary>
        private static MItem UnitsOf(MItem item, Store context)
        {
            // Undefined names throw NotDefinedException before any reduction.
            if (!context.IsDefined(item, true))
                throw new NotDefinedException(item);
            // String operands, which start with a double quote, are returned unchanged.
            if (item.Type == TermType.Operand && item.Text.StartsWith("\""))
                return item;
            if (item.Type == TermType.Operand && !item.Text.StartsWith("'"))
                return Constants.OneCopy;
            if (item.Type != TermType.Operand)
            {
                int count = item.ArgsCount;
                // The trailing row and column counts of a mat or sys are left alone, as is the
                // exponent of "^", so 'm^2 reduces only its base.
                if (item.Type == TermType.Function && item.ArgsCount > 3)
                    if (item.Text == Functions.Mat || item.Text == Functions.Sys)
                        count -= 2;
                if (item.Type == TermType.Operator && item.Text == "^")
                    count--;
                for (int i = 0; i < count; i++)
                {
                    item[i] = UnitsOf(item[i], context);
                    // Signs are cleared on each reduced argument so a negative factor does not
                    // change the units.
                    item[i].Negative = false;
                }
                // A sum whose arguments still contain units throws kMixingUiits after reduction.
                if (!item.ContainsUnits())
                    return Constants.OneCopy;
                else if (item.Type == TermType.Operator && item.Text == "+")
                    throw new MathException(Errors.kMixingUiits, item);
            }
            return item;
        }
        #endregion

        #region Opcodes Methods
        /// <summary>
        /// Three-argument for: c0 must be a bare variable name, and c1 is evaluated symbolically
        /// once. A mat result supplies its elements without the two trailing size items, and any
        /// other value is used as a single pass. For for(i, mat(1,2,3,3,1), body) the body runs
        /// with i = 1, 2 and 3.
        /// </summary>
        private static void ForIteration(TalviMex.Manager.Entry c0, TalviMex.Manager.Entry c1,
                                         TalviMex.Manager.Entry c2, TalviMex.Math.Store store)
        {
            if (c0.ArgsCount > 0)
                throw new GeneralException(Errors.kBadDataType);
            MItem arg1 = Decision.SymbolicCalculation(c1, store);
            MItem[] range;
            int count;
            if ((arg1.Type != TermType.Function) || (arg1.Text != Functions.Mat))
            {
                range = new MItem[] { arg1 };
                count = range.Length;
            }
            else
            {
                range = arg1.Items;
                count = range.Length - 2;
            }

            string varName = c0.GetVeryFirstLeast().Text;
            // The variable is defined once, and each pass only updates that store row with the
            // next value.
            int row = store.AddDefinition(varName, null);

            for (int i = 0; i < count; i++)
            {
                store.UpdateAt(row, range[i].ToEntry());
                try
                {
                    Decision.Preprocessing(c2, store);
                }
                catch (Decision.RuleException ex)
                {
                    // A RuleException whose message is "break" ends the loop; any other
                    // RuleException skips the rest of the current pass, and other exceptions
                    // propagate.
                    if (ex.Message == "break")
                        break;
                }

                WorkingThread.Verify(true);
            }
        }

        /// <summary>
        /// Four-argument for: c0 initialises the variable, c1 is the condition, c2 the step and c3
        /// the body, which runs before the step on each pass.
        /// </summary>
        private static void ForIteration(TalviMex.Manager.Entry c0, TalviMex.Manager.Entry c1,
                                         TalviMex.Manager.Entry c2, TalviMex.Manager.Entry c3, TalviMex.Math.Store store)
        {
            // The loop variable is the very first leaf of c0.
            Entry variableInit = new Entry(c0.GetVeryFirstLeast());
            Entry variableCond = new Entry(c0);
            try
            {
                // The entry built from c0 gets its first item replaced by 0 and its text set to
                // "+", so an init such as i := 5 evaluates as 0 + 5 = 5, which becomes the
                // variable's starting value. Any failure here becomes kSyntaxError.
                variableCond.Items[0] = new Entry("0");
                variableCond.Text = "+";
                TNumber value = Decision.NumericCalculation(variableCond, store);
                store.AddDefinition(variableInit.Text, Entry.Create(value.obj.ToTerms()));
            }
            catch
            {
                throw new GeneralException(Errors.kSyntaxError);
            }

            while (true)
            {
                bool condition = false;
                try
                {
                    // The condition holds only when it equals 1; if numeric evaluation throws, it
                    // is retried symbolically and compared with Constants.One.
                    condition = Decision.NumericCalculation(c1, store) == 1.0;
                }
                catch
                {
                    condition = Decision.SymbolicCalculation(c1, store) == Constants.One;
                }
                if (!condition)
                    break;
                try
                {
                    Decision.Preprocessing(c3, store);
                }
                catch (Decision.RuleException ex)
                {
                    // A "break" RuleException leaves before the step runs; other RuleExceptions
                    // from the body still let the step run.
                    if (ex.Message == "break")
                        break;
                }
                Decision.Preprocessing(c2, store);
                WorkingThread.Verify(true);
            }
        }
        
        /// <summary>
        /// Runs c1 while c0 evaluates to 1, testing numerically first and falling back to a
        /// symbolic comparison with Constants.One when numeric evaluation throws. A "break"
        /// RuleException stops the loop, and any other RuleException ends only the current pass.
        /// </summary>
        private static void WhileIteration(TalviMex.Manager.Entry c0, TalviMex.Manager.Entry c1,
            TalviMex.Math.Store store)
        {
            while (true)
            {
                bool condition = false;
                try { condition = Decision.NumericCalculation(c0, store) == 1.0; }
                catch { condition = Decision.SymbolicCalculation(c0, store) == Constants.One; }
                if (!condition)
                    break;
                try
                {
                    Decision.Preprocessing(c1, store);
                }
                catch (Decision.RuleException ex)
                {
                    if (ex.Message == "break")
                        break;
                }
                WorkingThread.Verify(true);
            }
        }
        
        /// <summary>
        /// Builds a column vector from begin to end. The optional third argument is the second
        /// value of the sequence, not the increment, so the step is that value minus begin, rounded
        /// to 15.
        /// </summary>
        private static Entry Range(Entry c0, Entry c1, Entry c2, Store store)
        {
            TNumber beginV = Decision.NumericCalculation(c0, store);
            TNumber endV = Decision.NumericCalculation(c1, store);
            Entry step = c2 == null ? null : Decision.Preprocessing(c2, store);

            double _begin = beginV.obj.ToDouble();
            double _end = endV.obj.ToDouble();
            // NaN bounds are refused with kIRregularArgumentValue.
            if ((double.IsNaN(_begin)) || (double.IsNaN(_end)))
                throw new GeneralException(Errors.kIRregularArgumentValue);

            // With no third argument the step is +1 or -1 toward the end and carries begin's
            // units. For begin == end this gives -1, a zero span and a single element.
            TNumber calcStep = step == null
                ? (TNumber)(new TDouble(beginV < endV ? 1 : -1) { Units = new MItem(beginV.obj.Units) })
                : (Expression.Calculate(step, store) - beginV).Round(15);
            // The step must point from begin toward end unless the two are equal; otherwise
            // kBadDataType is thrown.
            if ((0 < calcStep && beginV < endV) || (0 > calcStep && beginV > endV) || (beginV == endV)) { }
            else throw new GeneralException(Errors.kBadDataType);
     
            // Count is the span divided by the step, truncated, plus one. range(1, 10, 4) has step
            // 3 and gives 9/3 + 1 = 4 values: 1, 4, 7, 10. range(1, 2, 1.4) has step 0.4 and gives
            // 2 + 1 = 3 values: 1, 1.4, 1.8.
            int maxCount = (int)Math.Abs(((endV - beginV) / calcStep).obj.ToDouble()) + 1;
            List<Term> ltermRet = new List<Term>(maxCount * 2 + 3);
            for (int i = 0; i < maxCount; i++)
            {
                // Each value's terms are appended and begin is advanced by the step, so values
                // accumulate from begin rather than being computed by multiplication.
                ltermRet.AddRange(beginV.obj.ToTerms());
                beginV += calcStep;
            }
            // Terms are in postfix order, with arguments before the function term that names their
            // count, so maxCount, 1 and mat with maxCount + 2 arguments make a maxCount x 1
            // matrix.
            ltermRet.AddRange(new Term[]{
                new Term(maxCount.ToString(), TermType.Operand, 0),
                new Term("1", TermType.Operand, 0),
                new Term(Functions.Mat, TermType.Function, maxCount + 2),
            });
            return Entry.Create(ltermRet);
        }

        /// <summary>
        /// Joins a matrix's elements with copies of the given operator in postfix order. The
        /// symbolic result must end in a mat term with at least three arguments, or kBadDataType is
        /// thrown.
        /// </summary>
        private static Entry ForIterationFunc(TalviMex.Manager.Entry c0,
                                              IPrimitive funcOperator, Store store)
        {
            Term[] itemsProcessed = Decision.SymbolicCalculation(c0, store).ToTerms();

            if (itemsProcessed[itemsProcessed.Length - 1].Text != Functions.Mat
                || itemsProcessed[itemsProcessed.Length - 1].Type != TermType.Function
                || itemsProcessed[itemsProcessed.Length - 1].ArgsCount < 3)
                throw new GeneralException(Errors.kBadDataType);

            Term[] tterm = new Term[(itemsProcessed.Length - 3) // terms before mat()
                                    + (itemsProcessed[itemsProcessed.Length - 1].ArgsCount - 4) // mat(...,rows,cols)
                                    + 1]; // For the operator we put afterwards
            // Copies every term except the trailing row count, column count and mat term; the copy
            // order has no effect on the result.
            for (int i = itemsProcessed.Length - 3 - 1; i >= 0; i--)
            {
                tterm[i] = itemsProcessed[i];
                WorkingThread.Verify(true);
            }

            // Fills the tail with element count minus one operators. For terms 1 2 3 3 1 mat
            // (length 6, five mat arguments) the array has 5 slots: 1 2 3 + +, which evaluates to
            // 6.
            for (int i = itemsProcessed.Length - 3; i < tterm.Length; i++)
                tterm[i] = new Term(funcOperator);

            // Try to calculate this
            try
            {
                return Entry.Create(Expression.Calculate(tterm, store).obj.ToTerms());
            }
            catch
            {
                // No problems, leave it in tterm unevaluated
            }
            return Entry.Create(tterm);
        }

        /// <summary>
        /// Accumulates Items[0], held in var, over integer values of the index named by Items[1],
        /// held in expr, from Items[2] to Items[3]. It sets toReturn to false and returns null when
        /// the loop fails. For sum(i^2, i, 1, 3) the values are 1, 4 and 9, giving 14.
        /// </summary>
        private static Entry ForIterationFunc4(TalviMex.Manager.Entry value, Term funcOperator, Store context,
                                               out bool toReturn)
        {
            Entry var = value.Items[0];
            Entry expr = value.Items[1];
            Entry bInit = value.Items[2];
            Entry bEnd = value.Items[3];

            // The index must be a single operand that is not text, a number or an empty
            // placeholder; each case throws its own exception before anything is defined.
            if (expr.Type != TermType.Operand)
                throw new MathException(Errors.kBadDataType, expr);
            if (MathMethods.IsTextOrNumber(expr))
                throw new MathException(Errors.kInvalidArgumentName, expr);
            if (expr.Text == "#")
                throw new EmptyPlaceholderException(TermType.Operand);
            Term[] varTerms = expr.ToTermsList().ToArray();

            TNumber begin = Decision.NumericCalculation(bInit, context);
            TNumber end = Decision.NumericCalculation(bEnd, context);

            if (varTerms.Length > 1)
                throw new GeneralException(Errors.kBadDataType);
            double _begin = begin.obj.ToDouble();
            double _end = end.obj.ToDouble();
            // Both bounds must be whole numbers, or kSyntaxError is thrown.
            if (_end != (int)_end || _begin != (int)_begin)
                throw new GeneralException(Errors.kSyntaxError);
            // Reversed bounds are swapped, so sum(x, i, 3, 1) covers the same values as sum(x, i,
            // 1, 3).
            if (_end < _begin)
            {
                double aux = _begin;
                _begin = _end;
                _end = aux;
            }
            int maxCount = (int)_end - (int)_begin + 1;
            // The index gets its own store row, set to each integer in turn and removed in the
            // finally block whatever the outcome.
            int row = context.AppendDefinition(varTerms[0].Text, new Term[] { }, null);
            List<Term> ltermRet = new List<Term>();
            TNumber val = null;
            bool toIterate = true;
            try
            {
                for (int i = 0, j = (int)_begin; i < maxCount; i++, j++)
                {
                    context.UpdateAt(row, new Entry(j.ToString()));

                    Entry varProcessed = Decision.Preprocessing(var, context);

                    // The accumulation stays numeric while every term evaluates; the first term
                    // that cannot be calculated switches to building an unevaluated expression.
                    if (toIterate)
                    {
                        try
                        {
                            TNumber valCal = Expression.Calculate(varProcessed, context);
                            if (i == 0)
                                val = valCal;
                            else if (funcOperator.Text == "+")
                                val += valCal;
                            else if (funcOperator.Text == "*")
                                val *= valCal;
                        }
                        catch (Exception ex)
                        {
                            // An undefined name is rethrown while definitions are being processed
                            // or in numeric mode; the outer catch then reports the whole call as
                            // not handled.
                            if (ex is NotDefinedException)
                                if (context.IsDefProcessing || context.Optimization == OptimizationType.Numeric)
                                    throw;

                            toIterate = false;
                            // The numeric total so far becomes the first operand of the postfix
                            // expression. If the term at i = 2 fails after v0 and v1, the terms
                            // continue as (v0+v1), term2, "+".
                            if (val != null)
                                ltermRet.AddRange(val.obj.ToTerms());
                        }
                    }

                    if (!toIterate)
                    {
                        ltermRet.AddRange(varProcessed.ToTermsList());
                        // No operator follows the first term, so a failure at i = 0 starts the
                        // expression with that term alone.
                        if (i > 0)
                            ltermRet.Add(funcOperator);
                    }

                    WorkingThread.Verify(true);
                }
            }
            catch
            {
                // Any exception inside the loop clears the index row, sets the flag to false and
                // returns null; the finally block still removes the row.
                context.UpdateAt(row, null);
                toReturn = false;
                return null;
            }
            finally
            {
                context.RemoveAt(row);
            }
            toReturn = true;
            // In numeric mode val holds the combined total of every term; otherwise the postfix
            // terms gathered in ltermRet form the result.
            if (toIterate)
                return Entry.Create(val.obj.ToTerms());
            return Entry.Create(ltermRet);
        }
        #endregion
    }
}
