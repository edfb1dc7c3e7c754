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
        private static readonly List<TcpClient> OpenClients = new List<TcpClient>();

        [Fact]
        public void StartJoinsTheGame()
        {
            Assert.Equal(new[] { "NAME torroza" }, Play());
        }

        /// <summary>
        /// Clicks Start on a new window and plays the server's part on 127.0.0.1:54321: the bot's
        /// first line, then its reply to each frame.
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
                // The bot's worker loops without end on a closed stream, so each connection stays
                // open, and the worker waits, until the run ends.
                OpenClients.Add(client);
                client.ReceiveTimeout = 5000;
                var reader = new StreamReader(client.GetStream());
                var replies = new List<string> { reader.ReadLine() };
                foreach (var frame in frames)
                {
                    var bytes = Encoding.ASCII.GetBytes(frame);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    replies.Add(reader.ReadLine());
                }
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
