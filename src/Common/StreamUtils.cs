/*
 * Server-side file transfer over a network stream using a small length-prefixed wire format. Ints
 * and longs are one count byte followed by that many BitConverter bytes in machine byte order, and
 * strings are an int length plus ASCII bytes. GetFile reads a path and replies with the file size,
 * then the contents; a size of 0 means absent or refused. PutFile reads a size and a path, then
 * stores exactly that many incoming bytes. Both act only on paths under the current working
 * directory.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;

namespace Common {
  public class StreamUtils {
    public static void GetFile(System.Net.Sockets.NetworkStream stream) {
      byte[] buffer = new byte[4096];
      Console.Write("GET ");
      string sfile = StreamUtils.GetString(stream);
      Console.WriteLine(sfile);
      long size = 0;
      // Only files inside the server's working folder are sent.
      if (InFolder(sfile) && File.Exists(sfile)) {
        Console.WriteLine("exists");
        size = new FileInfo(sfile).Length;
      } else {
        Console.WriteLine("not exists");
      }
      // The size is sent even when it is 0, so the client always learns whether data follows.
      StreamUtils.PutLong(size, stream);
      if (size > 0) {
        // File does exist - send it
        using (FileStream fstream = File.OpenRead(sfile)) {
          int bcount = fstream.Read(buffer, 0, buffer.Length);
          Console.Write("Sent: ");
          string s = "";
          int send_bytes = 0;
          while (bcount != 0) {
            stream.Write(buffer, 0, bcount);
            send_bytes += bcount;
            // Backspaces erase the previous count, so the progress figure updates in place on the
            // console.
            if (s.Length > 0) Console.Write("".PadRight(s.Length, '\b'));
            s = send_bytes.ToString();
            Console.Write(s);
            if (bcount < buffer.Length) { // last block
              break;//  <- we should not wait for bcount == 0 - it freezes
            }
            bcount = fstream.Read(buffer, 0, buffer.Length);
          }
        }
        Console.WriteLine("");
      }
    }

    public static bool PutFile(System.Net.Sockets.NetworkStream stream) {
      bool res = false;
      Console.Write("PUT ");
      long size = StreamUtils.GetLong(stream);
      string sfile = StreamUtils.GetString(stream);
      // The size is read before the path, so the client must send them in that order.
      if (size <= 0) { Console.WriteLine("File on the client is empty"); return false; }
      if (!InFolder(sfile)) { Console.WriteLine("Target is outside the working folder"); return false; }
      Console.Write(size.ToString());
      Console.WriteLine(" of " + sfile);
      using (FileStream fstream = new FileStream(sfile, FileMode.Create)) {
        byte[] buffer = new byte[4096];
        int bcount = stream.Read(buffer, 0, buffer.Length);
        Console.Write("Received: ");
        string s = "";
        int received_bytes = 0;
        DateTime dd = DateTime.Now;
        while (true) {
          if (bcount != 0) {
            dd = DateTime.Now;
            // Caps each write at the bytes still expected, so any extra data in the last read is
            // not stored.
            int num = Math.Min(bcount, (int)(size - received_bytes));
            fstream.Write(buffer, 0, num);
            if (s.Length > 0) Console.Write("".PadRight(s.Length, '\b'));
            received_bytes += num;
            s = received_bytes.ToString();
            Console.Write(s);
            if (received_bytes >= size) {
              res = true;
              break;
            }
            bcount = stream.Read(buffer, 0, buffer.Length);
          } else {
            // A zero-byte read is retried every 200 ms. After 10 seconds without data, the
            // transfer ends and returns false.
            if ((DateTime.Now - dd).TotalSeconds > 10) {
              Console.WriteLine("Error: timeout. Client doesn't answer");
              res = false;
              break;
            }
            Thread.Sleep(200);
          }
        }
      }
      Console.WriteLine("");
      return res;
    }

    // A path is kept to the working folder and the folders below it.
    static bool InFolder(string path) {
      // The trailing separator stops a sibling folder whose name extends the working folder's name
      // from matching. GetFullPath resolves ".." segments before the comparison, and a null path
      // returns false before GetFullPath is reached.
      string folder = Directory.GetCurrentDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return path != null && Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal);
    }

    public static void PutString(string val, Stream stream) {
      byte[] buff = Encoding.ASCII.GetBytes(val);
      StreamUtils.PutInt(buff.Length, stream);
      stream.Write(buff, 0, buff.Length);
    }
    public static string GetString(Stream stream) {
      int len = GetInt(stream);
      // A negative length, which GetInt returns at end of stream, yields null.
      if (len < 0) return null;
      byte[] buff = new byte[len];
      ReadAll(stream, buff);
      string s = System.Text.Encoding.ASCII.GetString(buff);
      return s;
    }
    public static void PutNull(Stream stream) {
      stream.WriteByte(0);
    }
    public static void PutLong(long val, Stream stream) {
      byte[] buff = BitConverter.GetBytes(val);
      // The count byte is 8 for a long and 4 for an int, and readers use it to size their buffer.
      stream.WriteByte((byte)buff.Length);
      stream.Write(buff, 0, buff.Length);
    }
    public static void PutInt(int val, Stream stream) {
      byte[] buff = BitConverter.GetBytes(val);
      stream.WriteByte((byte)buff.Length);
      stream.Write(buff, 0, buff.Length);
    }
    public static long GetLong(Stream stream) {
      int len = stream.ReadByte();
      // At end of stream ReadByte gives -1, which is returned as the result.
      if (len < 0) return len;
      byte[] buff = new byte[len]; 
      ReadAll(stream, buff);
      return BitConverter.ToInt64(buff, 0);
    }
    public static int GetInt(Stream stream) {
      int len = stream.ReadByte();
      if (len < 0) return len;
      byte[] buff = new byte[len];
      ReadAll(stream, buff);
      return BitConverter.ToInt32(buff, 0);
    }
    // A network read may return fewer bytes than asked, so reading goes on until the buffer is full.
    static void ReadAll(Stream stream, byte[] buff) {
      for (int got = 0, n; got < buff.Length; got += n) {
        n = stream.Read(buff, got, buff.Length - got);
        if (n <= 0) throw new EndOfStreamException();
      }
    }

    public static void PutBytes(Stream s, byte[] bb) {
      // A null array is sent as length 0. GetBytes returns null for a length of 0, so null and
      // empty arrays both read back as null.
      StreamUtils.PutLong(bb == null ? 0 : bb.Length, s);
      if (bb != null) {
        s.Write(bb, 0, bb.Length);
      }
    }

    public static byte[] GetBytes(Stream s) {
      // Position and Length need a seekable stream such as a MemoryStream. At the end of the data
      // this returns null without reading.
      if (s.Position >= s.Length) return null;
      long plen = StreamUtils.GetLong(s);
      if (plen <= 0) return null;
      byte[] bb = new byte[plen];
      int actual = s.Read(bb, 0, bb.Length);
      if (actual != plen) return null;
      return bb;
    }
  }
}
