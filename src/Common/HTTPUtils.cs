using System;
using System.IO;
using System.Net;

namespace Common
{
  public class HTTPUtils
  {
    /// <summary>
    /// HTTP GET of url. On success resp holds the body and "" is returned; on failure resp is ""
    /// and the error text is returned.
    /// </summary>
    public static string GetRequest(string url, ref string resp) {
      resp = "";
      try {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
          resp = reader.ReadToEnd();
        }
        return "";
      } catch (Exception e) {
        return e.Message;
      }
    }
  }
}
