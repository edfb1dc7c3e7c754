/*
 * Six actions: four directional steps, Bomb and Say.
 */
namespace belroTec
{
    public enum Moves
    {
        Up,
        Down,
        Left,
        Right,
        Bomb,
        Say
    }
}
