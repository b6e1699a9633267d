using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common
{
  /// <summary>
  /// One value of a parsed JSON text, reached by a dot path in which a number part indexes an
  /// array: "drive.trips.0.distance".
  /// </summary>
  public class JSonItem
  {
    private JToken token_;

    private JSonItem(JToken token) {
      token_ = token;
    }

    /// <summary>
    /// Text that is not JSON gives an item with nothing in it.
    /// </summary>
    public static JSonItem Parse(string text) {
      try {
        return new JSonItem(JToken.Parse(text));
      } catch (JsonException) {
        return new JSonItem(null);
      }
    }

    public JSonItem Get(string path) {
      JToken t = token_;
      foreach (string part in path.Split('.')) {
        int index;
        if (t is JArray && int.TryParse(part, out index)) {
          JArray a = (JArray)t;
          t = index >= 0 && index < a.Count ? a[index] : null;
        } else if (t is JObject) {
          t = ((JObject)t)[part];
        } else {
          t = null;
        }
        if (t == null) return null;
      }
      return new JSonItem(t);
    }

    public string Value {
      get {
        JValue v = token_ as JValue;
        if (v != null) return Convert.ToString(v.Value, CultureInfo.InvariantCulture);
        return token_ == null ? "" : token_.ToString();
      }
    }
  }
}
