/*
 * A map element carrying an integer Tick and a Mine flag.
 */
namespace belroTec
{
    public class Bomb : MapElement
    {
        public int Tick { get; set; }
        public bool Mine { get; set; }
    }
}
