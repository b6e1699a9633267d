/*
 * Tests the StreamUtils wire helpers over a real loopback TCP connection built for each test. The
 * server end runs GetFile or PutFile on a task while the test thread plays the client. File names
 * are sent as strings, sizes as longs, and contents as raw bytes. Paths under the working folder
 * are served, while a path in the temp folder is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Both ends of a loopback TCP connection: the server end runs the StreamUtils call under test.
    /// </summary>
    public class StreamTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back from
        /// LocalEndpoint.
        /// </summary>
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient client = new TcpClient();
        NetworkStream serverEnd, clientEnd;
        // The server keeps to its working folder, so the files lie below it.
        string dir = "streamtests";
        /// <summary>
        /// Lies outside the working folder, so the server must refuse both reading and writing it.
        /// </summary>
        string outside = Path.Combine(Path.GetTempPath(), "streamtests-outside.bin");

        public StreamTests()
        {
            Directory.CreateDirectory(dir);
            listener.Start();
            // Connect returns once the listener queues the connection, so the accept on the next
            // line does not block this one thread.
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            serverEnd = listener.AcceptTcpClient().GetStream();
            clientEnd = client.GetStream();
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }

        /// <summary>
        /// i * 7 wraps modulo 256 in the cast, e.g. i = 40 gives 280, which becomes byte 24, so
        /// contents repeat but are not all zero.
        /// </summary>
        static byte[] Bytes(int n) { return Enumerable.Range(0, n).Select(i => (byte)(i * 7)).ToArray(); }

        /// <summary>
        /// Read may return fewer bytes than asked, so it is called until n bytes have arrived.
        /// </summary>
        static byte[] ReadExactly(Stream s, long n)
        {
            var buffer = new byte[n];
            int got = 0;
            while (got < n) got += s.Read(buffer, got, (int)n - got);
            return buffer;
        }

        [Fact]
        public void GetFileSendsSizeAndBytes()
        {
            string file = Path.Combine(dir, "send.bin");
            File.WriteAllBytes(file, Bytes(10000));
            // GetFile blocks waiting for the path, so it runs on a task; it answers with the size
            // as a long, then the bytes.
            var server = Task.Run(() => StreamUtils.GetFile(serverEnd));
            StreamUtils.PutString(file, clientEnd);
            long size = StreamUtils.GetLong(clientEnd);
            Assert.Equal(10000, size);
            Assert.Equal(Bytes(10000), ReadExactly(clientEnd, size));
            server.Wait();

            server = Task.Run(() => StreamUtils.GetFile(serverEnd));
            StreamUtils.PutString(Path.Combine(dir, "missing.bin"), clientEnd);
            // A missing file is answered with size 0 and no bytes.
            Assert.Equal(0, StreamUtils.GetLong(clientEnd));
            server.Wait();

            File.WriteAllBytes(outside, Bytes(10));
            server = Task.Run(() => StreamUtils.GetFile(serverEnd));
            StreamUtils.PutString(outside, clientEnd);
            Assert.Equal(0, StreamUtils.GetLong(clientEnd));
            server.Wait();
        }

        [Fact]
        public void PutFileReceivesAFile()
        {
            string file = Path.Combine(dir, "received.bin");
            if (File.Exists(file)) File.Delete(file);
            // PutFile reads a size, then a path, then that many bytes, and reports success as a
            // bool.
            var server = Task.Run(() => StreamUtils.PutFile(serverEnd));
            StreamUtils.PutLong(9000, clientEnd);
            StreamUtils.PutString(file, clientEnd);
            clientEnd.Write(Bytes(9000), 0, 9000);
            Assert.True(server.Result);
            Assert.Equal(Bytes(9000), File.ReadAllBytes(file));

            server = Task.Run(() => StreamUtils.PutFile(serverEnd));
            StreamUtils.PutLong(0, clientEnd);
            StreamUtils.PutString(Path.Combine(dir, "empty.bin"), clientEnd);
            // A zero size is refused and no file is created.
            Assert.False(server.Result);
            Assert.False(File.Exists(Path.Combine(dir, "empty.bin")));

            if (File.Exists(outside)) File.Delete(outside);
            server = Task.Run(() => StreamUtils.PutFile(serverEnd));
            StreamUtils.PutLong(10, clientEnd);
            StreamUtils.PutString(outside, clientEnd);
            clientEnd.Write(Bytes(10), 0, 10);
            Assert.False(server.Result);
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public void ValuesRoundTrip()
        {
            // Both values are small enough to wait in the socket buffer, so one thread can write
            // them and then read them back.
            StreamUtils.PutInt(-42, clientEnd);
            StreamUtils.PutString("name.txt", clientEnd);
            Assert.Equal(-42, StreamUtils.GetInt(serverEnd));
            Assert.Equal("name.txt", StreamUtils.GetString(serverEnd));

            var ms = new MemoryStream();
            StreamUtils.PutBytes(ms, Bytes(5000));
            StreamUtils.PutBytes(ms, null);
            ms.Position = 0;
            Assert.Equal(Bytes(5000), StreamUtils.GetBytes(ms));
            // A null written by PutBytes comes back as null; reading again at the end of the
            // stream also gives null.
            Assert.Null(StreamUtils.GetBytes(ms));
            Assert.Null(StreamUtils.GetBytes(ms));
        }
    }
}
