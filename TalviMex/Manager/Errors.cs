namespace TalviMex.Manager {

	/// <summary>
	/// Contains the error codes.
	/// </summary>
	public enum Errors {

		/// <summary>
		/// No error.
		/// </summary>
		NoError = -1,

		/// <summary>
		/// Empty part of expression.
		/// </summary>
		EmptyElements = 0,

		/// <summary>
		/// Excessive of operators
		/// </summary>
		EmptyOperators,

		/// <summary>
		/// Some operator is not defined.
		/// </summary>
		NotDefined,

		/// <summary>
		/// Systems of equations are not supported.
		/// </summary>
		SystemsNotSupported,

		/// <summary>
		/// Function argument must be scalar.
		/// </summary>
		ArgumentMustBeScalar,

		/// <summary>
		/// Limits must be integers.
		/// </summary>
		LimitsMustBeInteger,

		/// <summary>
		/// Can not replace the variable <br />
		/// (invalid types, read-only, or in other cases).
		/// </summary>
		TypeConversionError,

		/// <summary>
		/// Function argument can not be zero.
		/// </summary>
		ArgumentCanNotBeZero,

		/// <summary>
		/// No result returned.
		/// </summary>
		NoResult,

		/// <summary>
		/// Internal error.
		/// </summary>
		CriticalError,

		/// <summary>
		/// Refreshing page started
		/// </summary>
		RestorationStarted,

		/// <summary>
		/// Error is caused by uncertainty.
		/// </summary>
		Uncertainty,

		/// <summary>
		/// For example: GCD, LCM, ED, Fibonacci, Binomial.
		/// </summary>
		ArgumentMustBePositiveInteger,

		/// <summary>
		/// Calculation accurate results require high accuracy calculations.
		/// </summary>
		RoundingCoefficientError,

		/// <summary>
		/// Must specify variable of integration in function to integrate.
		/// </summary>
		VariableOfIntegrationNotSpecified,

		/// <summary>
		/// For example: Root is real but limits are complex.
		/// </summary>
		LimitsMustBeReal,

		/// <summary>
		/// For example: Plot3D.
		/// </summary>
		NoRealRoots,

		/// <summary>
		/// Inequalities are not supported.
		/// </summary>
		InequalitiesNotSupported,

		/// <summary>
		/// File not found.
		/// </summary>
		CanNotFindFile,

		/// <summary>
		/// Name can not start with number.
		/// </summary>
		CanNotStartsWithNumber,

		/// <summary>
		/// This control can not be displayed.
		/// </summary>
		ControlCanNotBeDisplayed,

		/// <summary>
		/// File can not be open without errors.
		/// </summary>
		XMCDFileCanNotBeFullyParsed,

		/// <summary>
		/// Real part must be more than zero.
		/// </summary>
		RealPartMustBeMoreThanZero,

		/// <summary>
		/// File can not be saved without diagnostics.
		/// </summary>
		XMCDFileCanNotBeFullySaved,

		/// <summary>
		/// Names and vector sizes are different.
		/// </summary>
		DimensionsDifferent,

		/// <summary>
		/// Processing was canceled.
		/// </summary>
		ProcessingInterruptedByUser,

		/// <summary>
		/// Vectors required as arguments.
		/// </summary>
		ArgumentMustBeVector,

		/// <summary>
		/// This file can be opened only with newer TalviMex Studio
		/// </summary>
		FileRequiresNewerProgram,

		/// <summary>
		/// This file can be opened only with newer TalviMex Studio plugin
		/// "%1"
		/// </summary>
		FileRequiresNewerPlugin,

		/// <summary>
		/// This file require plugin "%1" 
		/// </summary>
		FileRequiresForPlugin,

		/// <summary>
		/// Alerts occured when opening the file
		/// </summary>
		AlertsOccuredOnFileOpen,

		/// <summary>
		/// File can be opened with errors
		/// </summary>
		FileCanBeOpenedWithErrors,

		/// <summary>
		/// Symbolic engine failed to start
		/// </summary>
		PluginCannotBeEnabled,

		/// <summary>
		/// This plugin can be used only with newer TalviMex Studio
		/// </summary>
		PluginRequiresNewerProgram,

		/// <summary>
		/// This plugin can be used only with newer TalviMex Studio plugin
		/// "%1"
		/// </summary>
		PluginRequiresNewerPlugin,

		/// <summary>
		/// This plugin require plugin "%1" 
		/// </summary>
		PluginRequiresForPlugin,

		/// <summary>
		/// Alerts occured when validating content for the plugin
		/// </summary>
		AlertsOccuredOnPluginOpen,

		/// <summary>
		/// Content validate OK wit some error
		/// </summary>
		PluginCanBeOpenedWithErrors,

		/// <summary>
		/// Please enter valid domain or IP address corresponding TalviMex Server
		/// </summary>
		WrongDomainOrIpSpecified,

		/// <summary>
		/// Please enter valid user name for TalviMex Server
		/// </summary>
		WrongLoginNameSpecified,

		/// <summary>
		/// Please enter valid password for TalviMex Server
		/// </summary>
		WrongPasswordSpecified,

		/// <summary>
		/// Please specify wrong session id for TalviMex Server
		/// </summary>
		WrongSessionIdSpecified,

		/// <summary>
		/// No compute rule is defined for this expression.
		/// </summary>
		FunctionNotDefined,

		/// <summary>
		/// Result is above the maximum allowed positive number.
		/// </summary>
		ResultIsAboveMaxAllowedPositiveNumber,

		/// <summary>
		/// Result is below the minimum allowed negative number.
		/// </summary>
		ResultIsBelowMinAllowedNegativeNumber,

		/// <summary>
		/// Argument must be a string.
		/// </summary>
		ArgumentMustBeString,

		/// <summary>
		/// Can not parse this string.
		/// </summary>
		CanNotParseString,

		/// <summary>
		/// Wrong arguments.
		/// </summary>
		WrongArguments,

		/// <summary>
		/// Action could not be performed with text.
		/// </summary>
		ActionCouldNotBePerformedWithText,

		/// <summary>
		/// Result is above the maximum allowed for byte.
		/// </summary>
		ResultIsAboveMaxAllowedForByte,

		/// <summary>
		/// File has wrong format
		/// </summary>
		FileHasWrongFormat,

		/// <summary>
		/// File is empty
		/// </summary>
		FileIsEmpty,

		/// <summary>
		/// Result is above the maximum allowed when increasing by the specified amount.
		/// </summary>
		ResultIsAboveMaxAllowedWhenIncreasing,

		/// <summary>
		/// Result is below the minimum allowed when decreasing by the specified amount.
		/// </summary>
		ResultIsBelowMinAllowedWhenDecreasing,

		/// <summary>
		/// String result is too long because the maximum length could not be automatically increased.
		/// </summary>
		IncreaseMaximumNumberLength,

		/// <summary>
		/// No compute rule is defined for this expression (variables should be defined for function argument).
		/// </summary>
		VariablesShouldBeDefinedForArgumentFunctions,

		/// <summary>
		/// Numeral system base is less than 1 or greater than 32 or is not defined.
		/// </summary>
		NumeralSystemBaseError,

		/// <summary>
		/// Division by zero.
		/// </summary>
		DivisionByZero,

		/// <summary>
		/// Log(0) is not defined.
		/// </summary>
		LogarithmOfZeroIsNotDefined,

		/// <summary>
		/// Argument must be a real number.
		/// </summary>
		ArgumentMustBeRealNumber,

		/// <summary>
		/// Number of rows or columns of the matrices do not match.
		/// </summary>
		NumberOfRowsOrColumnsDoNotMatch,

		/// <summary>
		/// Matrices don't match.
		/// </summary>
		MatricesDoNotMatch,

		/// <summary>
		/// Divisor matrix must be square.
		/// </summary>
		DivisorMatrixMustBeSquare,

		/// <summary>
		/// The matrices dimensions do not conform to cross product operator <b>x</b> definition.
		/// </summary>
		CrossProductCanNotBeCalculated,

		/// <summary>
		/// This expression may not be calculated.
		/// </summary>
		CanNotCalculate,

		/// <summary>
		/// Matrix must be square.
		/// </summary>
		MatrixMustBeSquare,

		/// <summary>
		/// Factorial is not defined.
		/// </summary>
		FactorialNotDefined,

		/// <summary>
		/// Matrix is noninvertible.
		/// </summary>
		MatrixNoninvertible,

		/// <summary>
		/// Example is incorrect.
		/// </summary>
		ExampleIncorrect,

		/// <summary>
		/// Argument must be a matrix or vector.
		/// </summary>
		ArgumentMustBeMatrixOrVector,

		/// <summary>
		/// This equation cannot be solved.
		/// </summary>
		CanNotSolve,

		/// <summary>
		/// Base of the log can not be zero.
		/// </summary>
		LogarithmCanNotBeZeroBase,

		/// <summary>
		/// Base of the log can not be one.
		/// </summary>
		LogarithmCanNotBeOneBase,

		/// <summary>
		/// Can not parse this vector or matrix.
		/// </summary>
		CanNotParseMatrix,

		/// <summary>
		/// Units do not match.
		/// </summary>
		UnitsDontMatch,

		/// <summary>
		/// Can not insert cross reference (possibility of loop).
		/// </summary>
		CanNotInsert,

		/// <summary>
		/// Could not parse macro name. Please check syntax and retry.
		/// </summary>
		CanNotParse,

		/// <summary>
		/// Select calculation expression from log.
		/// </summary>
		SelectExpression,

		/// <summary>
		/// Could not export.
		/// </summary>
		ExportError,

		/// <summary>
		/// This operation cannot be performed because the argument has "units".
		/// </summary>
		OperationCanNotBePerformedWithUnits,

		/// <summary>
		/// Argument does not match to expected kind.
		/// </summary>
		ArgumentDoesNotMatchToExpectedKind,

		/// <summary>
		/// Equation is too long for visualisation.
		/// </summary>
		EquationTooLongForVisualisation,

		/// <summary>
		/// The result was placed into system clipboard
		/// </summary>
		ResultPlacedToClipboard,

		/// <summary>
		/// Highlight variable
		/// </summary>
		HighlightVariable,

		/// <summary>
		/// Assign variable
		/// </summary>
		AssignVariable,

		/// <summary>
		/// File does not exists
		/// </summary>
		FileNotExists,

		/// <summary>
		/// Set file name field
		/// </summary>
		FillInFileName,

		/// <summary>
		/// File already exists. Do you wish to continue?
		/// </summary>
		FileAlreadyExistsContinue,

		/// <summary>
		/// Matrix does not contain element at row/column
		/// </summary>
		NoElementByIndex,

		/// <summary>
		/// Password can not be empty.
		/// </summary>
		PasswordCannotBeEmpty,

		/// <summary>
		/// Password entries do not match.
		/// </summary>
		PasswordEntriesDoNotMatch,

		/// <summary>
		/// Password does not match.
		/// </summary>
		PasswordDoesNotMatch,

		/// <summary>
		/// Function is not defined. Most likely this means the procedure is not terminated with RETURN keyword or expression.
		/// </summary>
		ProcedureOutputValueIsUndefined,

		/// <summary>
		/// These three take implicit values after ProcedureOutputValueIsUndefined. Every member
		/// without an explicit value is one above the previous, counted from EmptyElements = 0.
		/// GetErrorText uses that number as an index into StringsErrors, so inserting or reordering
		/// a member anywhere above shifts the text shown for every later code, and each new member
		/// needs an entry at its index.
		/// </summary>
		ResolveDependencies,
		NotAllDependenciesResolved,
		PluginsInstallationFailed,

		// Names used for the messages above by other parts.
		IndeterminateForm = Uncertainty, ThisOperationCanNotBeUsedInString = ActionCouldNotBePerformedWithText,
		/// <summary>
		/// Each alias shares its target's number, so it shows the target's message and needs no
		/// entry of its own in StringsErrors. Because two names share one value, a switch over
		/// Errors cannot list both an alias and its target as case labels. ToString on such a value
		/// may return either name, and that name is what GeneralException.Message returns.
		/// </summary>
		InvalidVariableTerm = CanNotCalculate, InvalidValue = ArgumentDoesNotMatchToExpectedKind,
		InvalidExpressionArgument = LogarithmOfZeroIsNotDefined, InvalidLogBase = LogarithmCanNotBeZeroBase,
		InvalidLogBaseEqualsOne = LogarithmCanNotBeOneBase, InvalidRowColumnMatrixIndex = NoElementByIndex,
		InvalidVector = ArgumentMustBeVector, InvalidScalarVectorOrMatrix = CrossProductCanNotBeCalculated,
		/// <summary>
		/// InvalidVariableTerm, InvalidTangentTerm and Size all equal CanNotCalculate, so comparing
		/// a code against any one of them also matches the other two.
		/// </summary>
		InvalidFactorialArgument = FactorialNotDefined, InvalidTangentTerm = CanNotCalculate,
		Operand = EmptyElements, Operator = EmptyOperators, UnknownFunction = FunctionNotDefined, UndefinedVariable = NotDefined,
		kBadDataType = ArgumentDoesNotMatchToExpectedKind, kDifferentSizeArray = DimensionsDifferent,
		/// <summary>
		/// kInvalidArgumentName, kSyntaxError and ErrMissingArgs are all WrongArguments, so the
		/// name a code was raised under cannot be recovered from its value.
		/// </summary>
		kIRregularArgumentValue = ArgumentMustBeRealNumber, kInvalidArgumentName = WrongArguments, kSyntaxError = WrongArguments,
		kMixingUiits = UnitsDontMatch, ErrMissingArgs = WrongArguments, ErrUnableComprare = InequalitiesNotSupported,
		/// <summary>
		/// ErrBadArgs and ErrBadSolveVar both report the message about the variable of integration.
		/// </summary>
		ErrInternalError = CriticalError, ErrBadArgs = VariableOfIntegrationNotSpecified, ErrBadSolveVar = VariableOfIntegrationNotSpecified,
		/// <summary>
		/// ErrGammaFuncNotDef reuses the positive real part message and ErrBadDiffOrder the
		/// positive integer message.
		/// </summary>
		ErrBadLimits = LimitsMustBeReal, ErrGammaFuncNotDef = RealPartMustBeMoreThanZero, ErrBadDiffOrder = ArgumentMustBePositiveInteger,
		/// <summary>
		/// Keep the aliases last. A member added after them without an explicit value would take
		/// the last alias value plus one. After FileNeedsNewerTalviMex = FileRequiresNewerProgram
		/// it would equal FileRequiresNewerPlugin and share its message.
		/// </summary>
		Break = ProcessingInterruptedByUser, Size = CanNotCalculate, FileNeedsNewerTalviMex = FileRequiresNewerProgram,
	}
}
