// Stand-in for SharePoint Server 2010 (namespaces Microsoft.SharePoint.Utilities and
// .Administration.Claims), not the product.
using System;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string UrlPathEncode(string url, bool allowHashParameter)
        {
            return HttpUtility.UrlPathEncode(url);
        }
    }

    /// <summary>
    /// Marks a span of work for the host's logs; the stand-in keeps no log.
    /// </summary>
    public class SPMonitoredScope : IDisposable
    {
        public SPMonitoredScope(string name) { }

        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public class SPClaim
    {
        public SPClaim(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class SPClaimProviderManager
    {
        public static readonly SPClaimProviderManager Local = new SPClaimProviderManager();

        /// <summary>
        /// An encoded claim such as i:0#.w|contoso\ana holds its value after the last bar.
        /// </summary>
        public SPClaim DecodeClaim(string encodedClaim)
        {
            int bar = encodedClaim.LastIndexOf('|');
            if (bar < 0)
                throw new ArgumentException("Not an encoded claim: " + encodedClaim);
            return new SPClaim(encodedClaim.Substring(bar + 1));
        }
    }
}
