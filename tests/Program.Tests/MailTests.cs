/*
 * Exercises PopMail against a local POP3 server as user tester. The tests cover connecting and
 * counting, retrieving and MIME-parsing the messages, and saving messages and decoded attachments
 * to disk. They also cover deleting listed message ids, a refused login, and a reply cut off
 * mid-message on a raw socket. Connect returns the stat answer whose Count tells RetrieveMessages
 * how many messages to fetch, and Disconnect ends the session. The deleting test copies its
 * message back into the maildir so the other tests see the full mailbox again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Against the POP3 server of tests/run, whose mailbox holds the three messages of mail/.
    /// </summary>
    public class MailTests
    {
        const string Server = "127.0.0.1";

        /// <summary>
        /// Connects and retrieves as many messages as the stat answer counts; the caller
        /// disconnects.
        /// </summary>
        static List<PopMail.Answer> ReadAll(PopMail mail, out PopMail.StatAnswer stat)
        {
            stat = mail.Connect(Server, "tester", "secret");
            return mail.RetrieveMessages(stat);
        }

        [Fact]
        public void RetrievesAndParsesMessages()
        {
            // A ListBox set as Log collects the server's replies, so the logged lines can be
            // checked.
            var mail = new PopMail { Log = new ListBox() };
            var answers = ReadAll(mail, out var stat);
            mail.Disconnect();
            Assert.Equal(3, stat.Count);
            Assert.True(stat.Size > 0);
            Assert.StartsWith("+OK", (string)mail.Log.Items[0]);
            Assert.Equal(3, answers.Count);
            Assert.All(answers, a => Assert.Equal("+OK", a.Status));

            // Messages are picked by subject, so the test does not depend on the server's order.
            var multi = answers.Single(a => a.Content.Subject == "Report attached");
            Assert.Equal("multi-1@example.com", multi.Content.MessageId);
            Assert.Equal("Alice <alice@example.com>", multi.Content.From);
            // A multipart/mixed message holds its parts in Children, here the text part and then
            // the attachment.
            Assert.Equal(PopMail.ContentItem.ContentTypes.MultipartMixed, multi.Content.ContentType);
            var text = multi.Content.Children[0];
            Assert.Equal(PopMail.ContentItem.ContentTypes.TextPlain, text.ContentType);
            Assert.Equal("See the attachment.\r\n", text.Body);
            var part = multi.Content.Children[1];
            Assert.Equal(PopMail.ContentItem.ContentTypes.Attachment, part.ContentType);
            Assert.Equal("report.txt", part.cdisp_filename);
            Assert.Equal("report.txt", multi.Attachments.Single().FileName);
            // Attachments keep the part's body still encoded, as base64 text.
            Assert.Equal("SGVsbG8gcmVwb3J0Cg==", multi.Attachments.Single().Text);

            string folder = Path.Combine(Path.GetTempPath(), "popmail-part");
            Directory.CreateDirectory(folder);
            // Mime.Save decodes the body by the part's transfer encoding before writing, so the
            // file holds the plain text.
            PopMail.Mime.Save(part.Body, part.ctencoding, Path.Combine(folder, "report.txt"));
            Assert.Equal("Hello report\n", File.ReadAllText(Path.Combine(folder, "report.txt")));

            var qp = answers.Single(a => a.Content.Subject == "Price list");
            Assert.Equal("quoted-printable", qp.Content.ctencoding);
            PopMail.Mime.Save(qp.Content.Body, qp.Content.ctencoding, Path.Combine(folder, "qp.txt"));
            // Quoted-printable decoding joins the soft-wrapped lines and turns the escaped
            // sequences back into characters, giving the accented e and the equals sign.
            Assert.Equal("Caf\u00e9 costs 3=3 and this line is wrapped here.", File.ReadAllText(Path.Combine(folder, "qp.txt")));
            // Saving this body as 7bit throws a plain Exception.
            Assert.Throws<Exception>(() => PopMail.Mime.Save(part.Body, "7bit", Path.Combine(folder, "x.txt")));
        }

        [Fact]
        public void SaveWritesWhereThePathStringsPoint()
        {
            // The names in both save folders derive from a time UID of today.
            string f = DTime.ToTimeUID(DTime.Today);
            string tmppath = @"c:\tmpmanifest\";
            string folder = Path.Combine(Path.GetTempPath(), "popmail-save");
            // Files left by an earlier run are deleted first, so the reads below see this run's
            // output.
            foreach (var stale in new[] { tmppath + "\\" + f + "\\report.txt", folder + "\\" + f + "\\report.txt" })
                if (File.Exists(stale)) File.Delete(stale);

            var mail = new PopMail();
            var answers = ReadAll(mail, out var stat);
            mail.Disconnect();
            mail.Save(answers, folder);

            // Each message's raw text goes to a .dat file named by the UID and its index under the
            // fixed folder. The attachment lands in a UID folder under both the given folder and
            // the fixed one.
            for (int i = 0; i < answers.Count; i++)
                Assert.Equal(answers[i].Text, File.ReadAllText(tmppath + "\\" + f + "_" + i + ".dat"));
            Assert.Equal("Hello report\n", File.ReadAllText(folder + "\\" + f + "\\report.txt"));
            Assert.Equal("Hello report\n", File.ReadAllText(tmppath + "\\" + f + "\\report.txt"));
        }

        [Fact]
        public void ListedMessageIdIsDeletedOnTheServer()
        {
            var mail = new PopMail();
            var stat = mail.Connect(Server, "tester", "secret");
            // A second Connect while the session is open returns null.
            Assert.Null(mail.Connect(Server, "tester", "secret"));
            var delete = new List<string> { "plain-1@example.com", "unknown@example.com" };
            // RetrieveMessages deletes on the server each message whose id is in the list and
            // removes that id from the list. Ids it never meets stay in the list.
            var answers = mail.RetrieveMessages(stat, ref delete);
            mail.Disconnect();
            Assert.Equal(stat.Count - 1, answers.Count);
            Assert.DoesNotContain(answers, a => a.Content.MessageId == "plain-1@example.com");
            Assert.Equal(new List<string> { "unknown@example.com" }, delete);

            // A new session's count shows that the deletion held on the server.
            var again = new PopMail().Connect(Server, "tester", "secret");
            Assert.Equal(stat.Count - 1, again.Count);

            // put the message back for the other tests
            string maildir = Path.Combine(Environment.GetEnvironmentVariable("MAIL_HOME"), "tester", "Maildir", "new");
            // A unique file name in Maildir/new keeps the copy from clashing with files already
            // there.
            string back = Path.Combine(maildir, "plain." + Guid.NewGuid().ToString("N") + ".local");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail", "plain.eml"), back);
        }

        [Fact]
        public void WrongPasswordLogsTheRefusal()
        {
            var mail = new PopMail { Log = new ListBox() };
            Assert.Null(mail.Connect(Server, "tester", "wrong"));
            Assert.StartsWith("-ERR", (string)mail.Log.Items[mail.Log.Items.Count - 1]);
            // After the refusal, the same PopMail object still connects with the right password
            // and sees all three messages.
            var stat = mail.Connect(Server, "tester", "secret");
            mail.Disconnect();
            Assert.Equal(3, stat.Count);
        }

        [Fact]
        public void ConnectionClosedInAMessageEndsTheRetrieval()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The fake server reads one command line, answers +OK with one header line and closes
            // without the terminating dot line.
            var server = Task.Run(() =>
            {
                using (var peer = listener.AcceptTcpClient())
                {
                    var stream = peer.GetStream();
                    new StreamReader(stream).ReadLine();
                    var reply = Encoding.ASCII.GetBytes("+OK\r\nSubject: cut\r\n");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            // The streams are set directly, skipping Connect, so RetrieveMessages talks to the
            // fake server and asks for one message.
            var mail = new PopMail { NetStrm = client.GetStream(), RdStrm = new StreamReader(client.GetStream()) };
            var read = Task.Run(() => mail.RetrieveMessages(new PopMail.StatAnswer { Count = 1 }));
            // The wait is bounded at 10 seconds, so a retrieval that never ends fails the test
            // instead of hanging it. The cut message is dropped, leaving an empty list.
            Assert.True(read.Wait(10000));
            Assert.Empty(read.Result);
            server.Wait();
            client.Close();
            listener.Stop();
        }

        [Fact]
        public void OnlyAttachmentPartsAreTakenAsAttachments()
        {
            var answer = new PopMail.Answer();
            // The response is the +OK line followed by a multipart body whose boundary is B.
            answer.Create(string.Join("\r\n", "+OK", "Content-Type: multipart/mixed; boundary=\"B\"", "", "--B",
                "Content-Type: image/png", "Content-Disposition: inline; filename=\"logo.png\"", "", "iVBO", "--B",
                "Content-Disposition: attachment;", " filename=\"a.txt\"; size=3", "", "QUJD", "--B--"));
            // The inline image is not taken although it has a filename. The attachment part is
            // taken even though its filename sits on a folded continuation line that starts with a
            // space.
            Assert.Equal("a.txt", answer.Attachments.Single().FileName);
            Assert.Equal("QUJD", answer.Attachments.Single().Text);
        }
    }
}
