/*
 * Holds shared MItem values for 0, 1 and 2, plus properties that build a fresh 0 or 1 each time
 * they are read.
 */
using System;

namespace TalviMex.Math.Symbolic
{
    public class Constants
    {
        public readonly static MItem Zero = new MItem("0", Manager.TermOrigin.memory);
        public readonly static MItem One = new MItem("1", Manager.TermOrigin.memory);
        public readonly static MItem Two = new MItem("2", Manager.TermOrigin.memory);

        /// <summary>
        /// Each read returns a new instance, so a caller can change its sign or flags without
        /// touching the shared Zero.
        /// </summary>
        public static MItem ZeroCopy 
        { 
            get
            { 
                return new MItem("0", Manager.TermOrigin.memory); 
            } 
        }
        public static MItem OneCopy 
        { 
            get
            { 
                return new MItem("1", Manager.TermOrigin.memory); 
            } 
        }
    }
}
