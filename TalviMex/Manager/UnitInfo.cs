/*
 * Keeps one unit's definition: its text, its factor, offset and connection as term arrays, its
 * dimension, its system and whether it is a base unit. Names and relations start empty, and both
 * can be filled in later, since DefaultNames is settable and Relations is a mutable dictionary.
 */
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// A unit of measurement as the units file defines it.
    /// </summary>
    public class UnitInfo
    {
        public String Text { get; private set; }
        public Term[] Factor { get; private set; }
        public Term[] Offset { get; private set; }
        public Term[] Connection { get; private set; }
        public String Description { get; private set; }
        public Int32 DimensionId { get; private set; }
        public Boolean IsBaseUnit { get; private set; }
        public String System { get; private set; }
        public String[] DefaultNames { get; set; }
        public Dictionary<String, Entry> Relations { get; private set; }

        public UnitInfo(String text, Term[] factor, Term[] offset, Term[] connection, String description, String dimensionDescription,
                        Int32 dimensionId, Boolean isBaseUnit, String system, String[] properties, String synonymOf)
        {
            Text = text;
            Factor = factor;
            Offset = offset;
            Connection = connection;
            Description = description;
            DimensionId = dimensionId;
            IsBaseUnit = isBaseUnit;
            System = system;
            // Starts empty, so GetDefaultName gives Text until names are assigned.
            DefaultNames = new String[0];
            Relations = new Dictionary<String, Entry>();
        }

        /// <summary>
        /// The unit's name in the units language it was defined with.
        /// </summary>
        public String GetDefaultName()
        {
            // With DefaultNames ["m", "metre"] this gives "m"; with none it gives Text.
            return DefaultNames.Length > 0 ? DefaultNames[0] : Text;
        }
    }
}
