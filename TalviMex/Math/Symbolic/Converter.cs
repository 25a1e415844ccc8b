/*
 * Builds MItem trees from parsed formulas, either from a postfix Term sequence or from a nested
 * Entry tree, by mapping each term kind to a node and passing the result through
 * Expansion.Prepare.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
	/// <summary>
	/// Converter terms&lt;&gt;MItem.
	/// </summary>
	public class Converter
	{
		/// <summary>
		/// Converts Term[] to MItem.
		/// </summary>
		public static MItem ToMItem(Term[] value)
		{
			// Evaluates the terms as postfix. Each term pops its ArgsCount operands, filled from
			// the end to keep their order, and pushes one node. An empty or short sequence makes
			// Pop throw InvalidOperationException, and a term type not listed pushes nothing.
			Stack<MItem> stack = new Stack<MItem>();
			foreach (Term t in value)
			{
				MItem[] args = new MItem[t.ArgsCount];
				for (int i = args.Length - 1; i >= 0; i--)
					args[i] = stack.Pop();
				switch (t.Type)
				{
					case TermType.Operator:
						stack.Push(new MItem(args, t.Text, TermType.Operator, TermOrigin.HardText, false, false, true));
						break;
					case TermType.Function:
						stack.Push(MItem.Create(args, t.Text, TermType.Function, TermOrigin.Default, false, false, true));
						break;
					case TermType.Bracket:
						stack.Push(args[0]);
						break;
					case TermType.Operand:
						stack.Push(new MItem(MathMethods.SetSystemSeparator(t.Text))); 
						break;
				}
			}
			return Expansion.Prepare(stack.Pop());
		}

		/// <summary>
		/// Converts Entry to MItem.
		/// </summary>
		public static MItem ToMItem(Entry value)
		{
			// Children are converted first, so Expansion.Prepare runs at every level here, not
			// only at the root. A bracket needs at least one child, and an unknown type throws.
			MItem[] children = new MItem[value.Items.Length];
			for (int i = children.Length - 1; i >= 0; i--)
				children[i] = ToMItem(value.Items[i]);

			MItem result;
			switch (value.Type)
			{
				case TermType.Operator:
					result = new MItem(children, value.Text, TermType.Operator, TermOrigin.HardText, false, false, true);
					break;
				case TermType.Function:
					result = MItem.Create(children, value.Text, TermType.Function, TermOrigin.Default, false, false, true);
					break;
				case TermType.Bracket:
                    result = children[0];
					break;
				case TermType.Operand:
                    result = new MItem(MathMethods.SetSystemSeparator(value.Text)); 
                    break;
                default:
					throw new NotImplementedException();
			}
			return Expansion.Prepare(result);
		}
	}
}
