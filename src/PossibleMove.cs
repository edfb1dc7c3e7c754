/*
 * Pairs a map element with a move, scored by a double Affect.
 */
using System.Collections.Generic;

namespace belroTec
{
    public class PossibleMove
    {
        public KeyValuePair<MapElement, Moves> Move { get; set; }
        public double Affect { get; set; }
    }
}
