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
			Stack<MItem> stItm = new Stack<MItem>();
			foreach (Term t in value)
			{
				MItem[] arr = new MItem[t.ArgsCount];
				for (int i = arr.Length - 1; i >= 0; i--)
					arr[i] = stItm.Pop();
				switch (t.Type)
				{
					case TermType.Operator:
						stItm.Push(new MItem(arr, t.Text, TermType.Operator, TermOrigin.HardText, false, false, true));
						break;
					case TermType.Function:
						stItm.Push(MItem.Create(arr, t.Text, TermType.Function, TermOrigin.Default, false, false, true));
						break;
					case TermType.Bracket:
						stItm.Push(arr[0]);
						break;
					case TermType.Operand:
						stItm.Push(new MItem(MathMethods.SetSystemSeparator(t.Text))); 
						break;
				}
			}
			return Expansion.Prepare(stItm.Pop());
		}

		/// <summary>
		/// Converts Entry to MItem.
		/// </summary>
		public static MItem ToMItem(Entry value)
		{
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
