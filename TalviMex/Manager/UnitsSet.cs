/*
 * Holds the unit tables for one units setup: linear and non-linear units, each keyed by name in a
 * current and a standard dictionary, plus dimensions keyed by integer and the list of unit
 * systems.
 */
using System.Collections.Generic;

namespace TalviMex.Manager
{
    public class UnitsSet
    {
        public Dictionary<string, UnitInfo> LinearUnitsCurrent { get; internal set; }
        public Dictionary<string, UnitInfo> LinearUnitsStandard { get; internal set; }
        public Dictionary<string, UnitInfo> NonLinearUnitsCurrent { get; internal set; }
        public Dictionary<string, UnitInfo> NonLinearUnitsStandard { get; internal set; }
        public Dictionary<int, DimensionInfo> UnitsDimensions { get; internal set; }
        public List<string> UnitsSystems { get; internal set; }

        /// <summary>
        /// Initial capacities only presize the tables and do not limit how many entries they can
        /// hold.
        /// </summary>
        public UnitsSet()
        {
            LinearUnitsCurrent = new Dictionary<string, UnitInfo>(300);
            LinearUnitsStandard = new Dictionary<string, UnitInfo>(300);
            NonLinearUnitsCurrent = new Dictionary<string, UnitInfo>(5);
            NonLinearUnitsStandard = new Dictionary<string, UnitInfo>(5);
            UnitsDimensions = new Dictionary<int, DimensionInfo>(40);
            UnitsSystems = new List<string>(3);
        }
    }
}
