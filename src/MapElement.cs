/*
 * Base map cell with coordinates, an Impact value, a Parent link and two integer costs G and H;
 * the four empty subclasses add no members and only tell kinds of cell apart by type.
 */
namespace belroTec
{
    public class MapElement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Impact { get; set; }
        public MapElement Parent { get; set; }
        public int G { get; set; }
        public int H { get; set; }

        public int F
        {
            // Computed on each read and never stored, so it follows G and H: G 3 and H 4 give 7.
            get { return G + H; }
        }
    }

    public class Rock : MapElement
    {
    }

    public class Obstruction : MapElement
    {
    }

    public class Empty : MapElement
    {
    }

    public class OutSide : MapElement
    {
    }
}
