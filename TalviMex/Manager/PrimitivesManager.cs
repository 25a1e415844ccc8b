/*
 * Caches one lookup table for the built-in terms and one for each plugin interface type T.
 * LoadBuiltIn and Load<T> create a collection the first time it is requested and return that same
 * instance afterwards. Each collection fills its dictionaries lazily on its first Contains call,
 * using the session profile passed in. Reset clears the loaded data of every cached collection so
 * the next lookup rebuilds it, but keeps the instances. All dictionaries use TermsFuzzyComparer,
 * so matching follows that comparer rather than plain equality.
 */
using System;
using System.Collections.Generic;

using TalviMex.Math;

namespace TalviMex.Manager {

	public static class PrimitivesManager {

		/// <summary>
		/// Keyed by BuiltInData for built-ins and by the plugin interface type for Load&lt;T&gt;;
		/// entries are added once and never removed.
		/// </summary>
		static Dictionary<Type, PrimitivesCollection> handlers = new Dictionary<Type, PrimitivesCollection>();

		#region public file accessors

		public static PrimitivesCollection LoadBuiltIn() {
			if (handlers.ContainsKey(typeof(BuiltInData)))
				return handlers[typeof(BuiltInData)];
			else {
				var pc = new BuiltInData();
				PrimitivesManager.handlers.Add(typeof(BuiltInData), pc);
				return pc;
			}
		}

		/// <summary>
		/// Calls with the same T share one EvaluationPluginData&lt;T&gt;, so data loaded for one
		/// caller is seen by all of them.
		/// </summary>
		public static PrimitivesCollection Load<T>()
			where T: class, IPluginHandleEvaluation {
			if (handlers.ContainsKey(typeof(T)))
				return handlers[typeof(T)];
			else {
				var pc = new EvaluationPluginData<T>();
				PrimitivesManager.handlers.Add(typeof(T), pc);
				return pc;
			}

		}
		
		public static void Reset() {
			foreach (var handler in handlers)
				handler.Value.Reset();
		}
		#endregion

		private class BuiltInData: PrimitivesCollection {

			Dictionary<IPrimitive, TermInfo> functionsUser;
			Dictionary<IPrimitive, TermInfo> functionsStandard;
			Dictionary<IPrimitive, TermInfo> operands;
			Dictionary<IPrimitive, TermInfo> units;

		


			/// <summary>
			/// Rebuilds all four dictionaries. Within each source, the first entry that is equal
			/// under the comparer is kept and later duplicates are skipped. Standard-profile
			/// functions and current-language functions go to separate dictionaries so Contains can
			/// choose between them.
			/// </summary>
			void GetData(SessionProfile sessionProfile) {
				var tfc = new TermsFuzzyComparer();
				functionsUser = new Dictionary<IPrimitive, TermInfo>(tfc);
				functionsStandard = new Dictionary<IPrimitive, TermInfo>(tfc);
				operands = new Dictionary<IPrimitive, TermInfo>(tfc);
				units = new Dictionary<IPrimitive, TermInfo>(tfc);

				// adding built-in functions (from the standard language profile)
				foreach (var term in GlobalProfile.BuiltInFunctions) {
					switch (term.Type) {
						case TermType.Function:
							if (!functionsStandard.ContainsKey(term))
								functionsStandard.Add(term, term);
							break;
					}
				}
				// adding built-in functions (from the current language profile)
				foreach (var term in sessionProfile.BuiltInFunctions) {
					switch (term.Type) {
						case TermType.Function:
							if (!functionsUser.ContainsKey(term))
								functionsUser.Add(term, term);
							break;
					}
				}
				// adding built-in variables
				foreach (var builtInVar in sessionProfile.BuiltInVariables) {
					var term = new TermInfo(builtInVar.Name, TermType.Operand, builtInVar.Description);
					if (!operands.ContainsKey(term))
						operands.Add(term, term);
				}

				// adding built-in units
				foreach (var builtInUnit in UnitsManager.BuiltInUnitsLinear) {
					var term = new TermInfo(builtInUnit.Value.Text, TermType.Operand, builtInUnit.Value.Description);
					if (!units.ContainsKey(term))
						units.Add(term, term);
				}
				foreach (var builtInUnit in UnitsManager.BuiltInUnitsNonLinear) {
					var term = new TermInfo(builtInUnit.Value.Text, TermType.Operand, builtInUnit.Value.Description);
					if (!units.ContainsKey(term))
						units.Add(term, term);
				}
			}
			/// <summary>
			/// Operands starting with an apostrophe are looked up among units, and other operands
			/// among built-in variables. Functions come from the standard or the language-specific
			/// set depending on standard. Any other type, such as an operator, finds no dictionary
			/// and returns false. A hit never carries plugin info.
			/// </summary>
			public override bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo pluginInfo, out TermInfo termInfo, IEvaluationActionContext ctx, bool standard = true) {

				// if haven't collected the data yet
				if (functionsUser == null)
					GetData(sessionProfile);

				Dictionary<IPrimitive, TermInfo> currentDict = null;
				switch (value.Type) {
					case TermType.Operand: {
							if (value.Text.StartsWith("'"))
								currentDict = units;
							else
								currentDict = operands;
							break;
						}
					case TermType.Function: {
							if (standard) {
								currentDict = functionsStandard;
							} else {
								currentDict = functionsUser;
							}
							break;
						}
				}

				if (currentDict != null) {
					TermInfo info;
					if (currentDict.TryGetValue(value, out info)) {
						pluginInfo = null;
						termInfo = info;
						return true;
					}
				}

				pluginInfo = null;
				termInfo = null;
				return false;

			}

			/// <summary>
			/// Contains tests only functionsUser to decide whether to reload, so clearing it makes
			/// the next call run GetData, which recreates all four dictionaries.
			/// </summary>
			public override void Reset() {
				functionsUser = null;
				operands = null;
			}
		}

		/// <summary>
		/// Serves terms supplied by enabled plugins that implement T, with a second set of
		/// dictionaries for terms flagged SupportedUnderVectorization.
		/// </summary>
		private class EvaluationPluginData<T>: PrimitivesCollection
			where T: class, IPluginHandleEvaluation {

			class PrimitiveInfo {
				public PluginInfo pInfo { get; set; }

				public TermInfo tInfo { get; set; }

				public PrimitiveInfo(PluginInfo pInfo, TermInfo tInfo) {
					this.pInfo = pInfo;
					this.tInfo = tInfo;
				}
			}

			Dictionary<IPrimitive, PrimitiveInfo> functions;
			Dictionary<IPrimitive, PrimitiveInfo> operators;
			Dictionary<IPrimitive, PrimitiveInfo> operands;

			Dictionary<IPrimitive, PrimitiveInfo> functionsVectorization;
			Dictionary<IPrimitive, PrimitiveInfo> operatorsVectorization;
			Dictionary<IPrimitive, PrimitiveInfo> operandsVectorization;

			/// <summary>
			/// Plugins are visited in GlobalProfile.Plugins order, and a term claimed by several
			/// plugins stays with the first one. A term whose type is not function, operator or
			/// operand throws, which leaves the dictionaries partly filled.
			/// </summary>
			void GetData(SessionProfile sessionProfile) {

				var tfc = new TermsFuzzyComparer();
				functions = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);
				operators = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);
				operands = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);

				functionsVectorization = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);
				operatorsVectorization = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);
				operandsVectorization = new Dictionary<IPrimitive, PrimitiveInfo>(tfc);

				// iterating through the plugins
				foreach (var pInfo in GlobalProfile.Plugins) {
					if (pInfo.Enabled) {
						T p = pInfo.Plugin as T;
						if (p != null) {
							sessionProfile.MakeGlobal();

							// adding the terms
							foreach (var tInfo in p.GetTermsHandled(sessionProfile)) {
								var pi = new PrimitiveInfo(pInfo, tInfo);
								switch (tInfo.Type) {
									case TermType.Function:
										if (!functions.ContainsKey(tInfo))
											functions.Add(tInfo, pi);
										// A term with the vectorization flag is stored in both
										// dictionaries, so it is found whether or not the context
										// is vectorized.
										if (tInfo.SupportedUnderVectorization && !functionsVectorization.ContainsKey(tInfo))
											functionsVectorization.Add(tInfo, pi);
										break;
									case TermType.Operator:
										if (!operators.ContainsKey(tInfo))
											operators.Add(tInfo, pi);
										if (tInfo.SupportedUnderVectorization && !operatorsVectorization.ContainsKey(tInfo))
											operatorsVectorization.Add(tInfo, pi);
										break;
									case TermType.Operand:
										if (!operands.ContainsKey(tInfo))
											operands.Add(tInfo, pi);
										if (tInfo.SupportedUnderVectorization && !operandsVectorization.ContainsKey(tInfo))
											operandsVectorization.Add(tInfo, pi);
										break;
									default:
										throw new Exception(string.Format("Term of type \"{0}\" cannot be overriden by plug-in.", tInfo.Type.ToString()));
								}
							}

						}
					}
				}
			}
			public override bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo plugin, out TermInfo term, IEvaluationActionContext ctx, bool standard = true) {

				// if haven't collected the data yet
				if (functions == null)
				try {
					GetData(sessionProfile);
				}
				catch (Exception ex) {
					// A failed load is logged and every dictionary is cleared, so this call falls
					// through to return false and the next call tries to load again.
					GlobalProfile.AppendToLog(ex.Message, "b9e17d70-7e66-43b5-af64-13a5e0d94825");
					Reset();
				}

				Dictionary<IPrimitive, PrimitiveInfo> currentDict = null;
				// A null context counts as not vectorized. Under vectorization, only flagged terms
				// can match, so a function registered without SupportedUnderVectorization is not
				// found.
				var vect = ctx != null && ctx.IsUnderVectorization;
				switch (value.Type) {
					case TermType.Function:
						currentDict = vect ? functionsVectorization : functions;
						break;
					case TermType.Operator:
						currentDict = vect ? operatorsVectorization : operators;
						break;
					case TermType.Operand:
						currentDict = vect ? operandsVectorization : operands;
						break;
				}
				if (currentDict != null) {
					PrimitiveInfo info;
					if (currentDict.TryGetValue(value, out info)) {

						plugin = info.pInfo;
						term = info.tInfo;
						return true;
					}
				}
				plugin = null;
				term = null;
				return false;
			}
			public override void Reset() {
				functions = null;
				operators = null;
				operands = null;
				functionsVectorization = null;
				operatorsVectorization = null;
				operandsVectorization = null;
			}
		}

	}
}
