using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using belroTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroTec.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// A crossing with the bot at (2,2): three rocks lie in its blast, and its way out goes
        /// Right, then Up, Down or Right, since Left is a dead end.
        /// </summary>
        private static readonly string[] Crossing = { "######", "###.##", "#....#", "###.##", "######" };

        /// <summary>
        /// The bot bombs at (2,2) in the crossing, then steps Right and Up while the server still
        /// reports its bomb.
        /// </summary>
        private static readonly string[] BombAndEscape =
        {
            Frame("", "", 2, 2, Crossing),
            Frame("", "2,2 5\n", 2, 2, Crossing),
            Frame("", "2,2 4\n", 3, 2, Crossing)
        };

        [Fact]
        public void StartJoinsTheGame()
        {
            Assert.Equal(new[] { "NAME torroza" }, Play());
        }

        [Fact]
        public void BombsThenFollowsTheEscapeOneStepAFrame()
        {
            Assert.Equal(new[] { "NAME torroza", "BOMB", "RIGHT", "UP" }, Play(BombAndEscape));
        }

        [Fact]
        public void BlockedEscapeStepIsDroppedAndTheTurnDecidedAfresh()
        {
            // Another player steps onto the planned cell, so the bot takes the only other way.
            var replies = Play(BombAndEscape[0], Frame("1 3,2\n", "2,2 5\n", 2, 2, Crossing));

            Assert.Equal(new[] { "NAME torroza", "BOMB", "LEFT" }, replies);
        }

        [Fact]
        public void FleesFromABombAboutToGoOff()
        {
            // Right stays in the blast of the bomb at (1,2); Up leaves it.
            var replies = Play(Frame("", "1,2 2\n", 2, 2, "#####", "##..#", "#...#", "#####"));

            Assert.Equal(new[] { "NAME torroza", "UP" }, replies);
        }

        [Fact]
        public void RoamsTowardTheBestCellAndNotBack()
        {
            // At (3,1) the bot came from the left, where (1,1) lies beside two rocks. Ahead,
            // (4,1) and (5,1), beside a rock each, beat (3,2), beside none.
            var map = new[] { "+#++##+", "+.....+", "+#+.+++", "+++++++" };
            var replies = Play(Frame("", "", 2, 1, map), Frame("", "", 3, 1, map));

            Assert.Equal(new[] { "NAME torroza", "RIGHT", "RIGHT" }, replies);
        }

        [Fact]
        public void SaysNothingWhenBoxedIn()
        {
            Assert.Equal(new[] { "NAME torroza", "SAY " }, Play(Frame("", "", 1, 1, "###", "#.#", "###")));
        }

        // The rules the jobs rest on.

        [Fact]
        public void ReportedOwnBombKeepsTheBotFromBombingAgain()
        {
            // At (3,1) three rocks lie in a new blast and Down, Down would escape it, but the
            // first bomb still stands.
            var replies = Play(BombAndEscape.Concat(new[] { Frame("", "2,2 3\n", 3, 1, Crossing) }).ToArray());

            Assert.Equal(new[] { "NAME torroza", "BOMB", "RIGHT", "UP", "DOWN" }, replies);
        }

        /// <summary>
        /// One state update as the server sends it: players and bombs are lines ending in a
        /// newline, the bot's own position follows the bombs.
        /// </summary>
        private static string Frame(string players, string bombs, int x, int y, params string[] map)
        {
            return "PLAYERS\n" + players + "ENDPLAYERS\nBOMBS\n" + bombs + "ENDBOMBS\nX " + x + "\nY " + y +
                   "\nBOMBCOUNT 1\nRANGE 2\nMAP\n" + string.Join("\n", map) + "\nENDMAP\n";
        }

        /// <summary>
        /// Clicks Start on a new window and plays the server's part on 127.0.0.1:54321: the bot's
        /// first line, then its reply to each frame. When the server then closes, the bot closes
        /// its end too.
        /// </summary>
        private static List<string> Play(params string[] frames)
        {
            var listener = new TcpListener(IPAddress.Loopback, 54321);
            listener.Start();
            var form = new Form1();
            try
            {
                form.Show();
                Assert.Equal("127.0.0.1", form.Controls.OfType<TextBox>().Single().Text);
                form.Controls.OfType<Button>().Single().PerformClick();
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(5000), "the bot did not connect");
                var client = accept.Result;
                client.ReceiveTimeout = 5000;
                var reader = new StreamReader(client.GetStream());
                var replies = new List<string> { reader.ReadLine() };
                foreach (var frame in frames)
                {
                    var bytes = Encoding.ASCII.GetBytes(frame);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    replies.Add(reader.ReadLine());
                }
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Null(reader.ReadLine());
                client.Close();
                return replies;
            }
            finally
            {
                listener.Stop();
                form.Dispose();
            }
        }
    }
}
