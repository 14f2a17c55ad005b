/*
 * Finds a response header by name, ignoring case, and turns Content-Length into a number, giving
 * null or 0 when the header is absent.
 */
using System;
using CronetSharp;

namespace Ixnevia.Troubleshooter.Services.DownloadHelper
{
    public class UrlResponseInfoHelpers
    {
        public static HttpHeader GetHttpHeaderByName(HttpHeader[] headers, string headerName)
        {
            foreach (var header in headers)
            {
                if (header.Name.Equals(headerName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return header;
                }
            }

            return null;
        }

        public static uint ExtractContentLength(UrlResponseInfo info)
        {
            HttpHeader header = UrlResponseInfoHelpers.GetHttpHeaderByName(info.Headers, "content-length");
            if (header == null)
            {
                return 0;
            }

            // UInt32.Parse throws on a value that is not a number or is above 4,294,967,295.
            return UInt32.Parse(header.Value);
        }
    }
}
