/*
 * Sends text messages to an optional callback and an optional log file, filtered by a numeric
 * level and by per-number trace flags. Log is the single sink. Trace logs at level 100, so trace
 * output appears only once Level is 100 or more. FileLog appends one line stamped with date and
 * time, and a mutex serialises writes while MultiThread is on.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common
{
  public class Logger {
    public delegate string GetPathDelegate();
    public delegate void LogFunc(string s);
    public static GetPathDelegate GetPath { get; set; }
    public static string Path {
      get {
        // A GetPath delegate, when set, overrides the path stored through the setter.
        return GetPath != null ? GetPath() : path_;
      }
      set {
        // Creates the parent folder ahead of the first write, so AppendAllText can create the file
        // there.
        if (!System.IO.File.Exists(value)) {
          System.IO.FileInfo finfo = new System.IO.FileInfo(value);
          System.IO.Directory.CreateDirectory(finfo.DirectoryName);
        }
        path_ = value;
      }
    }
    private static string path_ = null;

    public static bool MultiThread {
      get { return mut_ != null; }
      set {
        if (value) {
          mut_ = new Mutex();
        } else {
          mut_ = null;
        }
      }
    }
    static Mutex mut_ = null;
    public static Dictionary<int, bool> Flags = new Dictionary<int, bool>();
    public static Dictionary<int, bool> Filter = new Dictionary<int,bool>();

    public static void FileLog(string s, string path) {
      if (mut_ != null) mut_.WaitOne();
      string rs = string.Format("{0} {1}\t{2}\r\n", DTime.ToMMddyyyy(DateTime.Now.Date, "/"), 
        DTime.ToPM_AM_Time(DateTime.Now.TimeOfDay), s);
      try {
        System.IO.File.AppendAllText(path, rs);
      } finally {
        if (mut_ != null) mut_.ReleaseMutex();
      }
    }

    public static LogFunc func = null;
    public static int Level = 0;

    public static void Trace(string s) {
      Trace(s, -1);
    }
    /// <summary>
    /// A negative filter always logs. Otherwise the number must be in Flags with the value true,
    /// and a missing key counts as off.
    /// </summary>
    public static void Trace(string s, int filter) {
      bool res = false;
      if (filter < 0 || (Flags.ContainsKey(filter) && Flags[filter])) { // whithout filter or this flag is enabled
        res = true;
      }
      if (res) {
        Log(s, 100);
      }
    }

    public static void Log(string s) {
      Log(s, 0);
    }
    public static void Log(string s, int level) {
      if (level <= Level) {
        if (func != null) {
          func(s);
        }
        if (Path != null) {
          FileLog(s, Path);
        }
      }
    }

  }
}
