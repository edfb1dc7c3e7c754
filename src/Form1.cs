/*
 * Runs an automated player for a grid game with bombs, as a TCP client. A background worker
 * connects to the address typed on the form and sends a name. It then reads the server's PLAYERS,
 * BOMBS and MAP blocks line by line into shared fields, and after each complete MAP block it
 * chooses an action. The choice tries queued moves first, then flight from an unsafe cell, then a
 * bomb with a scored escape route, then a step toward open cells with high Impact. IsSafe predicts
 * blasts from bomb ticks. Astar leaves Parent, G and H on the shared map cells, and GetMove must
 * read them before the next search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.Timers;
using System.Windows;

namespace belroTec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One generator shared by every decision; Move uses it to pick among equally rated cells
        /// or safe neighbours.
        /// </summary>
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// Text sent by Say. Most callers overwrite it, often with an empty string, just before
        /// calling Say.
        /// </summary>
        private string _say = "torroza";

        /// <summary>
        /// Rows are indexed by y and cells within a row by x. The field is rebuilt on each MAP
        /// block, after which player and bomb objects replace the cells they stand on.
        /// </summary>
        private List<List<MapElement>> _map;
        /// <summary>
        /// Kept for the whole connection and matched by server id, so each entry is updated in
        /// place and keeps its position history in Moves.
        /// </summary>
        private List<Player> _players;
        /// <summary>
        /// Cleared and refilled by each BOMBS block. PlaceBomb also adds its own entry marked Mine
        /// before the server reports it.
        /// </summary>
        private List<Bomb> _bombs;
        /// <summary>
        /// Directions queued by a bomb plan. DoShit executes the front entry once per MAP block and
        /// drops the whole queue if that entry becomes invalid or unsafe.
        /// </summary>
        private List<Moves> _plannedMoves;
        /// <summary>
        /// Every command is written straight to this stream, from the worker thread only.
        /// </summary>
        private NetworkStream _nwStream;
        /// <summary>
        /// Set only from the lines that follow ENDBOMBS, so decisions use the position from the
        /// most recent BOMBS block.
        /// </summary>
        private Point _myPos;
        /// <summary>
        /// Own positions, one per BOMBS block. The entry before the last is the previous cell,
        /// which Move and BestElements avoid stepping back onto.
        /// </summary>
        private List<Point> _myMoves;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread, and its argument is the address text. Any exception
        /// thrown here, such as a failed connection, ends the worker, and the form's completion
        /// handler re-enables Start.
        /// </summary>
        private void StartAi(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // The constructor connects synchronously to a fixed port and blocks the worker until
            // the connection succeeds or fails.
            var client = new TcpClient(doWorkEventArgs.Argument.ToString(), 54321);
            _nwStream = client.GetStream();
            var nameCommandBytes = Encoding.ASCII.GetBytes("NAME torroza\n");
            _nwStream.Write(nameCommandBytes, 0, nameCommandBytes.Length);

            // Reads and writes share one stream: lines are read through this reader while commands
            // go directly to _nwStream.
            var reader = new StreamReader(_nwStream);
            // All game state is recreated here, so a second press of Start begins from empty
            // lists.
            _players = new List<Player>();
            _bombs = new List<Bomb>();
            _map = new List<List<MapElement>>();
            _plannedMoves = new List<Moves>();
            _myMoves = new List<Point>();

            while (client.Connected)
            {
                string line;
                // ReadLine returns null once the server closes its side, which ends the inner
                // loop.
                while ((line = reader.ReadLine()) != null)
                {
                    // The first line of a block is passed in, and the method may consume the rest
                    // of that block from the same reader.
                    ReadDataFromServer(line, reader);

                    // The local line still holds the block's header, because the parser received
                    // its own copy. A decision is therefore made only after a whole MAP block,
                    // including ENDMAP, has been read.
                    if (line.Equals("MAP"))
                        DoShit();
                }

                // The server closed the connection: closing this end too ends the outer loop.
                client.Client.Close();
            }
        }

        /// <summary>
        /// Makes one decision per map. A queued move is run only if its target cell is Empty and
        /// safe next turn. Otherwise the queue is cleared and the method calls itself once; with
        /// the queue now empty, that second call takes the planning branch, so the recursion goes
        /// no deeper.
        /// </summary>
        private void DoShit()
        {
            // Returns when no rows were read. After any MAP block the list holds at least the
            // empty row added for ENDMAP.
            if (_map.Count == 0) return;

            if (_plannedMoves.Any())
            {
                if (ValidMove(_plannedMoves[0]) && IsSafe(_plannedMoves[0]))
                {
                    ExecuteMove(_plannedMoves[0]);
                    _plannedMoves.RemoveAt(0);
                }
                else
                {
                    _plannedMoves.Clear();
                    DoShit();
                }
            }
            else
            {
                // Possible moves at first step
                var possibleFirstMoves = PossibleSafeMoves(_myPos);

                // Safety here is checked at turn 1, the same turn value that PossibleSafeMoves
                // used for the neighbours above.
                if (!IsSafe(_myPos))
                {
                    Move(possibleFirstMoves);
                }
                else
                {
                    // At most one own bomb is planned at a time. The Mine flag stays set while the
                    // server keeps listing a bomb at the cell where it was placed.
                    if (!_bombs.Any(b => b.Mine))
                    {
                        // Each route is a list of steps. Only its first PossibleMove carries the
                        // Affect score, which is why the lines below read First().
                        var possibleMoves = ShouldPlaceBomb(possibleFirstMoves).ToList();
                        // Keeps only routes scored above 1. Every nearby player subtracts 3, so
                        // for example a blast worth 2.5 with one player near the route's end falls
                        // to -0.5 and is dropped.
                        var possNotDirectSucide = possibleMoves.Where(move => move.First().Affect > 1).ToList();

                        if (possNotDirectSucide.Any())
                        {
                            // A linear maximum search: on equal Affect, the earlier route is kept.
                            var best = possNotDirectSucide.First();
                            foreach (var possableMove in possNotDirectSucide)
                            {
                                if (possableMove.First().Affect > best.First().Affect)
                                {
                                    best = possableMove;
                                }
                            }

                            // The whole escape route is queued, and the bomb is placed on the
                            // current cell this turn. The queued steps are then walked one per
                            // following MAP block.
                            _plannedMoves.AddRange(best.Select(m => m.Move.Value));
                            PlaceBomb();
                            return;
                        }
                    }

                    if (possibleFirstMoves.Any())
                    {
                        Move(possibleFirstMoves);
                    }
                    else
                    {
                        // With no safe neighbour, the turn is answered with an empty SAY.
                        _say = "";
                        Say();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a direction to the neighbouring cell relative to _myPos. Bomb and Say have no
        /// target cell and give null.
        /// </summary>
        private MapElement GetMapElement(Moves move)
        {
            MapElement element;
            if (move == Moves.Down)
                element = GetElementAt(_myPos.X, _myPos.Y + 1);
            else if (move == Moves.Up)
                element = GetElementAt(_myPos.X, _myPos.Y - 1);
            else if (move == Moves.Left)
                element = GetElementAt(_myPos.X - 1, _myPos.Y);
            else if (move == Moves.Right)
                element = GetElementAt(_myPos.X + 1, _myPos.Y);
            else
                element = null;
            return element;
        }

        /// <summary>
        /// Chooses a step when nothing is queued. It collects every Empty cell connected to the
        /// current cell and removes the previous position from that set. It then heads one step
        /// toward a random cell among those with the highest Impact. If the set is empty it steps
        /// back, and failing that it takes a random safe neighbour.
        /// </summary>
        private void Move(List<PossibleMove> possibleFirstMoves)
        {
            var currentElement = GetElementAt(_myPos);
            var emptySurroundingElements = GetEmptySurroundingElements(currentElement);
            MapElement elementToRemove = null;
            // The last entry is the current position, so the entry before it is the cell stood on
            // in the previous BOMBS block. For example, with history (3,4),(4,4), cell (3,4) is
            // excluded.
            if (_myMoves.Count >= 2)
                elementToRemove = emptySurroundingElements.FirstOrDefault(me => me.X == _myMoves[_myMoves.Count - 2].X && me.Y == _myMoves[_myMoves.Count - 2].Y);

            if (elementToRemove != null) emptySurroundingElements.Remove(elementToRemove);

            if (emptySurroundingElements.Any())
            {
                var bestElements = BestElements(emptySurroundingElements);

                // Uniform pick. A cell that appears twice in the list is twice as likely to be
                // chosen.
                var next = Rnd.Next(bestElements.Count);

                // GoTo moves only one step along the A* path toward the chosen cell, so the target
                // is chosen again on every turn.
                GoTo(new Point(bestElements[next].X, bestElements[next].Y));
            }
            else if (elementToRemove != null)
                GoTo(new Point(elementToRemove.X, elementToRemove.Y));
            else if (possibleFirstMoves.Any())
                MoveTo(possibleFirstMoves.ElementAt(Rnd.Next(possibleFirstMoves.Count)).Move.Value);
            else
            {
                _say = "";
                Say();
            }
        }

        /// <summary>
        /// Returns the Empty cells of highest Impact whose A* first step from _myPos is not the
        /// previous position. The first cell is seeded without that test, and the loop compares it
        /// with itself and may add it again. With fewer than two history entries, no cell can be
        /// added or replace the seed, so the result is just the first cell.
        /// </summary>
        private List<MapElement> BestElements(List<MapElement> emptySurroundingElements)
        {
            var result = new List<MapElement>();
            result.Add(emptySurroundingElements.First());

            foreach (var element in emptySurroundingElements)
            {
                if (element.Impact > result.First().Impact)
                {
                    // The search goes from _myPos to the candidate. It overwrites the Parent links
                    // on the shared map, and GetMove on the next line reads them.
                    Astar(new Point(element.X, element.Y), _myPos);
                    GetMove(element, out var fromEl, out var toEl);

                    // A null step means the candidate could not be reached, so it cannot take part
                    // in the comparison.
                    if (fromEl == null || toEl == null) continue;

                    if (_myMoves.Count >= 2 && (toEl.X != _myMoves[_myMoves.Count - 2].X || toEl.Y != _myMoves[_myMoves.Count - 2].Y))
                    {
                        result.Clear();
                        result.Add(element);
                    }
                }
                else if (element.Impact == result.First().Impact)
                {
                    Astar(new Point(element.X, element.Y), _myPos);
                    GetMove(element, out var fromEl, out var toEl);

                    if (fromEl == null || toEl == null) continue;

                    if (_myMoves.Count >= 2 && (toEl.X != _myMoves[_myMoves.Count - 2].X || toEl.Y != _myMoves[_myMoves.Count - 2].Y))
                        result.Add(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Only an Empty target counts. Bomb and Say fall through and return false, although
        /// ExecuteMove handles those two itself before calling this.
        /// </summary>
        private bool ValidMove(Moves plannedMove)
        {
            if (plannedMove == Moves.Down)
                return GetElementAt(_myPos.X, _myPos.Y + 1) is Empty;
            else if (plannedMove == Moves.Up)
                return GetElementAt(_myPos.X, _myPos.Y - 1) is Empty;
            else if (plannedMove == Moves.Left)
                return GetElementAt(_myPos.X - 1, _myPos.Y) is Empty;
            else if (plannedMove == Moves.Right)
                return GetElementAt(_myPos.X + 1, _myPos.Y) is Empty;
            return false;
        }

        /// <summary>
        /// Dispatches one queued or computed action. A direction whose target is no longer Empty is
        /// replaced by a fixed SAY text, so no move is sent.
        /// </summary>
        private void ExecuteMove(Moves plannedMove)
        {
            if (plannedMove == Moves.Bomb)
                PlaceBomb();
            else if (plannedMove == Moves.Say)
                Say();
            else if (ValidMove(plannedMove))
                MoveTo(plannedMove);
            else
            {
                _say = "Usikker";
                Say();
            }
        }

        /// <summary>
        /// Iterate possible places to place bomb
        /// </summary>
        /// <param name="possibleFirstMoves"></param>
        /// <returns></returns>
        private IEnumerable<List<PossibleMove>> ShouldPlaceBomb(IEnumerable<PossibleMove> possibleFirstMoves)
        {
            var possibleEscapeMoves = new List<List<PossibleMove>>();
            // Writes the current position to the console for each planning call.
            Console.WriteLine(_myPos.X + " " + _myPos.Y);
            foreach (var move in possibleFirstMoves)
            {
                // The second cell of a route must be Empty and safe at turn 2, when it would be
                // entered.
                var possibleMoves = PossibleSafeMoves(move.Move.Key.X, move.Move.Key.Y, 2);

                var possibleSafeMoves = new List<PossibleMove>();
                foreach (var safeMove in possibleMoves)
                {
                    // Stepping back onto _myPos is excluded, because that is the cell where the
                    // new bomb is placed.
                    if (safeMove.Move.Key.X != _myPos.X || safeMove.Move.Key.Y != _myPos.Y)
                        possibleSafeMoves.Add(safeMove);
                }

                if (possibleSafeMoves.Any())
                {
                    foreach (var safeMove in possibleSafeMoves)
                    {
                        if (IsSafe(safeMove.Move.Key.X, safeMove.Move.Key.Y, 3)
                            && IsSafe(safeMove.Move.Key.X, safeMove.Move.Key.Y, 4)
                            && IsSafe(safeMove.Move.Key.X, safeMove.Move.Key.Y, 5))
                        {
                            GetEscapeAndBombAffect(possibleEscapeMoves,
                                new List<KeyValuePair<MapElement, Moves>>
                                {
                                    move.Move,
                                    safeMove.Move
                                });
                        }
                    }

                    // The escapes found so far are returned once there are any. A neighbour whose
                    // second steps all fail goes on to the three-step escapes below.
                    if (possibleEscapeMoves.Any()) return possibleEscapeMoves;
                }

                foreach (var safeMove in possibleSafeMoves)
                {
                    // A third step is accepted if it is Empty and safe at turn 3, with no further
                    // waiting checks.
                    var escapedMoves = PossibleSafeMoves(safeMove.Move.Key.X, safeMove.Move.Key.Y, 3);
                    foreach (var escapedMove in escapedMoves)
                    {
                        GetEscapeAndBombAffect(possibleEscapeMoves,
                            new List<KeyValuePair<MapElement, Moves>>
                            {
                                move.Move,
                                safeMove.Move,
                                escapedMove.Move,
                            });
                    }
                }

            }

            return possibleEscapeMoves;
        }

        /// <summary>
        /// Depth-first flood fill over Empty cells, collecting them into one shared list.
        /// startElement is the cell the recursion came from, so the walk does not bounce straight
        /// back. The Contains test stops each cell from being expanded twice. The first cell is not
        /// added unless another path leads back to it.
        /// </summary>
        public List<MapElement> GetEmptySurroundingElements(MapElement element, MapElement startElement = null, List<MapElement> elements = null)
        {
            if (elements == null) elements = new List<MapElement>();

            foreach (var mapElement in PossibleMoves(element.X, element.Y).Select(pm => pm.Key).Where(me => me != startElement))
                if (!elements.Contains(mapElement))
                {
                    elements.Add(mapElement);
                    GetEmptySurroundingElements(mapElement, element, elements);
                }

            return elements;
        }

        /// <summary>
        /// Find out what effect the bomb placement has
        /// Also find alternative moves
        /// </summary>
        /// <param name="possibleEscapeMoves"></param>
        /// <param name="possibleMoves"></param>
        private void GetEscapeAndBombAffect(List<List<PossibleMove>> possibleEscapeMoves,
            List<KeyValuePair<MapElement, Moves>> possibleMoves)
        {
            var tempPossibleMoves = new List<PossibleMove>();
            tempPossibleMoves.AddRange(possibleMoves.Select(move => new PossibleMove { Move = move }));

            foreach (var player in _players)
            {
                // Astar returns the player's own cell when the goal is unreachable. That shares
                // both coordinates with the player, so the test below skips it, as it also skips a
                // route end in the player's row or column.
                var current = Astar(new Point(possibleMoves.Last().Key.X, possibleMoves.Last().Key.Y), new Point(player.X, player.Y));

                if (player.X == current.X || player.Y == current.Y) continue;
                if (current.G > 2) continue;

                tempPossibleMoves.First().Affect -= 3;
            }

            // The point is the current cell, which is not a bomb yet, so a bomb with Tick 5 is
            // assumed there.
            var affectedElements = GetBombAffectedMapElements(_myPos);

            var rocksCount = affectedElements.Where(me => me is Rock).Count();
            var playersCount = affectedElements.Where(me => me is Player).Count();
            // For example, 2 rocks and 1 player in the blast give 2 + 0.5 = 2.5 before the
            // reachability bonus.
            double count = rocksCount + playersCount * 0.5;

            foreach(var player in _players) 
            {
                foreach (var affectedElement in affectedElements)
                {

                    // A* expands only Empty cells, so only Empty cells in the blast can be
                    // reached. Rocks and players in it never add to this bonus.
                    var current = Astar(new Point(affectedElement.X, affectedElement.Y), new Point(player.X, player.Y));
                    if (player.X == current.X || player.Y == current.Y) continue;
                    if (current.G > 5) continue;

                    count += 0.5;
                }
            }

            tempPossibleMoves.First().Affect += count;

            possibleEscapeMoves.Add(tempPossibleMoves);
        }

        /// <summary>
        /// Sends one step toward toPoint along an A* path from _myPos. If the search returns the
        /// start cell, the target is unreachable or is the current cell, and an empty SAY is sent
        /// instead. A first step that is not safe at turn 1 leads to a fixed error SAY.
        /// </summary>
        private void GoTo(Point toPoint)
        {
            var current = Astar(toPoint, _myPos);

            if (current == GetElementAt(_myPos))
            {
                _say = "";
                ExecuteMove(Moves.Say);
                return;
            }

            GetMove(current, out var fromEl, out var toEl);

            if (fromEl == null || toEl == null || !IsSafe(toEl.X, toEl.Y, 1))
            {
                _say = "A* error";
                Say();
                return;
            }

            // The direction comes from the coordinate difference of the first step, with x checked
            // first. When x is unchanged and y is neither -1 nor 1, no command is sent.
            var leftRight = toEl.X - fromEl.X;
            if (leftRight == -1)
            {
                ExecuteMove(Moves.Left);
            }
            else if (leftRight == 1)
            {
                ExecuteMove(Moves.Right);
            }
            else if (leftRight == 0)
            {
                var upDown = toEl.Y - fromEl.Y;
                if (upDown == -1)
                {
                    ExecuteMove(Moves.Up);
                }
                else if (upDown == 1)
                {
                    ExecuteMove(Moves.Down);
                }
            }
            else
            {
                _say = "Jeg prøver på noe som ikke er gyldig";
                ExecuteMove(Moves.Say);
            }
        }

        /// <summary>
        /// Follows Parent links from target back to the search start, building the path front to
        /// back. For example, with S→A→B and B as target, the path is [S,A,B], so S is returned as
        /// from and A as to. It gives nulls when target has no parent or when two cells point at
        /// each other.
        /// </summary>
        private void GetMove(MapElement target, out MapElement fromElement, out MapElement toElement)
        {
            var path = new List<MapElement> { target };

            if (target.Parent == null || target.Parent.Parent == target)
            {
                fromElement = null;
                toElement = null;
                return;
            }

            while (target.Parent != null)
            {
                target = target.Parent;
                path.Insert(0, target);
            }

            // path[0] is the search start and path[1] the first step from it.
            toElement = path[1];
            fromElement = path[0];
        }

        /// <summary>
        /// A* over Empty cells, where entering a cell with cost G is checked for safety at turn G,
        /// so paths avoid cells that blow up when they would be entered. G, H and Parent are stored
        /// on the shared map cells. The goal cell is returned as soon as it is generated, and the
        /// start cell if the open list empties first.
        /// </summary>
        private MapElement Astar(Point toPoint, Point fromPoint)
        {
            // Parent links from the previous search must be cleared, or GetMove could follow stale
            // links.
            ClearParent();

            var open = new List<MapElement>();
            var closed = new List<MapElement>();

            var startElement = GetElementAt(fromPoint);
            var goalElement = GetElementAt(toPoint);
            startElement.G = 0;
            startElement.H = 0;

            open.Add(startElement);

            while (open.Any())
            {
                // The cell with the lowest F is expanded next; ties keep the earliest in the open
                // list.
                var current = MinF(open);

                open.Remove(current);
                closed.Add(current);

                foreach (var possibleMapElement in PossibleSafeMoves(current.X, current.Y, current.G + 1).Select(pm => pm.Move.Key).Where(m => !closed.Contains(m))
                )
                {
                    var myOpen = open.FirstOrDefault(me => me.X == possibleMapElement.X && me.Y == possibleMapElement.Y);
                    if (myOpen != null && myOpen.F < possibleMapElement.F)
                        continue;

                    // Never lets a cell become the parent of its own parent, which would create a
                    // two-cell loop in the Parent chain.
                    if (current.Parent != possibleMapElement)
                        possibleMapElement.Parent = current;
                    possibleMapElement.G = current.G + 1;
                    // H is measured from the start, not from this cell, so it is equal for every
                    // cell in one search. For example, start (1,1) and goal (4,5) give 5. Ordering
                    // by F therefore follows G.
                    possibleMapElement.H = (int)Math.Sqrt(Math.Pow(startElement.X - toPoint.X, 2) +
                                                          Math.Pow(startElement.Y - toPoint.Y, 2));

                    if (possibleMapElement == goalElement)
                        return goalElement;

                    if (myOpen == null) open.Add(possibleMapElement);
                }
            }

            return startElement;
        }

        /// <summary>
        /// Resets Parent on every map cell. G and H are not reset here; each cell's values are
        /// overwritten when a search reaches it.
        /// </summary>
        private void ClearParent()
        {
            // Find paths clear
            foreach (var row in _map)
            {
                foreach (var element in row)
                {
                    element.Parent = null;
                }
            }
        }

        private MapElement MinF(List<MapElement> open)
        {
            var minF = open.First();

            foreach (var mapElement in open)
            {
                if (mapElement.F < minF.F)
                    minF = mapElement;
            }

            return minF;
        }

        /// <summary>
        /// A cell already holding a bomb uses that bomb's Tick; any other cell is treated as a new
        /// bomb with Tick 5.
        /// </summary>
        private List<MapElement> GetBombAffectedMapElements(Point bomb)
        {
            var element = GetElementAt(bomb);

            if (element is Bomb)
                return GetBombAffectedMapElements((Bomb)element);

            return GetBombAffectedMapElements(new Bomb { X = bomb.X, Y = bomb.Y, Tick = 5 });
        }

        /// <summary>
        /// Builds a blast reaching two cells in each direction. An Obstruction or the map edge
        /// stops an arm at once, while a Rock or Bomb at distance one ends the arm on that cell. A
        /// neighbouring bomb with a larger Tick adds its own blast; Tick rises with each step, so
        /// the chain cannot loop. For example, a bomb at (5,5) with (4,5) Empty and (3,5) a Rock
        /// covers both cells on the left.
        /// </summary>
        private List<MapElement> GetBombAffectedMapElements(Bomb bomb)
        {
            var elements = new List<MapElement>();
            elements.Add(bomb);

            var leftElement = GetElementAt(bomb.X - 1, bomb.Y);
            if (!(leftElement is OutSide) && !(leftElement is Obstruction))
            {
                elements.Add(leftElement);
                if (leftElement is Empty || leftElement is Player)
                    elements.Add(GetElementAt(bomb.X - 2, bomb.Y));
                else if (leftElement is Bomb && ((Bomb)leftElement).Tick > bomb.Tick)
                    elements.AddRange(GetBombAffectedMapElements((Bomb)leftElement));
            }

            var rightElement = GetElementAt(bomb.X + 1, bomb.Y);
            if (!(rightElement is OutSide) && !(rightElement is Obstruction))
            {
                elements.Add(rightElement);
                if (rightElement is Empty || rightElement is Player)
                    elements.Add(GetElementAt(bomb.X + 2, bomb.Y));
                else if (rightElement is Bomb && ((Bomb)rightElement).Tick > bomb.Tick)
                    elements.AddRange(GetBombAffectedMapElements((Bomb)rightElement));
            }

            var topElement = GetElementAt(bomb.X, bomb.Y - 1);
            if (!(topElement is OutSide) && !(topElement is Obstruction))
            {
                elements.Add(topElement);
                if (topElement is Empty || topElement is Player)
                    elements.Add(GetElementAt(bomb.X, bomb.Y - 2));
                else if (topElement is Bomb && ((Bomb)topElement).Tick > bomb.Tick)
                    elements.AddRange(GetBombAffectedMapElements((Bomb)topElement));
            }

            var bottomElement = GetElementAt(bomb.X, bomb.Y + 1);
            if (!(bottomElement is OutSide) && !(bottomElement is Obstruction))
            {
                elements.Add(bottomElement);
                if (bottomElement is Empty || bottomElement is Player)
                    elements.Add(GetElementAt(bomb.X, bomb.Y + 2));
                else if (bottomElement is Bomb && ((Bomb)bottomElement).Tick > bomb.Tick)
                    elements.AddRange(GetBombAffectedMapElements((Bomb)bottomElement));
            }

            return elements;
        }

        private List<PossibleMove> PossibleSafeMoves(Point point, int turn = 1)
        {
            return PossibleSafeMoves(point.X, point.Y, turn);
        }

        /// <summary>
        /// Lists Empty neighbours that IsSafe accepts at the given turn, in the order up, down,
        /// right, left. Each comes paired with the direction that reaches it.
        /// </summary>
        private List<PossibleMove> PossibleSafeMoves(int x, int y, int turn = 1)
        {
            var possibleMoves = new List<PossibleMove>();

            var topElement = GetElementAt(x, y - 1);
            if (topElement is Empty && IsSafe(x, y - 1, turn))
                possibleMoves.Add(new PossibleMove { Move = new KeyValuePair<MapElement, Moves>(topElement, Moves.Up) });

            var bottomElement = GetElementAt(x, y + 1);
            if (bottomElement is Empty && IsSafe(x, y + 1, turn))
                possibleMoves.Add(new PossibleMove { Move = new KeyValuePair<MapElement, Moves>(bottomElement, Moves.Down) });

            var rightElement = GetElementAt(x + 1, y);
            if (rightElement is Empty && IsSafe(x + 1, y, turn))
                possibleMoves.Add(new PossibleMove { Move = new KeyValuePair<MapElement, Moves>(rightElement, Moves.Right) });

            var leftElement = GetElementAt(x - 1, y);
            if (leftElement is Empty && IsSafe(x - 1, y, turn))
                possibleMoves.Add(new PossibleMove { Move = new KeyValuePair<MapElement, Moves>(leftElement, Moves.Left) });

            return possibleMoves;
        }

        private Dictionary<MapElement, Moves> PossibleMoves(Point point)
        {
            return PossibleMoves(point.X, point.Y);
        }

        /// <summary>
        /// Lists Empty neighbours with their directions, without any safety test. Keys are the cell
        /// objects themselves.
        /// </summary>
        private Dictionary<MapElement, Moves> PossibleMoves(int x, int y)
        {
            var possibleMoves = new Dictionary<MapElement, Moves>();

            var topElement = GetElementAt(x, y - 1);
            if (topElement is Empty)
                possibleMoves[topElement] = Moves.Up;

            var bottomElement = GetElementAt(x, y + 1);
            if (bottomElement is Empty)
                possibleMoves[bottomElement] = Moves.Down;

            var rightElement = GetElementAt(x + 1, y);
            if (rightElement is Empty)
                possibleMoves[rightElement] = Moves.Right;

            var leftElement = GetElementAt(x - 1, y);
            if (leftElement is Empty)
                possibleMoves[leftElement] = Moves.Left;

            return possibleMoves;
        }

        /// <summary>
        /// A neighbouring step is judged for turn 1. Bomb and Say are never called safe.
        /// </summary>
        private bool IsSafe(Moves plannedMove)
        {
            if (plannedMove == Moves.Down)
                return IsSafe(_myPos.X, _myPos.Y + 1, 1);
            else if (plannedMove == Moves.Up)
                return IsSafe(_myPos.X, _myPos.Y - 1, 1);
            else if (plannedMove == Moves.Left)
                return IsSafe(_myPos.X - 1, _myPos.Y, 1);
            else if (plannedMove == Moves.Right)
                return IsSafe(_myPos.X + 1, _myPos.Y, 1);
            return false;
        }

        private bool IsSafe(int x, int y, int turn = 1)
        {
            return IsSafe(new Point(x, y), turn);
        }

        /// <summary>
        /// A point is unsafe if a bomb with Tick turn or turn+1 covers it. Otherwise it is safe as
        /// long as the point itself or one of its Empty neighbours lies outside the blasts with
        /// Tick turn+1 or turn+2. For example, at turn 1 a cell outside blasts with Tick 1 and 2 is
        /// safe if some neighbour is clear of blasts with Tick 2 and 3.
        /// </summary>
        private bool IsSafe(Point point, int turn = 1)
        {
            if (_bombs.Where(b => b.Tick == turn || b.Tick == turn + 1).Any(bomb => GetBombAffectedMapElements(bomb).Any(bombAffectedMapElement => bombAffectedMapElement.X == point.X && bombAffectedMapElement.Y == point.Y)))
                return false;

            // Despite its name, this collects the cells that are covered by a later blast.
            var safeElements = new List<MapElement>();

            var possibleMoves = PossibleMoves(point);
            // The point's own cell is checked alongside its neighbours. Only the keys are read, so
            // the Say value has no effect.
            possibleMoves.Add(GetElementAt(point), Moves.Say);

            foreach (var element in possibleMoves)
            {
                if (_bombs.Where(b => b.Tick == turn + 1 || b.Tick == turn + 2).Any(bomb => GetBombAffectedMapElements(bomb).Any(bame => bame.X == element.Key.X && bame.Y == element.Key.Y)))
                    safeElements.Add(element.Key);

                if (!safeElements.Contains(element.Key))
                {
                    return true;
                }
            }

            return false;
        }

        private void Say()
        {
            var sayCommandBytes = Encoding.ASCII.GetBytes("SAY " + _say + "\n");
            _nwStream.Write(sayCommandBytes, 0, sayCommandBytes.Length);
        }

        /// <summary>
        /// Records the bomb locally with Mine set, so DoShit plans no further bomb until a BOMBS
        /// block no longer lists one at this cell.
        /// </summary>
        private void PlaceBomb()
        {
            var bombCommandBytes = Encoding.ASCII.GetBytes("BOMB\n");
            _nwStream.Write(bombCommandBytes, 0, bombCommandBytes.Length);

            _bombs.Add(new Bomb { X = _myPos.X, Y = _myPos.Y, Mine = true });
        }

        /// <summary>
        /// Only the four directions send a command; Bomb and Say send nothing.
        /// </summary>
        private void MoveTo(Moves moves)
        {
            switch (moves)
            {
                case Moves.Left:
                    var leftCommandBytes = Encoding.ASCII.GetBytes("LEFT\n");
                    _nwStream.Write(leftCommandBytes, 0, leftCommandBytes.Length);
                    break;
                case Moves.Right:
                    var rightCommandBytes = Encoding.ASCII.GetBytes("RIGHT\n");
                    _nwStream.Write(rightCommandBytes, 0, rightCommandBytes.Length);
                    break;
                case Moves.Up:
                    var upCommandBytes = Encoding.ASCII.GetBytes("UP\n");
                    _nwStream.Write(upCommandBytes, 0, upCommandBytes.Length);
                    break;
                case Moves.Down:
                    var downCommandBytes = Encoding.ASCII.GetBytes("DOWN\n");
                    _nwStream.Write(downCommandBytes, 0, downCommandBytes.Length);
                    break;
            }
        }

        /// <summary>
        /// Parses the block whose header is in line and reads the rest of it from the same reader.
        /// PLAYERS lines update _players, BOMBS lines rebuild _bombs and _myPos, and MAP lines
        /// rebuild _map and the Impact of every cell.
        /// </summary>
        private void ReadDataFromServer(string line, StreamReader reader)
        {
            var data = new List<string> { line };

            if (line.Equals("PLAYERS"))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    data.Add(line);

                    if (!line.Equals("ENDPLAYERS"))
                    {
                        int id, x, y;
                        // The format is id, space, x, comma, y. For example, "3 7,2" gives id 3, x
                        // 7 and y 2. The x text keeps its leading space, which int.TryParse
                        // accepts. A field that fails to parse becomes 0. A line without a space
                        // or comma makes Substring throw and ends the worker.
                        int.TryParse(line.Substring(0, line.IndexOf(' ')), out id);
                        int.TryParse(line.Substring(line.IndexOf(' '), line.IndexOf(',') - line.IndexOf(' ')), out x);
                        int.TryParse(line.Substring(line.IndexOf(',') + 1), out y);

                        var player = _players.FirstOrDefault(p => p.Id.Equals(id));

                        if (player == null)
                        {
                            player = new Player { Id = id, X = x, Y = y };
                            player.Moves.Add(new Point(x, y));
                            _players.Add(player);
                        }
                        else
                        {
                            player.Moves.Add(new Point(x, y));
                            player.X = x;
                            player.Y = y;
                        }
                    }
                    else
                        break;
                }
            }
            else if (line.Equals("BOMBS"))
            {
                // The own bomb is saved before the list is cleared, so its Mine flag can be given
                // back to a reported bomb at the same cell.
                var prevMyBomb = _bombs.FirstOrDefault(b => b.Mine);

                _bombs.Clear();
                while ((line = reader.ReadLine()) != null)
                {
                    data.Add(line);

                    if (!line.Equals("ENDBOMBS"))
                    {
                        int x;
                        int y;
                        int tick;
                        int.TryParse(line.Substring(0, line.IndexOf(',')), out x);
                        // The format is x, comma, y, space, tick. For example, "4,6 3" gives x 4,
                        // y 6 and tick 3.
                        int.TryParse(line.Substring(line.IndexOf(',') + 1, line.IndexOf(' ') - (line.IndexOf(',') + 1)), out y);
                        int.TryParse(line.Substring(line.IndexOf(' ')), out tick);
                        _bombs.Add(new Bomb { X = x, Y = y, Tick = tick, Mine = prevMyBomb != null && prevMyBomb.X == x && prevMyBomb.Y == y });
                    }
                    else
                        break;
                }

                // Four more lines follow ENDBOMBS, and in each one the value is the text after the
                // first space. They are read in order as own x, own y, bomb count and range.
                line = reader.ReadLine() ?? string.Empty;
                data.Add(line);
                int myX;
                int.TryParse(line.Substring(line.IndexOf(' ')), out myX);
                line = reader.ReadLine() ?? string.Empty;
                data.Add(line);
                int myY;
                int.TryParse(line.Substring(line.IndexOf(' ')), out myY);
                _myPos = new Point(myX, myY);
                // Adds one history entry per BOMBS block, which Move and BestElements rely on to
                // find the previous cell.
                _myMoves.Add(_myPos);
                line = reader.ReadLine() ?? string.Empty;
                data.Add(line);
                int myBombCount;
                int.TryParse(line.Substring(line.IndexOf(' ')), out myBombCount);
                line = reader.ReadLine() ?? string.Empty;
                data.Add(line);
                int myRange;
                int.TryParse(line.Substring(line.IndexOf(' ')), out myRange);

            }
            else if (line.Equals("MAP"))
            {
                // New cell objects are created for every map, so Impact starts from their initial
                // value each turn.
                _map.Clear();
                while ((line = reader.ReadLine()) != null)
                {
                    data.Add(line);

                    // A row is added even for the ENDMAP line, which leaves an empty last row;
                    // lookups there return OutSide. Characters other than '#', '+' and '.' are
                    // skipped, which shortens that row.
                    var row = new List<MapElement>();
                    _map.Add(row);

                    if (!line.Equals("ENDMAP"))
                    {
                        foreach (var item in line)
                        {
                            switch (item)
                            {
                                case '#':
                                    row.Add(new Rock());
                                    break;
                                case '+':
                                    row.Add(new Obstruction());
                                    break;
                                case '.':
                                    row.Add(new Empty());
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Bombs are placed after players, so a bomb replaces a player standing on
                        // the same cell. The coordinates must fall inside the rows read, or
                        // SetElementAt throws.
                        foreach (var player in _players)
                        {
                            SetElementAt(player.X, player.Y, player);
                        }

                        foreach (var b in _bombs)
                            SetElementAt(b.X, b.Y, b);

                        // Impact sums the four neighbours: each Rock adds 1, each Player adds 2,
                        // and each Bomb adds Tick minus 5. For example, a rock on the right, a
                        // player above and a bomb with Tick 3 on the left give 1 + 2 - 2 = 1.
                        for (var y = 0; y < _map.Count; y++)
                        {
                            var mapRow = _map[y];
                            for (var x = 0; x < mapRow.Count; x++)
                            {
                                var element = mapRow[x];

                                var tempElement = GetElementAt(x + 1, y);
                                if (tempElement is Rock) element.Impact += 1;
                                else if (tempElement is Player) element.Impact += 2;
                                else if (tempElement is Bomb) element.Impact += ((Bomb)tempElement).Tick - 5;

                                tempElement = GetElementAt(x - 1, y);
                                if (tempElement is Rock) element.Impact += 1;
                                else if (tempElement is Player) element.Impact += 2;
                                else if (tempElement is Bomb) element.Impact += ((Bomb)tempElement).Tick - 5;

                                tempElement = GetElementAt(x, y + 1);
                                if (tempElement is Rock) element.Impact += 1;
                                else if (tempElement is Player) element.Impact += 2;
                                else if (tempElement is Bomb) element.Impact += ((Bomb)tempElement).Tick - 5;

                                tempElement = GetElementAt(x, y - 1);
                                if (tempElement is Rock) element.Impact += 1;
                                else if (tempElement is Player) element.Impact += 2;
                                else if (tempElement is Bomb) element.Impact += ((Bomb)tempElement).Tick - 5;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Cells outside the rows read come back as a new OutSide object each time. Cells inside
        /// have their X and Y written on lookup, which is how map cells get their coordinates,
        /// since the MAP parse never sets them.
        /// </summary>
        private MapElement GetElementAt(int x, int y)
        {
            if (y >= _map.Count || y < 0) return new OutSide();

            var row = _map.ElementAt(y);
            if (x >= row.Count || x < 0) return new OutSide();

            var element = row.ElementAt(x);
            if (element != null && element.X != x) element.X = x;
            if (element != null && element.Y != y) element.Y = y;
            return element;
        }

        private MapElement GetElementAt(Point point)
        {
            return GetElementAt(point.X, point.Y);
        }

        /// <summary>
        /// Replaces a cell at row y, column x without a bounds check, so out-of-range coordinates
        /// throw.
        /// </summary>
        private void SetElementAt(int x, int y, MapElement element)
        {
            _map[y][x] = element;
        }

        private void BtnStartClick(object sender, EventArgs e)
        {
            // One worker and connection at a time: Start comes back when the worker ends. Mono
            // still clicks a disabled button that has the focus.
            if (!btnStart.Enabled) return;
            // Disabled before the worker starts, so a second click cannot open another connection.
            btnStart.Enabled = false;
            var bw = new BackgroundWorker();
            bw.DoWork += StartAi;
            // RunWorkerCompleted is raised even when DoWork throws, so the button always comes
            // back.
            bw.RunWorkerCompleted += (o, args) => btnStart.Enabled = true;
            // The address is read here on the UI thread and passed as the worker's argument, so
            // the worker does not touch the text box.
            bw.RunWorkerAsync(ip.Text);
        }

        /// <summary>
        /// Holds a list of moves and a distance; the constructor makes sure the list is never null.
        /// </summary>
        public class LilPath
        {
            public List<Moves> Moves { get; set; }
            public int Distance { get; set; }

            public LilPath()
            {
                this.Moves = new List<Moves>();
            }
        }
    }
}
