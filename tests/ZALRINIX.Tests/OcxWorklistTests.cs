/*
 * Drives the worklist receiver end to end over TCP on loopback port 2005. Order builds a 100-byte
 * order packet, and Exchange sends a request and blocks until a reply of fixed size arrives. The
 * test first shows that a start on a held port leaves the receiver not working. It then runs two
 * start/stop rounds on the same instance, checking each acknowledgement, the WorklistTable row it
 * leaves and the count of Updated events.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonLibs;
using CYSAVEX;
using Xunit;

namespace ZALRINIX.Tests
{
    public class OcxWorklistTests
    {
        /// <summary>
        /// An order in the 100-byte layout the worklist sender uses.
        /// </summary>
        private static byte[] Order(string id, string name, byte orderType, byte study = 1, byte force = 1, int height = 170)
        {
            // The ID is written at offset 3 and the name at 35, 32 bytes apart, so a longer string
            // runs into the next field; bytes not set stay zero.
            var packet = new byte[100];
            packet[0] = 0xFD; packet[1] = 0xC0; packet[2] = 100;
            Encoding.ASCII.GetBytes(id).CopyTo(packet, 3);
            Encoding.ASCII.GetBytes(name).CopyTo(packet, 35);
            packet[67] = 40; packet[68] = 1;
            // BitConverter writes the height as a 4-byte int in machine byte order; the test reads
            // it back as 180.0 from the Height column.
            BitConverter.GetBytes(height).CopyTo(packet, 69);
            BitConverter.GetBytes(65).CopyTo(packet, 73);
            packet[78] = 2; packet[79] = study; packet[80] = force; packet[81] = orderType;
            packet[99] = 0xEF;
            return packet;
        }

        private static byte[] Exchange(NetworkStream stream, byte[] request, int replySize)
        {
            stream.Write(request, 0, request.Length);
            var reply = new byte[replySize];
            int read = 0;
            // NetworkStream.Read may return fewer bytes than asked, so reads repeat until the
            // whole reply is in. A 0 return means the peer closed and fails the test, and the
            // 5-second ReceiveTimeout throws instead of hanging on a silent receiver.
            while (read < replySize)
            {
                int n = stream.Read(reply, read, replySize - read);
                Assert.True(n > 0);
                read += n;
            }
            return reply;
        }

        [Fact]
        public void OrdersOverTcpChangeWorklist()
        {
            var receiver = OCXWorklistReciever.GetInstance();
            int updates = 0;
            OCXWorklistReciever.OCXWorklistUpdateCallback counter = () => updates++;
            receiver.Updated += counter;

            // a port that another program holds leaves the receiver stopped, so that it starts again
            var taken = new TcpListener(IPAddress.Any, 2005);
            taken.Start();
            try
            {
                Assert.True(receiver.Start("127.0.0.1"));
                // Start still reports true here; the failure shows only as IsWorking turning
                // false, which WaitFor polls for.
                Assert.True(TestEnvironment.WaitFor(() => !receiver.IsWorking));
            }
            finally
            {
                taken.Stop();
            }

            // Two rounds show that Stop frees the port and that the same instance can listen
            // again.
            for (int round = 0; round < 2; round++)
            {
                Assert.True(receiver.Start("127.0.0.1"));
                try
                {
                    using var client = new TcpClient();
                    // The listener may not be accepting yet right after Start, so connecting is
                    // retried until it succeeds or WaitFor times out.
                    Assert.True(TestEnvironment.WaitFor(() => { try { client.Connect("127.0.0.1", 2005); return true; } catch (SocketException) { return false; } }));
                    client.ReceiveTimeout = 5000;
                    var stream = client.GetStream();

                    // The 4-byte request is answered with the same frame, except that its third
                    // byte changes from 0 to 1.
                    Assert.Equal(new byte[] { 0xFC, 0xA0, 0x01, 0xEF }, Exchange(stream, new byte[] { 0xFC, 0xA0, 0x00, 0xEF }, 4));

                    var ack = Exchange(stream, Order("P123", "Kim", 1), 40);
                    Assert.Equal(new byte[] { 0xFD, 0xC1, 0x28 }, ack[..3]);
                    Assert.Equal("P123", Encoding.ASCII.GetString(ack, 3, 4));
                    // Reply bytes 35 to 37 echo the order's study and order-type bytes and then a
                    // status, 0 when the row was written; the ID is echoed from offset 3.
                    Assert.Equal(new byte[] { 1, 1, 0 }, ack[35..38]);
                    var row = Assert.Single(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='P123'"));
                    Assert.Equal("Kim", row["FirstName"]);
                    // Microsoft.Data.Sqlite returns INTEGER columns as long and REAL columns as
                    // double, hence the casts and 180.0.
                    Assert.Equal((long)GenderEnum.Female, row["Gender"]);
                    Assert.Equal((long)RaceEnum.Black, row["Race"]);
                    Assert.Equal(40L, row["Age"]);

                    ack = Exchange(stream, Order("P123", "Lee", 2, height: 180), 40);
                    Assert.Equal(new byte[] { 1, 2, 0 }, ack[35..38]);
                    row = Assert.Single(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='P123'"));
                    Assert.Equal("Lee", row["FirstName"]);
                    Assert.Equal(180.0, row["Height"]);

                    // With study byte 0 the order is refused: status 6 and no row.
                    ack = Exchange(stream, Order("P999", "Nobody", 1, study: 0), 40);
                    Assert.Equal(new byte[] { 0, 1, 6 }, ack[35..38]);
                    Assert.Empty(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='P999'"));

                    ack = Exchange(stream, Order("P123", "Lee", 3), 40);
                    Assert.Equal(new byte[] { 1, 3, 0 }, ack[35..38]);
                    Assert.Empty(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='P123'"));

                    // Removing an ID that is no longer listed gives status 6.
                    ack = Exchange(stream, Order("P123", "Lee", 3), 40);
                    Assert.Equal(new byte[] { 1, 3, 6 }, ack[35..38]);
                }
                finally
                {
                    receiver.Stop();
                }
                Assert.False(receiver.IsWorking);
            }
            receiver.Updated -= counter;
            // The count covers every Updated event from subscription to removal, over the
            // held-port start and both rounds.
            Assert.Equal(8, updates);
        }
    }
}
