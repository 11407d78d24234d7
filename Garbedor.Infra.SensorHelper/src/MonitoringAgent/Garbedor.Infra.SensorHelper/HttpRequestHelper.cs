/*
 * Builds a list of header definitions from fixed defaults, the client's existing headers and
 * caller overrides. It then copies every non-empty, non-ignored entry into the client's default
 * request headers. Header names are matched ignoring case only while overrides are merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Garbedor.Infra.SensorHelper
{
  public static class HttpRequestHelper
  {
    public static void SetHttpHeaders(HttpClient httpClient, string userAgent, Dictionary<string, string> specifiedHeaderValues)
    {
      var hd = new List<HttpHeaderDefinition>();

      // Old-school definitions
      AddDefinition(hd, "Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
      AddDefinition(hd, "Accept-Language", "en-us");
      // Concatenating with "" turns a null header into an empty string, and empty values are never
      // applied, so unset headers drop out.
      AddDefinition(hd, "If-Modified-Since", "" + httpClient.DefaultRequestHeaders.IfModifiedSince);
      AddDefinition(hd, "Expect", "" + httpClient.DefaultRequestHeaders.Expect);
      AddDefinition(hd, "Referer", httpClient.DefaultRequestHeaders.Referrer != null ? httpClient.DefaultRequestHeaders.Referrer.ToString() : "");
      AddDefinition(hd, "Transfer-Encoding", "" + httpClient.DefaultRequestHeaders.TransferEncoding);
      AddDefinition(hd, "User-Agent", userAgent);

      // Old-school ignore
      IgnoreDefinition(hd, "Host");
      // An override keyed "HOST" matches the first ignored entry by lowercase name and takes its
      // value, yet that entry stays ignored and is not sent.
      IgnoreDefinition(hd, "host");
      IgnoreDefinition(hd, "Connection");
      IgnoreDefinition(hd, "connection");

      // Overwrite based on spec value
      if (specifiedHeaderValues != null)
      {
        // An override replaces the value of the first definition whose name matches ignoring case,
        // so "accept" overwrites the default Accept; unknown names are appended.
        specifiedHeaderValues.ForEach(specValue =>
        {
          HttpHeaderDefinition d = hd.FirstOrDefault(x => x.HeaderName.ToLower() == specValue.Key.ToLower());
          if (d != null)
          {
            d.Value = specValue.Value;
          }
          else
          {
            AddDefinition(hd, specValue.Key, specValue.Value);
          }
        });
      }

      hd.ForEach(headerDef =>
      {
        if (!string.IsNullOrEmpty(headerDef.Value) && !headerDef.Ignore)
        {
          SetHttpHeader(httpClient.DefaultRequestHeaders, headerDef.HeaderName, headerDef.Value);
        }
      });
    }

    private static void AddDefinition(List<HttpHeaderDefinition> headerDefinitions, string headerName, string defaultValue)
    {
      headerDefinitions.Add(new HttpHeaderDefinition() { HeaderName = headerName, Value = defaultValue });
    }

    private static void IgnoreDefinition(List<HttpHeaderDefinition> headerDefinitions, string headerName)
    {
      headerDefinitions.Add(new HttpHeaderDefinition() { HeaderName = headerName, Ignore = true });
    }

    private static void SetHttpHeader(HttpRequestHeaders request, string headerName, String newValue)
    {
      if (!string.IsNullOrEmpty(headerName) && !string.IsNullOrEmpty(newValue))
      {
        try
        {
          // The placeholder "{datetime}", in any letter case, becomes the current UTC time in RFC
          // 1123 form.
          if (newValue.ToLower() == "{datetime}")
          {
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();

            newValue = dt.ToString("r");
          }

          // A header the collection rejects throws ArgumentException, which is swallowed, so that
          // header is skipped while the rest are still added.
          request.Add(headerName, newValue);
        }
        catch (ArgumentException)
        { }
      }
    }

    internal class HttpHeaderDefinition
    {
      public string HeaderName;
      public string Value;
      public bool Ignore;
    }
  }
}
