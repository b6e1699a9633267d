/*
 * A small POP3 client. Connect opens a TCP connection to port 110, logs in with USER and PASS and
 * reads the mailbox size with STAT. RetrieveMessages then fetches each message by number with
 * RETR, parses it into a ContentItem tree, and deletes any message whose Message-ID the caller
 * listed. Every Command writes one CRLF-terminated ASCII line to NetStrm and reads the reply from
 * RdStrm into an Answer or a subclass, so Connect must run first and Disconnect last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;


public class PopMail
{
    public class Mime
    {
        public static string QuotedPrintableDecode(string input)
        {
            System.Text.RegularExpressions.Regex rx;
            rx = new System.Text.RegularExpressions.Regex("=[0-9A-Z]{2}",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            // Soft line breaks are removed first, so a wrapped line joins back into one and an
            // encoded "=" at a line end keeps its line break.
            input = input.Replace("=\r\n", "");
            System.Text.RegularExpressions.MatchCollection mc = rx.Matches(input);
            // Each "=XX" escape becomes the single character with that code, and every occurrence
            // of the same escape is replaced at once. Each byte becomes one character, so
            // multi-byte sequences are not combined into one character.
            foreach (System.Text.RegularExpressions.Match m in mc)
            {
                // The two characters after "=" are read as hexadecimal: "=3D" gives 0x3D, the
                // character "=".
                char c = (char)Convert.ToInt32(m.Groups[0].Value.Substring(1), 16);
                input = input.Replace(m.Groups[0].Value, c.ToString());
            }
            return input;
        }

        public static byte[] Base64Decode(string input)
        {
            return Convert.FromBase64String(input);
        }

        public static void Save(string body, string encoding, string path)
        {
            // Encoding names are compared exactly, so "Base64" in another case throws like any
            // unknown encoding.
            if (encoding == "quoted-printable")
            {
                File.WriteAllText(path, QuotedPrintableDecode(body));
            }
            else if (encoding == "base64")
            {
                File.WriteAllBytes(path, Base64Decode(body));
            }
            else
            {
                throw new Exception("Unknown encoding of message");
            }
        }
    }

    /// <summary>
    /// One attachment: FileName comes from the message, Text holds its base64 body, and Path is
    /// where Save last wrote or tried to write it.
    /// </summary>
    public class Attach
    {
        public string FileName = "";
        public string Text = "";
        public string Path = "";

        private void writeFile(string fileName, string fileContent)
        {
            try
            {
                byte[] convertedContent = Convert.FromBase64String(fileContent);
                // CreateNew refuses an existing file, and every error, including bad base64, is
                // swallowed, so an existing file is kept and the call returns silently.
                using (FileStream open = new FileStream(fileName, FileMode.CreateNew))
                    open.Write(convertedContent, 0, convertedContent.Length);
            }
            catch (Exception)
            {
            }
        }

        public void Save(string folder)
        {
            Path = folder + "\\" + FileName;
            // A FileName that climbs out of folder, such as "..\x.txt", resolves outside it and is
            // not written.
            if (!IsInsideFolder(folder, Path)) return;
            writeFile(Path, Text);
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                // The appended separator keeps a sibling folder with the same prefix, such as
                // "mail2" beside "mail", from passing the check; case is ignored, as in Windows
                // paths.
                string baseDir = System.IO.Path.GetFullPath(folder + "\\");
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One MIME part, parsed from raw text in the constructor; a multipart/mixed part parses each
    /// piece between boundaries as a child part.
    /// </summary>
    public class ContentItem
    {
        public enum ContentTypes
        {
            None,
            MultipartMixed,
            TextPlain,
            Attachment,
        }

        string text_ = "";
        string ctype = "";
        string ctype_charset = "";
        string ctype_boundary = "";
        string ctype_name = "";

        public ContentTypes ContentType = ContentTypes.None;

        public string ctencoding = "";
        string cdisp = "";
        public string cdisp_filename = "";

        public List<PopMail.ContentItem> Children = new List<PopMail.ContentItem>();
        public string Body = "";
        public string MessageId = "";
        public string Subject = "";
        public string From = "";

        public ContentItem(string text)
        {
            text_ = text;
            int start = 0;

            // Header and body are split at the first blank line; if there is none, or it sits at
            // the very start, nothing is parsed and every field keeps its default.
            int p1 = text.IndexOf(PopMail.CRLF + PopMail.CRLF, start);
            if (p1 > 0)
            {
                string header = text.Substring(0, p1 + PopMail.CRLF.Length);
                // Skipping one CRLF keeps the second in the body, but Trim drops it. Boundary
                // dashes at both ends are also stripped.
                string body = text.Substring(p1 + PopMail.CRLF.Length).Trim().Trim(new[] { '-' });
                MessageId = FindHeader("Message-ID", header, 0).Trim(new char[] { '>', '<' });
                Subject = FindHeader("Subject", header, 0).Trim();
                From = FindHeader("From", header, 0);

                // The ref overload moves start just past the Content-Type value, so boundary,
                // charset and name are looked for after it. The value stops at ";", so
                // "multipart/mixed; boundary=x" yields "multipart/mixed". The cases below match
                // exactly and are case-sensitive.
                ctype = FindHeader("Content-Type", header, ref start);

                switch (ctype)
                {
                    case "multipart/mixed":
                        ContentType = ContentTypes.MultipartMixed;
                        ctype_boundary = FindAttr("boundary", header, ref start);
                        // The text before the first boundary becomes Body, and each later piece is
                        // parsed as a child part.
                        List<string> items = new List<string>(body.Split(new string[] { ctype_boundary }, StringSplitOptions.None));
                        List<string> childrenBodies = new List<string>();
                        if (items.Count > 0)
                        {
                            Body = items[0];
                            childrenBodies.AddRange(items.GetRange(1, items.Count - 1));
                        }
                        foreach (string child in childrenBodies)
                        {
                            Children.Add(new PopMail.ContentItem(child));
                        }
                        break;
                    case "text/plain":
                        ContentType = ContentTypes.TextPlain;
                        // Both lookups start by value from the same point, so the order of charset
                        // and name in the header does not matter.
                        ctype_charset = FindAttr("charset", header, start);
                        ctype_name = FindAttr("name", header, start);
                        Body = body;
                        break;
                    default:
                        break;
                }

                // Both headers are searched after the Content-Type value when there is one, so a
                // header placed before it is not found.
                ctencoding = FindHeader("Content-Transfer-Encoding", header, start);
                cdisp = FindHeader("Content-Disposition", header, ref start);
                if (cdisp == "attachment")
                {
                    // An attachment keeps a recognised type: a text/plain part gets its filename
                    // but stays TextPlain, and only an unrecognised part becomes Attachment with
                    // the body.
                    cdisp_filename = FindAttr("filename", header, start);
                    if (ContentType == ContentTypes.None)
                    {
                        ContentType = ContentTypes.Attachment;
                        Body = body;
                    }
                }
            }
        }

        public static string FindHeader(string header, string text, int start)
        {
            return FindHeader(header, text, ref start);
        }

        /// <summary>
        /// Returns the value after "header:" up to the end of its line or an earlier ";", trimmed:
        /// "Subject: Hi\r\n" gives "Hi". Without a CRLF after the value nothing is found, even if a
        /// ";" follows, and the search is case-sensitive. On success start moves one past the
        /// terminator.
        /// </summary>
        public static string FindHeader(string header, string text, ref int start)
        {
            int p1 = text.IndexOf(header + ":", start);
            if (p1 >= 0)
            {
                int p2 = p1 + header.Length + 1;
                int p3 = text.IndexOf(PopMail.CRLF, p2);
                int p4 = text.IndexOf(";", p2);
                if (p4 >= 0 && p4 < p3) p3 = p4;
                if (p3 >= p1)
                {
                    start = p3 + 1;
                    return text.Substring(p2, p3 - p2).Trim();
                }
            }
            return "";
        }

        public static string FindAttr(string attr, string text, int start)
        {
            return FindAttr(attr, text, ref start);
        }

        /// <summary>
        /// Same scan as FindHeader but for "attr=", with surrounding quotes and spaces trimmed:
        /// boundary="abc" gives abc.
        /// </summary>
        public static string FindAttr(string attr, string text, ref int start)
        {
            int p1 = text.IndexOf(attr + "=", start);
            if (p1 >= 0)
            {
                int p2 = p1 + attr.Length + 1;
                int p3 = text.IndexOf(PopMail.CRLF, p2);
                int p4 = text.IndexOf(";", p2);
                if (p4 >= 0 && p4 < p3) p3 = p4;
                if (p3 >= p1)
                {
                    start = p3 + 1;
                    return text.Substring(p2, p3 - p2).Trim(new char[] { '"', ' ' });
                }
            }
            return "";
        }



    }

    /// <summary>
    /// A server reply: Text is the raw reply, Status is Ok or Err from its first characters, and
    /// the base Parse fills Attachments.
    /// </summary>
    public class Answer
    {
        public string Subject = "";
        public string UID = "";
        public string Text = "";
        public List<PopMail.Attach> Attachments = new List<Attach>();
        public static string Ok = "+OK";
        public static string Err = "-ERR";
        public string Status = "";
        public bool Parsed = false;

        public ContentItem Content = null;

        public Answer() { }

        virtual protected void Parse() { ParseAttachments(); }

        /// <summary>
        /// Looks for prefix in four spellings: as given, without CRLFs, with "attachment;filename="
        /// lacking the space, and with both changes; the first one found is used. With
        /// includePrefix the result starts at the prefix itself, otherwise just after it. If no
        /// spelling is found, it throws.
        /// </summary>
        private string parseValue(string responseBody, string prefix, string postfix, bool includePrefix)
        {
            string ret;
            string prefixPropper = prefix;
            int start = responseBody.IndexOf(prefixPropper);
            if (start < 0)
            {
                prefixPropper = prefix.Replace(PopMail.CRLF, "");
                start = responseBody.IndexOf(prefixPropper);
            }
            if (start < 0)
            {
                prefixPropper = prefix.Replace("attachment; filename=", "attachment;filename=");
                start = responseBody.IndexOf(prefixPropper);
            }
            if (start < 0)
            {
                prefixPropper = prefix.Replace(PopMail.CRLF, "").Replace("attachment; filename=", "attachment;filename=");
                start = responseBody.IndexOf(prefixPropper);
            }
            if (start >= 0)
            {
                prefix = prefixPropper;
                if (includePrefix)
                {
                    ret = responseBody.Substring(start);

                }
                else
                {
                    ret = responseBody.Substring(start + prefix.Length);
                }
                // The value is cut at the first postfix after the start. If postfix is missing,
                // IndexOf gives -1 and Substring throws.
                if (!postfix.Equals("")) ret = ret.Substring(0, ret.IndexOf(postfix));
                return ret.Trim();
            }
            else throw new Exception("Value '" + prefix + "' not found");
        }

        private void ParseAttachments()
        {
            Attachments = new List<PopMail.Attach>();
            // Content-Disposition: attachment;
            // AAAAAAA filename="mgte00z00_setup00_y19m03d07_ft.sql"BBBBBBBB
            System.Text.RegularExpressions.Regex rx;
            // The group stops before the closing quote, so parameters after the name stay out of
            // it.
            rx = new System.Text.RegularExpressions.Regex("\\bfilename=\\\"([^\"]*)\\b");
            // Each quoted filename starts one attachment. Its text runs from the matching
            // Content-Disposition header to the next "--", and everything up to the first blank
            // line is then dropped, leaving the encoded body.
            System.Text.RegularExpressions.MatchCollection mc = rx.Matches(Text);
            foreach (System.Text.RegularExpressions.Match m in mc)
            {
                Attach att = new Attach();
                att.FileName = m.Groups[1].Value;
                // The header is rebuilt in its usual folded form; parseValue also tries it
                // unfolded and without the space.
                string cd1 = "Content-Disposition: attachment;" + PopMail.CRLF + " filename=\"" + att.FileName + "\"";
                // try to splitt attachments; a filename outside an attachment part, such as an
                // inline one, is not found and skipped
                try { att.Text = parseValue(Text, cd1, "--", true); }
                catch (Exception) { continue; }
                var pStart = att.Text.IndexOf(PopMail.CRLF + PopMail.CRLF);
                if (pStart >= 0) att.Text = att.Text.Substring(pStart + PopMail.CRLF.Length * 2);
                Attachments.Add(att);
            }
        }

        /// <summary>
        /// Text is stored even when null, and a reply that starts with neither +OK nor -ERR keeps
        /// an empty Status. Parse runs only for non-null text.
        /// </summary>
        virtual public void Create(string t)
        {
            Text = t;
            if (t != null)
            {
                if (t.StartsWith(Ok))
                {
                    Status = Ok;
                }
                else if (t.StartsWith(Err))
                {
                    Status = Err;
                }
                Parse();
            }
        }

        virtual public void Create(List<string> t)
        {
            Create(String.Join(PopMail.CRLF, t.ToArray()));
        }
    }

    public class StatAnswer : Answer
    {
        public int Count = 0;
        public int Size = 0;

        /// <summary>
        /// Expects "+OK count size". Anything shorter, or an error reply, leaves both at 0, and
        /// non-numeric fields throw FormatException.
        /// </summary>
        override protected void Parse()
        {
            // Space-separated fields: "+OK 2 320" gives Count 2 and Size 320.
            string[] parts = Text.Split(new char[] { ' ' });
            if (parts.Length > 2 && Status == Ok)
            {
                Count = Convert.ToInt32(parts[1]);
                Size = Convert.ToInt32(parts[2]);
            }
        }
    }

    public class Command
    {
        public string Key = "";
        public List<string> Params = new List<string>();

        public Command(string key, string param)
        {
            Key = key;
            if (param != null && param.Length > 0) Params.Add(param);
        }

        public Command(string key, string[] param)
        {
            Key = key;
            Params.AddRange(param);
        }

        public void Send(NetworkStream stream, StreamReader reader, Answer ans)
        {
            // Key and params are joined by spaces and trimmed: ("RETR", "1") sends "RETR 1" plus
            // CRLF. ASCII encoding turns non-ASCII characters into "?".
            string msg = (Key + " " + String.Join(" ", Params.ToArray())).Trim() + PopMail.CRLF;

            Byte[] cmd = System.Text.Encoding.ASCII.GetBytes(msg.ToCharArray());
            stream.Write(cmd, 0, cmd.Length);

            Read(reader, ans);
        }

        protected virtual void Read(StreamReader r, Answer ans)
        {
            ans.Create(r.ReadLine());
        }
    }

    public class Retrieve : Command
    {
        public Retrieve(int num) : base("RETR", num.ToString()) { }

        protected override void Read(StreamReader r, Answer ans)
        {
            List<string> lines = new List<string>();
            string t = r.ReadLine();
            // Reads until the lone "." line and keeps the "+OK" status line first, so
            // Answer.Create sets Status to Ok. A first line starting with "-" is not read further,
            // and an empty list goes to Create, leaving Status empty.
            if (t == null || t[0] != '-')
                for (; t != "."; t = r.ReadLine())
                {
                    // The connection closed before the terminating "." line.
                    if (t == null) throw new InvalidOperationException("Connection closed while reading a message");
                    // A leading dot of a body line is byte-stuffed by the server.
                    lines.Add(t.StartsWith(".") ? t.Substring(1) : t);
                }
            ans.Create(lines);
        }
    }

    public static string CRLF = "\r\n";
    public static string PCRLF = "." + CRLF;

    public TcpClient Server = null;
    public NetworkStream NetStrm = null;
    public StreamReader RdStrm = null;
    public ListBox Log = null;
    List<string> logs_ = new List<string>();


    public string Data;
    public byte[] szData;

    /// <summary>
    /// Set only after login and STAT succeed; while it is true, Connect returns null without
    /// reconnecting.
    /// </summary>
    bool connected_ = false;

    public void AddLog(string s)
    {
        logs_.Add(s); if (Log != null) Log.Items.Add(s);
    }

    public void ClearLog()
    {
        logs_.Clear(); if (Log != null) Log.Items.Clear();
    }

    /// <summary>
    /// Needs the streams from Connect; the reply is logged and returned with Count and Size filled.
    /// </summary>
    public StatAnswer Stat()
    {
        Command my_Command = new Command("STAT", "");
        StatAnswer my_StatAnswer = new StatAnswer();
        my_Command.Send(NetStrm, RdStrm, my_StatAnswer);
        AddLog(my_StatAnswer.Text);
        return my_StatAnswer;
    }

    public StatAnswer Connect(string server, string user, string password)
    {
        if (connected_) return null;
        // Open the connection
        Server = new TcpClient(server, 110);
        ClearLog();
        try
        {
            NetStrm = Server.GetStream();
            RdStrm = new StreamReader(Server.GetStream());

            AddLog(RdStrm.ReadLine());

            Command my_Command = new Command("USER", user);
            Answer my_Answer = new Answer();
            my_Command.Send(NetStrm, RdStrm, my_Answer);
            AddLog(my_Answer.Text);

            my_Command = new Command("PASS", password);
            my_Answer = new Answer();
            my_Command.Send(NetStrm, RdStrm, my_Answer);
            AddLog(my_Answer.Text);
            // A refused login ends here, as a failed connect.
            if (my_Answer.Status != Answer.Ok)
            {
                Server.Close();
                return null;
            }

            StatAnswer my_StatAnswer = Stat();
            AddLog(my_StatAnswer.Text);
            connected_ = true;
            return my_StatAnswer;
        }
        catch (System.InvalidOperationException ex)
        {
            AddLog("Error: " + ex.ToString());
            Server.Close();
        }
        return null;
    }

    /// <summary>
    /// Files are named from DTime.ToTimeUID(DTime.Today) plus a running index, and each message's
    /// raw text goes to the fixed temporary folder. Attachments are saved both there and under
    /// folder, in a subfolder with that name. Because Attach writes with CreateNew, an attachment
    /// whose file already exists is not replaced.
    /// </summary>
    public void Save(List<Answer> res, string folder)
    {
        int fileI = 0;
        string f = DTime.ToTimeUID(DTime.Today);
        string tmppath = @"c:\tmpmanifest\";
        if (!Directory.Exists(tmppath)) Directory.CreateDirectory(tmppath);
        if (!Directory.Exists(folder + "\\")) Directory.CreateDirectory(folder + "\\");
        foreach (Answer my in res)
        {
            File.WriteAllText(tmppath + "\\" + f + "_" + fileI + ".dat", my.Text);
            if (my.Attachments.Count > 0)
            {
                if (!Directory.Exists(tmppath + "\\" + f)) Directory.CreateDirectory(tmppath + "\\" + f);
                if (!Directory.Exists(folder + "\\" + f)) Directory.CreateDirectory(folder + "\\" + f);
                foreach (Attach att in my.Attachments)
                {
                    att.Save(tmppath + "\\" + f);
                    att.Save(folder + "\\" + f);
                }
            }
            fileI++;
        }
    }

    public List<Answer> RetrieveMessages(StatAnswer sans)
    {
        List<string> delete = new List<string>();
        return RetrieveMessages(sans, ref delete);
    }

    /// <summary>
    /// Messages are numbered from 1 to sans.Count, as STAT reported. A message whose Message-ID,
    /// without angle brackets, is in delete gets DELE instead of being returned, and its ID is
    /// removed, so delete ends up holding the IDs that were not found. Replies other than +OK are
    /// skipped.
    /// </summary>
    public List<Answer> RetrieveMessages(StatAnswer sans, ref List<string> delete)
    {
        List<Answer> ret = new List<Answer>();
        try
        {
            for (int i = 0; i < sans.Count; i++)
            {
                Command my_Command = new Retrieve(i + 1);
                Answer my_Answer = new Answer();
                my_Command.Send(NetStrm, RdStrm, my_Answer);
                AddLog(my_Answer.Text);
                if (my_Answer.Status == Answer.Ok)
                {
                    my_Answer.Content = new ContentItem(my_Answer.Text);
                    string messageId = my_Answer.Content.MessageId;
                    if (messageId.Length > 0 && delete.Contains(messageId))
                    {
                        my_Command = new Command("DELE", (i + 1).ToString());
                        my_Answer = new Answer();
                        my_Command.Send(NetStrm, RdStrm, my_Answer);
                        AddLog(my_Answer.Text);
                        delete.Remove(messageId);
                    }
                    else
                    {
                        ret.Add(my_Answer);
                    }
                }
            }
        }
        catch (System.InvalidOperationException ex)
        {
            // An InvalidOperationException, such as a connection closed in the middle of a
            // message, ends the loop, and the messages read so far are returned.
            AddLog("Error: " + ex.ToString());
        }
        return ret;
    }

    /// <summary>
    /// Sends QUIT, at which POP3 applies the session's DELE marks, then closes the streams and
    /// clears connected_ so Connect can run again.
    /// </summary>
    public void Disconnect()
    {
        Command my_Command = new Command("QUIT", "");
        Answer my_Answer = new Answer();
        my_Command.Send(NetStrm, RdStrm, my_Answer);
        AddLog(my_Answer.Text);

        NetStrm.Close();
        RdStrm.Close();
        connected_ = false;
    }
}
