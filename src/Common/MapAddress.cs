/*
 * Looks up driving distances and coordinates for address strings. It first checks a pluggable
 * Storage cache and, when force is set, fetches Google Maps JSON output over HTTP and parses it. A
 * fetched result goes to the storage's Save or SavePosition and then into its in-memory
 * dictionary, so the next lookup is served locally. Instances pair a title with an address and
 * build Google Maps URLs for one address, a route between two, or a route through several stops.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Common
{
  public class MapAddress
  {
    /// <summary>
    /// Subclasses supply persistence through the abstract methods, and the base class keeps
    /// in-memory maps. Get and GetPosition call Load or LoadPositions only when their map does not
    /// exist yet. If Add or AddPosition runs first, the map already exists and no load happens.
    /// </summary>
    public abstract class Storage {
      public abstract bool Save(string a1, string a2, double dist);
      public abstract bool SavePosition(string a, double[] positions);
      public abstract bool Load();
      public abstract bool LoadPositions();

      public void Add(string addr1, string addr2, double distance) {
        if (distances_ == null) distances_ = new Dictionary<string,double>();
        // Keys join the two addresses with a double underscore, so each direction is a separate
        // entry: A to B and B to A are stored apart.
        distances_[addr1 + "__" + addr2] = distance;
      }
      public void AddPosition(string addr, double[] position) {
        if (positions_ == null) positions_ = new Dictionary<string, double[]>();
        positions_[addr] = position;
      }
      public void Clear() {
        if (distances_ != null) distances_.Clear();
      }
      public void ClearPosition() {
        if (positions_ != null) positions_.Clear();
      }

      public double Get(string a1, string a2) {
        if (distances_ == null) {
          distances_ = new Dictionary<string, double>();
          Load();
        }
        string key = a1 + "__" + a2;
        if (distances_.ContainsKey(key)) return distances_[key];
        // -1 marks an unknown distance, and Distance treats any negative value as a cache miss.
        return -1;
      }
      public double[] GetPosition(string a) {
        if (positions_ == null) {
          positions_ = new Dictionary<string, double[]>();
          LoadPositions();
        }
        if (positions_.ContainsKey(a)) return positions_[a];
        // An unknown position comes back as an empty array, not null.
        return new double[0];
      }

      private Dictionary<string, double> distances_ = null;
      private Dictionary<string, double[]> positions_ = null;
    }
    public static double[] Position(string a, bool force) {
      // Removing '#' and trimming makes the lookup key match the key later used for SavePosition
      // and AddPosition.
      a = a.Replace("#", "");
      a = a.Trim();
      // A blank address returns null, unlike a cache miss, which returns an empty array.
      if (a == "") return null;
      double[] res = Distances == null ? new double[0] : Distances.GetPosition(a);
      if (res.Length == 0 && force) {
        string rez = GetGoogleJSon(a, a);
        // Drops any text before the first brace so the parser starts at a JSON object. With no
        // brace the index is -1 and the text is kept whole.
        int pos = rez.IndexOf('{');
        if (pos > 0) rez = rez.Substring(pos);
        if (rez.Length == 0) return new double[0];
        JSonItem item = JSonItem.Parse(rez);
        JSonItem lat = item.Get("viewport.center.lat");
        JSonItem lng = item.Get("viewport.center.lng");
        if (lat != null && lng != null) {
          res = new double[2];
          // The invariant culture keeps '.' as the decimal separator on any system locale.
          res[0] = Convert.ToDouble(lat.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture);
          res[1] = Convert.ToDouble(lng.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture);
          if (Distances != null) {
            Distances.SavePosition(a, res);
          }
          if (Distances != null) {
            Distances.AddPosition(a, res);
          }
        }
      }
      return res;
    }
    public static MapAddress.Storage Distances = null;
    public static double Distance(string a1, string a2, bool force) {
      a1 = a1.Replace("#", "");
      a2 = a2.Replace("#", "");
      // Unlike Position, the addresses are not trimmed here, so cache keys keep surrounding
      // spaces.
      double distance = Distances == null ? -1.0 : Distances.Get(a1, a2);
      if (distance < 0 && force) {
        string rez = GetGoogleJSon(a1, a2);
        int pos = rez.IndexOf('{');
        if (pos > 0) rez = rez.Substring(pos);
        JSonItem item = JSonItem.Parse(rez);
        // The first trip's distance text is split at its first space into a number and a unit.
        // Feet are turned into miles by dividing by 5280, so "528 ft" gives 0.1. With any other
        // unit the number is kept as is.
        JSonItem il = item.Get("drive.trips.0.distance");
        if (il != null) {
          string sdist = il.Value.Trim();
          int pos2 = sdist.IndexOf(" ");
          if (pos2 > 0) {
            distance = Convert.ToDouble(sdist.Substring(0, pos2).Trim(), System.Globalization.CultureInfo.InvariantCulture);
            if (sdist.Substring(pos2, 3) == " ft") {
              distance /= 5280.0;
            }
          }
          // Only a non-negative distance is persisted, but the in-memory entry is written in
          // either case.
          if (distance >= 0 && Distances != null) {
            Distances.Save(a1, a2, distance);
          }
          if (Distances != null) {
            Distances.Add(a1, a2, distance);
          }
        }
      }
      return distance;
    }

    private string title_ = "";
    private string address_ = "";
    public MapAddress(string t, string addr) {
      title_ = t;
      address_ = addr;
    }
    public string Title { get { return title_; } }
    public string Address { get { return address_; } }

    public static string GetGoogleJSon(string a1, string a2) {
      string url = string.Format("http://maps.google.com/maps?f=d&source=s_d&saddr={0}&daddr={1}&hl=en&output=json", Uri.EscapeDataString(a1), Uri.EscapeDataString(a2));
      string resp = "";
      HTTPUtils.GetRequest(url, ref resp);
      return resp;
    }
    public static void OpenGoogle(MapAddress a1, MapAddress a2) {
      string url = string.Format("http://maps.google.com/maps?f=d&source=s_d&saddr={0}&daddr={1}&hl=en&output=html", 
        Uri.EscapeDataString(a1.Address), Uri.EscapeDataString(a2.Address));
      System.Diagnostics.Process.Start(url);
    }
    public void OpenGoogle() {
      string url = string.Format("http://maps.google.com/maps?f=q&source=s_q&hl=en&geocode=&q={0}", Uri.EscapeDataString(Address));
      System.Diagnostics.Process.Start(url);
    }
    /// <summary>
    /// Needs at least two addresses. The third and later ones are appended to the destination with
    /// " to: " to form a multi-stop route.
    /// </summary>
    public static void OpenGooglePoly(List<MapAddress> aa) {
      string a1 = aa[0].Address;
      string a2 = aa[1].Address;
      if (aa.Count > 2) {
        for (int i = 2; i < aa.Count; ++i) {
          a2 = a2 + " to: " + aa[i].Address;
        }
      }
      string url = string.Format("http://maps.google.com/maps?f=d&source=s_d&saddr={0}&daddr={1}&hl=en&output=html",
        Uri.EscapeDataString(a1), Uri.EscapeDataString(a2));
      System.Diagnostics.Process.Start(url);
    }

    public struct Pair
    {
      public MapAddress Address1;
      public MapAddress Address2;
    }


  }
}
