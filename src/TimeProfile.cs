/*
 * Sums wall-clock time per key in two static dictionaries. The constructor or Start records a
 * start time, and each Stop adds the time since that start to the key's total. Report groups keys
 * by total and writes them shortest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

public class TimeProfile
{
    static Dictionary<string, TimeSpan> times_ = new Dictionary<string, TimeSpan>();
    static Dictionary<string, DateTime> starts_ = new Dictionary<string, DateTime>();

    string key_;

    public TimeProfile(string key)
    {
        starts_[key] = System.DateTime.Now;
        key_ = key;
    }

    public void Stop()
    {
        Stop(key_);
    }

    public static void ClearAll()
    {
        // Only start times are cleared; accumulated totals remain and keep growing.
        starts_.Clear();
    }

    public static void Clear(string key)
    {
        starts_.Remove(key);
    }

    public static void Start(string key)
    {
        starts_[key] = System.DateTime.Now;
    }

    public static void Stop(string key)
    {
        // Stop needs an earlier Start for the key, or the lookup throws. The start is kept, so a
        // second Stop counts again from it: stops at 2 s and 5 s after one start add 7 s.
        if (!times_.ContainsKey(key))
        {
            times_[key] = TimeSpan.Zero;
        }
        times_[key] += System.DateTime.Now - starts_[key];
    }

    public static void Report(string path)
    {
        SortedDictionary<TimeSpan, List<string>> hist = new SortedDictionary<TimeSpan, List<string>>();
        foreach (string k in times_.Keys)
        {
            // Keys with equal totals share one line, joined by "\n"; the file is appended to, not
            // replaced.
            if (!hist.ContainsKey(times_[k])) hist[times_[k]] = new List<string>();
            hist[times_[k]].Add(k);
        }
        FileInfo finfo = new FileInfo(path);
        Directory.CreateDirectory(finfo.DirectoryName);
        foreach (TimeSpan t in hist.Keys)
        {
            File.AppendAllText(path, t.TotalMilliseconds.ToString() + "----------" + string.Join("\n", hist[t].ToArray()) + "\r\n");
        }
    }

    public static void Report()
    {
        SortedDictionary<TimeSpan, List<string>> hist = new SortedDictionary<TimeSpan, List<string>>();
        foreach (string k in times_.Keys)
        {
            if (!hist.ContainsKey(times_[k])) hist[times_[k]] = new List<string>();
            hist[times_[k]].Add(k);
        }
        foreach (TimeSpan t in hist.Keys)
        {
            Debug.Print(t.TotalMilliseconds.ToString() + "----------" + string.Join("\n", hist[t].ToArray()));
        }
    }

}
