using System;
using System.Linq;

namespace TalviMex.Manager
{
    public abstract class PrimitivesCollection
    {
        public bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo pluginInfo, out TermInfo termInfo, bool standard = true)
        {
            return Contains(sessionProfile, value, out pluginInfo, out termInfo, null, standard);
        }

        public abstract bool Contains(SessionProfile sessionProfile, IPrimitive value, out PluginInfo pluginInfo, out TermInfo termInfo, IEvaluationActionContext ctx, bool standard = true);
        public abstract void Reset();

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
        private HandlerHelperOutputType IsHandledHelper(Entry value, TermInfo parentTermInfo, IEvaluationActionContext ctx, SessionProfile sessionProfile, bool standard)
        {
            bool handled;

            if ((parentTermInfo != null) && (parentTermInfo.Behavior == TermInfoBehavior.SupportUndefinedVariables) && (parentTermInfo.ArgsCount == -1))
            {
                foreach (Entry value2 in value.GetRevertedEnumerator())
                {
                    Definition output;
                    if ((ctx.Contains(value2, out output) == false) && (output != null) && output.IsArgument)
                    {
                        return HandlerHelperOutputType.Unhandled;
                    }
                }
                return HandlerHelperOutputType.Handled;
            }
            else
            {

                int i = -1;
                foreach (Entry value2 in value.Items)
                {
                    i++;
                    TermInfo valueTermInfo;
                    PluginInfo pluginInfo;
                    if ((parentTermInfo != null) && (parentTermInfo.Arguments.Length > 0) && parentTermInfo.Arguments[i].IsUndefinedArgumentSupported)
                    {
                        foreach (Entry value3 in value2.GetRevertedEnumerator())
                        {
                            Definition output;
                            if ((ctx.Contains(value3, out output) == false) && (output != null) && output.IsArgument)
                            {
                                return HandlerHelperOutputType.Unhandled;
                            }
                        }
                    }
                    else
                    {
                        valueTermInfo = null;
                        handled = ((value2.Type == TermType.Operator) ||
                            (value2.Type == TermType.Bracket) ||
                            (MathMethods.IsTextOrNumber(value2)) ||
                            (ctx.Contains(value2)) ||
                            (TermInfo.dataBuiltIn.Contains(sessionProfile, value2, out pluginInfo, out valueTermInfo, standard)) ||
                            (TermInfo.dataPlugIns.Contains(sessionProfile, value2, out pluginInfo, out valueTermInfo, standard)));

                        bool cond = (valueTermInfo != null) && (valueTermInfo.Behavior == TermInfoBehavior.SupportUndefinedVariables);
                        if (!handled || (!cond && (IsHandledHelper(value2, valueTermInfo, ctx, sessionProfile, standard) != HandlerHelperOutputType.Handled)))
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
