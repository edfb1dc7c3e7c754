/*
 * A player map element with an Id and a list of points, which the constructor starts empty.
 */
using System.Collections.Generic;
using System.Drawing;

namespace belroTec
{
    public class Player : MapElement
    {
        public int Id { get; set; }
        public List<Point> Moves { get; set; }

        public Player()
        {
            this.Moves = new List<Point>();
        }
    }
}
