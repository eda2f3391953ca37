/*
 * Holds one public, growable list of integers kept as debug data.
 */
using System.Collections.Generic;

namespace GameLogic 
{
    public class DebugInfo
    {
        public List<int> cellsConsideredForPlayer = new List<int>();
    }
}
