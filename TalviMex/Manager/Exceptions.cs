/*
 * Defines the exceptions the manager and math code throw, each carrying an Errors value that maps
 * to a localized message. GeneralException stores the id and turns it into text through the
 * session profile's language strings. MathException adds the offending term, and the smaller
 * subclasses derive the id from their constructor argument. GlobalParams holds the session profile
 * in a static field set through a write-only property.
 */
using System;

namespace TalviMex.Manager {
public class GeneralException : Exception {

	public Errors ErrorId;

	/// <summary>
	/// Gives the enum member name, not localized text; GetErrorText produces the user-facing
	/// string.
	/// </summary>
	public override string Message {
		get {
			return ErrorId.ToString();
		}
	}

	public GeneralException(Errors errorId) {
		ErrorId = errorId;
	}

	/// <summary>
	/// Indexes StringsErrors by the enum's numeric value, so that array must be ordered like
	/// Errors; NoError returns an empty string without touching the profile.
	/// </summary>
	public string GetErrorText(SessionProfile sessionProfile) {
		if (ErrorId == Errors.NoError) return string.Empty;
		else
			return sessionProfile.CurrentLanguage.StringsErrors[(int)ErrorId];
	}

	public static string GetErrorText(SessionProfile sessionProfile, Errors errorId) {
		if (errorId == Errors.NoError) return string.Empty;
		else
			return sessionProfile.CurrentLanguage.StringsErrors[(int)errorId];
	}

	/// <summary>
	/// Any exception not derived from GeneralException, including null, is reported as
	/// CriticalError.
	/// </summary>
	public static Errors GetErrorId(Exception e) {
		if (!(e is GeneralException)) return Errors.CriticalError;
		return ((GeneralException)e).ErrorId;
	}
}

public class MathException : GeneralException {

	public Term Element { get; private set; }
	public MathException(Errors errorId) : base(errorId) { Element = Term.Empty; }
	public MathException(Errors errorId, Term element) : base(errorId) { Element = element; }
	/// <summary>
	/// An Entry contributes its Tag when one is set, otherwise its ToTerm() result; any other
	/// non-Term primitive is wrapped in a new Term.
	/// </summary>
	public MathException(Errors errorId, IPrimitive element) : base(errorId) {
		if (element is Entry) {
			var entry = element as Entry;
			Element = (entry.Tag ?? entry.ToTerm());
		}
		else if (element is Term)
			Element = element as Term;
		else
			Element = new Term(element);
	}
}

public class InterruptCalculationException : GeneralException {
	public InterruptCalculationException() : base(Errors.ProcessingInterruptedByUser) { }
}

public class EmptyPlaceholderException : MathException {
	public EmptyPlaceholderException(TermType type)
		: base(
		  type == TermType.Operand ? Errors.Operand : Errors.Operator,
		  type == TermType.Operand ? new Term("#", TermType.Operand, 0) : new Term("#", TermType.Operator, -1)) {
	}
}

public class NotDefinedException : MathException {
	public NotDefinedException(IPrimitive variable)
		: base(variable.Type == TermType.Function ? Errors.UnknownFunction : Errors.UndefinedVariable, variable) {
	}
}

public class GlobalParams : GlobalProfile {
	internal static SessionProfile currentSessionProfile;
	internal static SessionProfile CurrentSessionProfile { set { GlobalParams.currentSessionProfile = value; } }
}
}
