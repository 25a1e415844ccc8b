/*
 * Base for collections that look up a primitive by text, type and argument count and report the
 * matching PluginInfo and TermInfo. IsHandled adds a check on top of the lookup while the
 * evaluation context is processing a definition. During that check it walks the entry's arguments,
 * recursively and through TermInfo's built-in and plug-in collections. It looks for items that the
 * context reports as not contained yet still returns an argument definition for. The outcome
 * becomes a yes/no answer, and for arguments it cannot resolve that answer depends on legacyCheck
 * and the term's behavior.
 */
using System;
using System.Linq;

namespace TalviMex.Manager
{
    public abstract class PrimitivesCollection
    {
        /// <summary>
        /// Overload that passes a null evaluation context.
        /// </summary>
        public bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo pluginInfo, out TermInfo termInfo, bool standard = true)
        {
            return Contains(sessionProfile, value, out pluginInfo, out termInfo, null, standard);
        }

        public abstract bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo pluginInfo, out TermInfo termInfo, IEvaluationActionContext ctx, bool standard = true);
        public abstract void Reset();

        /// <summary>
        /// Returns false when the lookup fails, and true for a found term outside definition
        /// processing. Otherwise the helper decides: Handled gives true, and Unhandled gives false
        /// with pluginInfo kept. UnhandledButOk gives true only if legacyCheck is set and the
        /// behavior is the default value, or legacyCheck is clear and the behavior is
        /// ForbidUndefinedVariables; in every other case it gives false with pluginInfo cleared.
        /// </summary>
        public bool IsHandled(SessionProfile sessionProfile, Entry value, out PluginInfo pluginInfo, IEvaluationActionContext ctx, bool legacyCheck, bool standard = true)
        {
            TermInfo parentTermInfo;
            if (Contains(sessionProfile, value, out pluginInfo, out parentTermInfo, ctx, standard))
            {
                if (ctx.IsDefProcessing == false)
                {
                    return true;
                }
                HandlerHelperOutputType handled = IsHandledHelper(value, parentTermInfo, ctx, sessionProfile, standard);
                if (handled == HandlerHelperOutputType.UnhandledButOk)
                {
                    if ((legacyCheck && parentTermInfo.Behavior == default(TermInfoBehavior)) || (!legacyCheck && parentTermInfo.Behavior == TermInfoBehavior.ForbidUndefinedVariables))
                    {
                        return true;
                    }
                    else
                    {
                        pluginInfo = null;
                    }
                }

                return (handled == HandlerHelperOutputType.Handled);
            }

            return false;
        }

        private enum HandlerHelperOutputType { Unhandled, Handled, UnhandledButOk }
        /// <summary>
        /// A term that supports undefined variables and has ArgsCount -1 has its whole subtree
        /// scanned; any node that ctx reports as not contained but with an argument definition
        /// makes it Unhandled. Otherwise each argument is checked by position, and a per-argument
        /// support flag triggers the same scan on that argument alone. Other arguments must pass
        /// the tests below and are then checked recursively unless their own term supports
        /// undefined variables. A failure there yields UnhandledButOk, so only the scans at this
        /// level yield Unhandled.
        /// </summary>
        private HandlerHelperOutputType IsHandledHelper(Entry value, TermInfo parentTermInfo, IEvaluationActionContext ctx, SessionProfile sessionProfile, bool standard)
        {
            bool handled;

            if ((parentTermInfo != null) && (parentTermInfo.Behavior == TermInfoBehavior.SupportUndefinedVariables) && (parentTermInfo.ArgsCount == -1))
            {
                foreach (Entry item in value.GetRevertedEnumerator())
                {
                    Definition definition;
                    if ((ctx.Contains(item, out definition) == false) && (definition != null) && definition.IsArgument)
                    {
                        return HandlerHelperOutputType.Unhandled;
                    }
                }
                return HandlerHelperOutputType.Handled;
            }
            else
            {

                int i = -1;
                foreach (Entry argument in value.Items)
                {
                    i++;
                    TermInfo valueTermInfo;
                    PluginInfo pluginInfo;
                    if ((parentTermInfo != null) && (parentTermInfo.Arguments.Length > 0) && parentTermInfo.Arguments[i].IsUndefinedArgumentSupported)
                    {
                        foreach (Entry item in argument.GetRevertedEnumerator())
                        {
                            Definition definition;
                            if ((ctx.Contains(item, out definition) == false) && (definition != null) && definition.IsArgument)
                            {
                                return HandlerHelperOutputType.Unhandled;
                            }
                        }
                    }
                    else
                    {
                        valueTermInfo = null;
                        // valueTermInfo stays null when an earlier test matches, as for an
                        // operator or bracket, so the recursive call then checks that operand's
                        // own arguments with no parent information. The built-in collection is
                        // searched before the plug-ins.
                        handled = ((argument.Type == TermType.Operator) ||
                            (argument.Type == TermType.Bracket) ||
                            (MathMethods.IsTextOrNumber(argument)) ||
                            (ctx.Contains(argument)) ||
                            (TermInfo.dataBuiltIn.Contains(sessionProfile, argument, out pluginInfo, out valueTermInfo, standard)) ||
                            (TermInfo.dataPlugIns.Contains(sessionProfile, argument, out pluginInfo, out valueTermInfo, standard)));

                        bool supportsUndefined = (valueTermInfo != null) && (valueTermInfo.Behavior == TermInfoBehavior.SupportUndefinedVariables);
                        if (!handled || (!supportsUndefined && (IsHandledHelper(argument, valueTermInfo, ctx, sessionProfile, standard) != HandlerHelperOutputType.Handled)))
                        {
                            return HandlerHelperOutputType.UnhandledButOk;
                        }
                    }
                }

                return HandlerHelperOutputType.Handled;
            }
        }
    }
}
