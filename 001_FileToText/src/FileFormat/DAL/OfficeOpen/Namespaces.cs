/*
 * Holds the XML namespace URIs of the Office Open XML parts (DrawingML main and chart,
 * WordprocessingML, VML, PresentationML, math, package and document relationships, markup
 * compatibility) and two ways to use them. The Get*Name helpers build qualified LINQ to XML names
 * for element lookups. RESOLVER maps short prefixes to the same URIs for prefixed queries such as
 * XPath. Both read the same constants, so a URI changed here changes every kind of lookup.
 */
using System.Xml;
using System.Xml.Linq;
namespace FileFormat.DAL.OfficeOpen
{
    internal static class Namespaces
    {
        public const string a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public const string c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        public const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public const string v = "urn:schemas-microsoft-com:vml";
        public const string p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        public const string m = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        /// <summary>
        /// relsFile is the namespace of a relationships part itself, while relsRef is the one used
        /// by relationship-id attributes inside document parts; only relsRef gets a prefix, "r", in
        /// the resolver below.
        /// </summary>
        public const string relsFile = "http://schemas.openxmlformats.org/package/2006/relationships";
        public const string relsRef = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public const string mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

        internal static XName GetWName(string name)
        {
            return XName.Get(name, w);
        }
        internal static XName GetAName(string name)
        {
            return XName.Get(name, a);
        }
        internal static XName GetVName(string name)
        {
            return XName.Get(name, v);
        }
        internal static XName GetPName(string name)
        {
            return XName.Get(name, p);
        }
        internal static XName GetCName(string name)
        {
            return XName.Get(name, c);
        }

        /// <summary>
        /// Holds no state and is shared by all callers. It resolves only the prefixes a, c, w, v,
        /// p, r and mc, so the m and relsFile URIs cannot be reached through a prefix.
        /// </summary>
        public static readonly IXmlNamespaceResolver RESOLVER = new NamespaceResolver();

        private sealed class NamespaceResolver : IXmlNamespaceResolver
        {
            public System.Collections.Generic.IDictionary<string, string> GetNamespacesInScope(XmlNamespaceScope scope)
            {
                System.Collections.Generic.Dictionary<string, string> ret = new System.Collections.Generic.Dictionary<string, string>(20);
                ret["a"] = a;
                ret["c"] = c;
                ret["w"] = w;
                ret["v"] = v;
                ret["p"] = p;
                ret["r"] = relsRef;
                ret["mc"] = mc;
                // The xml prefix is reported only when all scopes are asked for. Each call builds
                // a new dictionary, so a caller that changes it affects no other caller.
                if (scope == XmlNamespaceScope.All)
                {
                    ret["xml"] = XNamespace.Xml.NamespaceName;
                }
                return ret;
            }

            public string LookupNamespace(string prefix)
            {
                switch (prefix)
                {
                    case "a": return a;
                    case "c": return c;
                    case "w": return w;
                    case "v": return v;
                    case "p": return p;
                    case "r": return relsRef;
                    case "mc": return mc;
                    default: return null;
                }
            }

            /// <summary>
            /// The switch can use the URIs as case labels only because they are constants; a URI
            /// outside the seven mapped ones gives null.
            /// </summary>
            public string LookupPrefix(string namespaceName)
            {
                switch (namespaceName)
                {
                    case a: return "a";
                    case c: return "c";
                    case w: return "w";
                    case v: return "v";
                    case p: return "p";
                    case relsRef: return "r";
                    case mc: return "mc";
                    default: return null;
                }
            }
        }
    }
}
