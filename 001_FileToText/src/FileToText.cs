/*
 * Turns the bytes of an XML or JSON file into plain source text for translation, with translatable
 * sections split by blank lines or newlines. For XML, GetXML decodes and parses the document and
 * asks GetXmlLists for every element name. It then lets XmlWalker.Walk pick the elements that hold
 * direct text, and TagPlainText swaps each one's inner markup for short tag symbols. The replaced
 * markup is stored in the code table of a FluencyTranslationFile, so only readable text and
 * symbols remain. That code table is shared state: tag ids continue from its current count, and
 * AddRedundantCodeValue reuses an existing symbol when the same value is seen again. For JSON,
 * GetText walks the token tree and writes each value on its own line, starting a new block
 * whenever the path changes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;

using Fluency;
using Fluency.Taghandlers;

using WelneDex;

namespace FileToText
{
	#region XML
	public class XML
	{
		#region XML getting
		/// <summary>
		/// Returns the joined section text, or whatever SrcText a new FluencyTranslationFile holds
		/// if any step throws, since the catch below swallows every exception. Code-table entries
		/// made during the run live in the local document, so the caller gets only the text with
		/// its tag symbols.
		/// </summary>
		public static string GetXML(byte[] binData)
		{
            FluencyTranslationFile doc = new FluencyTranslationFile();
            string XMLData = Utilities.GetStringFromByteArray(binData);
            // Escaped angle brackets are shielded before the HTML decode so they are not turned
            // into real markup, then put back as numeric character references so the XML parser
            // still reads them as text. The shields are control characters that XML text cannot
            // hold.
            XMLData = XMLUtilities.SanitizeXML(XMLUtilities.XMLEncode(WebUtilities.HTMLDecode(XMLData.Replace("&lt;", "\u0001").Replace("&gt;", "\u0002")), XMLUtilities.EncodeProcess.Encode, XMLUtilities.EncodedEntityType.Complete).Replace("\u0001","&#60;").Replace("\u0002","&#62;"));
            XDocument xDoc = null;
            try
            {
                // Ignore skips a DOCTYPE instead of rejecting the document, which is what the
                // default DtdProcessing.Prohibit would do.
                XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore };

                using (StringReader sr = new StringReader(XMLData))
                using (XmlReader reader = XmlReader.Create(sr, settings))
                    xDoc = XDocument.Load(reader);

                // Only element names are filtered on; propsInclude stays empty but non-null, so
                // Walk's Contains check fails for every attribute and no attribute is yielded.
                var tagsInclude = new HashSet<string>();
                var propsInclude = new HashSet<string>();

                // With translateCdata false, Walk yields no CDATA children, and HideCData and
                // RestoreCData pass text through unchanged. CDATA inside an element stays in its
                // inner XML and goes through TagPlainText like other markup.
                bool translateCdata = false;
                const bool groupTags = true;

                //// FIND ALL ////
                foreach (KeyValuePair<string, bool> tagsAndBools in GetXmlLists(xDoc).tagsFound)
                {
                    // Every element name is added whatever its flag, so an element whose content
                    // GetXmlLists marked false is still walked.
                    tagsInclude.Add(tagsAndBools.Key);
                }

                //// GROUP EVERYTHING ////
                var sourceBuilder = new StringBuilder(65536);
                // groupCount and first are captured by the Select lambda; first decides whether a
                // separating newline goes before a section.
                int groupCount = -1;
                var first = true;
                // With no rules, Taggify returns its input unchanged.
                var tagRules = new Regex[]
                {
                };

                // Select is lazy, so ToList below is what runs the lambda for each yielded node;
                // without it sourceBuilder would still be empty when SrcText is read. The index i
                // becomes the section's GroupNum.
                var sectionList = XmlWalker.Walk(xDoc, tagsInclude, propsInclude, translateCdata)
                   .Select((item, i) =>
                   {
                       groupCount = i;
                       string result;
                       switch (item.NodeType)
                       {
                           // Attribute values are taken as they are, without tagging or decoding.
                           case XmlNodeType.Attribute:
                               var attr = item as XAttribute;
                               result = attr.Value;
                               break;
                           // CDATA content is plain text to the parser, so it is tagged once and
                           // run through the rules but not HTML-decoded.
                           case XmlNodeType.CDATA:
                               string val = ((XCData)item).Value;

                               string unTagged = TagPlainText(val, groupTags, doc, false);
                               result = Taggify(unTagged, doc.CodeTable, tagRules);
                               break;
                           case XmlNodeType.Element:
                               var element = item as XElement;
                               var elementName = element.Name.LocalName;
                               string[] cdata;
                               // ReadInnerXml returns the element's content as markup, so child
                               // elements come back as tags for TagPlainText, and character data
                               // the parser holds as < or & is written back escaped.
                               using (var reader = element.CreateReader())
                               {
                                   reader.MoveToContent();
                                   result = reader.ReadInnerXml();
                               }
                               result = HideCData(result, translateCdata, out cdata);
                               result = TagPlainText(result, groupTags, doc, false);

                               result = Taggify(result, doc.CodeTable, tagRules);
                               // Two tagging passes are needed. Example: character data the parser
                               // holds as <br> is written back by ReadInnerXml as &lt;br&gt; and
                               // passes the first TagPlainText untouched. It becomes <br> here,
                               // and the second run below stores it under an 'X' tag.
                               result = WebUtilities.HTMLDecode(result);
                               result = TagPlainText(result, groupTags, doc, false, true);
                               result = RestoreCData(result, translateCdata, cdata);
                               break;
                           // Walk yields only attributes, CDATA and elements; any other type
                           // throws, and the catch in GetXML swallows it.
                           default:
                               throw new InvalidOperationException("Illegal node type");
                       }

                       // Each section is preceded by a newline unless it is the first, and is
                       // followed by one, so sections are split by a blank line. Example: sections
                       // A and B give A\n\nB\n, and B's marker gets Start 3, taken after the
                       // separator.
                       if (!first) sourceBuilder.Append('\n');
                       else first = false;

                       var segment = new SectionMarker()
                       {
                           Start = sourceBuilder.Length,
                           Length = result.Length,
                           GroupNum = i,
                           Text = result
                       };

                       sourceBuilder.Append(result).Append('\n');
                       return segment;
                   }).ToList();

                // All CR LF pairs and lone CRs become \n, so the returned text uses a single
                // line-end form.
                doc.SrcText = sourceBuilder.ToString().Replace("\r\n","\n").Replace('\r','\n');
            }
            catch
            {
            }

            return doc.SrcText;
        }

        /// <summary>
        /// Walks every element, attribute and CDATA node, using null filters with CDATA included,
        /// and decides per element name whether its content looks translatable. A name's flag is
        /// set true unless the content is over 3000 characters and is either Base64 or has no match
        /// for MatchWords. Once a name is true it is never reset, while a false name is judged
        /// again on each later occurrence. Example: a data element holding a 5000-character Base64
        /// string sets data to false, and a later data holding Hello sets it to true for good.
        /// Attributes are always recorded as false.
        /// </summary>
        internal static XmlParseResults GetXmlLists(XDocument xDoc)
        { 

            Dictionary<string, bool> tags = new Dictionary<string, bool>();
            Dictionary<string, bool> props = new Dictionary<string, bool>();

            foreach (var item in XmlWalker.Walk(xDoc, null, null, true))
            {

                // For CDATA, element is replaced by the section's parent, so the flag is kept
                // under the enclosing element's name.
                XElement element = item as XElement;
                string nodeTag;
                bool value;
                string nodesValue;
                switch (item.NodeType)
                {
                    case XmlNodeType.Attribute:
                        var attr = item as XAttribute;
                        props[attr.Name.LocalName] = false;
                        break;
                    case XmlNodeType.CDATA:
                        element = ((XCData) item).Parent;
                        nodeTag = element.Name.LocalName;
                        if (!(tags.ContainsKey(nodeTag) && tags[nodeTag]))
                        {
                            nodesValue = ((XCData) item).Value;
                            value = true;
                            if (nodesValue.Length > 3000)
                            {
                                var bTyp = WelneDex.Utilities.IsBase64String(nodesValue);

                                if (bTyp)
                                    // large base 64 strings are pretty safely not XLIFF-translatable
                                    value = false;
                                else if (!WelneDex.WSRegEx.MatchWords.IsMatch(nodesValue))
                                    value = false;
                            }
                            tags[nodeTag] = value;
                        }
                        break;

                    case XmlNodeType.Element:
                        // Walk yields an element here only when it has a non-blank direct text
                        // child. Value joins all descendant text, so the length test counts nested
                        // content too.
                        nodeTag = element.Name.LocalName;
                        if (!(tags.ContainsKey(nodeTag) && tags[nodeTag]))
                        {
                            nodesValue = element.Value.Trim();
                            value = true;
                            if (nodesValue.Length > 3000)
                            {

                                var bTyp = WelneDex.Utilities.IsBase64String(nodesValue);

                                if (bTyp)
                                    // large base 64 strings are pretty safely not XLIFF-translatable
                                    value = false;
                                else if (!WSRegEx.MatchWords.IsMatch(nodesValue))
                                    value = false;
                            }
                            tags[nodeTag] = value;
                        }
                        break;
                }
            }

            return new XmlParseResults(tags, props);
        }
        #endregion

        #region GroupOperations
        /// <summary>
        /// Replaces every run of markup in text with a tag symbol, stores the markup in doc's code
        /// table under that symbol, and returns the text with symbols in place of markup. A '&lt;'
        /// opens the buffer and every character up to a closing '&gt;' goes into it. A stray '&lt;'
        /// in plain text therefore swallows everything up to the next '&gt;', or to the end, where
        /// the leftover is flushed as a tag. The second run uses 'X' instead of 'T', so its tags
        /// differ from the first run's.
        /// </summary>
        public static string TagPlainText(string text, bool groupTags, FluencyTranslationFile doc, bool utSpecial, bool secondRun = false)
        {
            // cache this, the count is increases as we generate
            int id = doc.CodeTable.Count;
            var result = new StringBuilder(text.Length);
            var buffer = new StringBuilder();

            bool openTag = false;
            bool ut = false;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '<') openTag = true;
                if (openTag) buffer.Append(c);
                else result.Append(c);
                if (c == '>')
                {
                    // With utSpecial, a '>' that closes an opening ut tag sets ut and keeps the
                    // buffer open, so the tag's content and the next '>' go in with it. That next
                    // '>' clears ut and lets the whole span flush. Example: <ut>abc</ut> becomes
                    // one code-table entry rather than two.
                    if (utSpecial)
                    {
                        if (!ut && XmlHasUnclosedTag(buffer, "ut"))
                            ut = true;
                        else if (ut)
                            ut = false;
                    }

                    // Example with grouping, starting at id n: a<b><i>x</i></b> yields a, tag n
                    // for <b><i>, x, and tag n+1 for </i></b>. Without grouping, each of the four
                    // tags gets its own symbol.
                    if (!ut
                        // when grouping, a tag directly followed by another tag stays in the buffer
                        && (!groupTags || (i + 1) >= text.Length || text[i + 1] != '<'))
                    {
                        openTag = false;
                        var tagOut = TagManager.CreateTag(secondRun ? 'X' : 'T', id++);
                        doc.AddCodeTableEntry(tagOut, buffer.Flush(false));
                        result.Append(tagOut);
                    }
                }
            }

            // Markup left unclosed at the end of text still becomes a tag, so no buffered
            // character is dropped from the result.
            if (buffer.Length > 0)
            {
                var tagOut = TagManager.CreateTag(secondRun ? 'X' : 'T', id++);
                doc.AddCodeTableEntry(tagOut, buffer.Flush(false));
                result.Append(tagOut);
            }

            return result.ToString();
        }

        #endregion

        /// <summary>
        /// Inline values get 'T' symbols, others 'D'.
        /// </summary>
        public static string AddRedundantCodeValue(string value, CachedDictionary<string, string> codeTable, bool inline)
        {
            return AddRedundantCodeValue(value, codeTable, inline ? 'T' : 'D');
        }

        // INTERNAL //
        private static string AddRedundantCodeValue(string value, CachedDictionary<string, string> codeTable, char type)
        {
            ArgCheck.NonNull(codeTable, nameof(codeTable));

            // Identical values share one symbol: when the value is already stored, the last key
            // found for it is returned and nothing is added. Otherwise the new symbol is numbered
            // by the table's current size, e.g. a table with 7 entries gives the new value the id
            // 7.
            if (codeTable.ContainsValue(value))
            {
                var symbols = codeTable.GetKeysForValue(value);
                return symbols[symbols.Count - 1];
            }

            var symbol = TagManager.CreateTag(type, codeTable.Count);
            codeTable[symbol] = value;
            return symbol;
        }

        /// <summary>
        /// Applies each rule in order to the previous rule's output, replacing every match with a
        /// code-table symbol of type 'M'. Later rules therefore also see symbols inserted by
        /// earlier ones. A null or empty rule array returns the input as is.
        /// </summary>
        public static string Taggify(string textIn, CachedDictionary<string, string> codeTable, Regex[] tagRules)
        {
            if (tagRules == null || tagRules.Length < 1)
            {
                return textIn;
            }

            string textOut = textIn;
            for (int i = 0; i < tagRules.Length; ++i)
            {
                textOut = tagRules[i].Replace(textOut, (m) => AddRedundantCodeValue(m.Value, codeTable, 'M'));
            }
            return textOut;
        }

        /// <summary>
        /// Checks whether the given tag buffer holds more opening than closing tags named tagName,
        /// i.e. whether such a tag is still open. Self closing tags are not counted.
        /// </summary>
        /// <remarks>
        /// This method makes it possible to have tags that won't be separated with their content,
        /// and this is used when declaring the tags CDATA, SCRIPT, UT etc.
        /// </remarks>
        public static bool XmlHasUnclosedTag(System.Text.StringBuilder tagBuffer, string tagName)
        {
            if (tagName == null || tagName == "")
                return false;
            if (tagBuffer == null)
                throw new ArgumentNullException(nameof(tagBuffer));

            var tags = from Match item in XMLUtilities.XmlTags.Matches(tagBuffer.ToString())
                       select new
                       {
                           TagName = GetXmlTagName(item.ToString()),
                           IsOpenTag = IsXmlTagOpen(item.ToString())
                       } into item
                       where item.TagName == tagName && item.IsOpenTag != null
                       select item;

            // Example: <ut>x</ut><ut> counts two opens and one close, so a ut tag is still open;
            // <ut/> is dropped by the null filter and changes nothing.
            int opens = 0, closes = 0;
            foreach (var match in tags)
            {
                if (match.IsOpenTag == true)
                    opens++;
                else
                    closes++;
            }
            return closes < opens;
        }


        /// <summary>
        /// Returns the first capture group of XmlGetTagName, or an empty string when the tag does
        /// not match.
        /// </summary>
        public static string GetXmlTagName(string xmlTag)
        {
            var m = XMLUtilities.XmlGetTagName.Match(xmlTag);
            if (m.Success)
                return m.Groups[1].ToString();
            else
                return "";
        }

        /// <summary>
        /// Checks if a xml tag is open
        /// </summary>
        /// <returns>
        /// true, if the tag is an opening tag
        /// false, if the tag is a closing tag
        /// null, if the tag is a self closing tag
        /// </returns>
        public static bool? IsXmlTagOpen(string xmlTag)
        {
            // The closing check comes first, so a tag that both starts with </ and ends with />
            // counts as closing.
            if (xmlTag.StartsWith("</"))
                return false;
            if (xmlTag.EndsWith("/>"))
                return null;
            return true;
        }

        /// <summary>
        /// When CDATA is translated, each CDATA section is replaced by cDataMarker and the
        /// originals are returned in cdata in the order found, so the tagging steps cannot split
        /// them. RestoreCData must get the same array. When CDATA is not translated, the text comes
        /// back unchanged with an empty array.
        /// </summary>
        private static string HideCData(string text, bool translateCdata, out string[] cdata)
        {
            if (!translateCdata)
            {
                cdata = new string[0];
                return text;
            }
            var datas = new List<string>();
            string replacedText = cDataFinder.Replace(text, (m) =>
            {
                datas.Add(m.Value);
                return cDataMarker;
            });
            cdata = datas.ToArray();
            return replacedText;
        }

        private static string RestoreCData(string text, bool translateCdata, string[] cdata)
        {
            if (!translateCdata)
                return text;
            int i = 0;

            // Markers are put back in order, the i-th marker receiving the i-th saved section,
            // which relies on the steps in between keeping the markers' order and count.
            return Regex.Replace(text, Regex.Escape(cDataMarker), (m) => cdata[i++]);
        }

        /// <summary>
        /// The lazy match ends at the first ]]&gt;, spans newlines and needs at least one
        /// character, so an empty CDATA section is not matched.
        /// </summary>
        private static Regex cDataFinder = new Regex(@"<!\[CDATA\[([\s\S]+?)\]\]>", RegexOptions.Compiled);
        private const string cDataMarker = "FoObAr";

        /// <summary>
        /// Parses the whole document only to learn whether it reads without error; the switch takes
        /// no action for any node type. If reading throws, every &lt;!DOCTYPE is opened as a
        /// comment and every .dtd"&gt; closes one, so a declaration ending that way becomes a
        /// comment. The text is then returned as UTF-8 bytes whether or not it was changed.
        /// </summary>
        static byte[] TestXMLforDTD(byte[] data)
        {
            bool broken = false;
            string result = "";

            XmlTextReader xmlr = new XmlTextReader(new MemoryStream(data));
            try
            {
                while(xmlr.Read())
                {
                    switch (xmlr.NodeType)
                    {
                        case XmlNodeType.Element:
                            break;
                        case XmlNodeType.Attribute:
                            break;
                        case XmlNodeType.Text:
                            break;
                        case XmlNodeType.CDATA:
                            break;
                        case XmlNodeType.EntityReference:
                            break;
                        case XmlNodeType.Entity:
                            break;
                        case XmlNodeType.ProcessingInstruction:
                            break;
                        case XmlNodeType.Comment:
                            break;
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.DocumentType:
                            break;
                        case XmlNodeType.DocumentFragment:
                            break;
                        case XmlNodeType.Notation:
                            break;
                        case XmlNodeType.Whitespace:
                            break;
                        case XmlNodeType.SignificantWhitespace:
                            break;
                        case XmlNodeType.EndElement:
                            break;
                        case XmlNodeType.EndEntity:
                            break;
                        case XmlNodeType.XmlDeclaration:
                            break;
                    }
                }
            }
            catch (Exception)
            {
                broken = true;
            }
            xmlr.Close();
            result = WelneDex.Utilities.GetStringFromByteArray(data);

            if (broken)
            {
                result = result.Replace("<!DOCTYPE", "<!--<!DOCTYPE");
                result = result.Replace(".dtd\">", ".dtd\">-->");
            }

            return Encoding.UTF8.GetBytes(result);
        }

        /// <summary>
        /// Holds the element and attribute flags from GetXmlLists in read-only copies, so later
        /// changes to the dictionaries passed in do not reach it.
        /// </summary>
        public struct XmlParseResults
        {
            private const int magicHashNum = 21523;

            /// <summary>
            /// Key = tagname, Val = translate?
            /// </summary>
            public readonly ReadOnlyDictionary<string, bool> tagsFound;
            /// <summary>
            /// Key = tagname, Val = translate?
            /// </summary>
            public readonly ReadOnlyDictionary<string, bool> propsFound;

            public XmlParseResults(Dictionary<string, bool> tags, Dictionary<string, bool> props)
            {
                this.tagsFound = new ReadOnlyDictionary<string, bool>(new Dictionary<string, bool>(tags));
                this.propsFound = new ReadOnlyDictionary<string, bool>(new Dictionary<string, bool>(props));
            }

            #region equals/gethashcode

            public static bool operator ==(XmlParseResults a, XmlParseResults b)
            {
                return a.Equals(b);
            }

            public static bool operator !=(XmlParseResults a, XmlParseResults b)
            {
                return !a.Equals(b);
            }

            /// <summary>
            /// Equality ignores order: two results are equal when both maps match as unordered
            /// collections, as UnorderedCollectionEquals defines it.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is XmlParseResults))
                    return false;
                var arg1 = this;
                var arg2 = (XmlParseResults)obj;

                return Utilities.UnorderedCollectionEquals(arg1.propsFound, arg2.propsFound) &&
                    Utilities.UnorderedCollectionEquals(arg1.tagsFound, arg2.tagsFound);
            }

            /// <summary>
            /// Starting from 0, the first step leaves just the attribute hash p, and the second
            /// gives 21523 * p + t, where t is the element hash.
            /// </summary>
            public override int GetHashCode()
            {
                int result = 0;
                result = XmlParseResults.magicHashNum * result + Utilities.HashCollection(this.propsFound);
                result = XmlParseResults.magicHashNum * result + Utilities.HashCollection(this.tagsFound);
                return result;
            }

            #endregion
            
        }
        public static class XmlWalker
        {
            public const int version = 0;

            /// <summary>
            /// Lazily yields, in document order, the nodes whose text should be translated. An
            /// element with translate="no" is skipped along with its whole subtree. Otherwise its
            /// non-blank attributes other than translate are yielded when the attribute filter is
            /// null or names them. If its name passes the element filter, non-blank CDATA children
            /// are yielded when translateCData is set. An element with a non-blank direct text
            /// child is yielded itself and its children are not visited, since its inner XML
            /// carries them; an element without such text is descended into.
            /// </summary>
            public static IEnumerable<XObject> Walk(XDocument xDoc, HashSet<string> elementsToTranslate, HashSet<string> attributesToTranslate, bool translateCData, int walkVersion = version)
            {
                // Because this is an iterator, an unknown walkVersion throws only when enumeration
                // starts, not when Walk is called.
                if (walkVersion == 0)
                {
                    // The walk starts at the root element; lastNode ends the loop once MoveNext
                    // has nothing left.
                    System.Xml.Linq.XNode node = xDoc.Root;
                    System.Xml.Linq.XNode lastNode;
                    do
                    {
                        bool recurse = true;

                        var element = node as XElement;
                        if (element != null)
                        {
                            var translateAttr = element.Attribute(XName.Get("translate"));
                            if (translateAttr != null && translateAttr.Value == "no")
                                recurse = false;
                            else
                            {
                                //attributes
                                var attrs = element.Attributes();
                                foreach (XAttribute attr in attrs)
                                {
                                    if (attr != translateAttr)
                                    {
                                        if (attributesToTranslate == null || attributesToTranslate.Contains(attr.Name.LocalName))
                                        {
                                            if (attr.Value.Trim() != "")
                                            {
                                                yield return attr;
                                            }
                                        }
                                    }
                                }

                                //elements
                                if (elementsToTranslate == null || elementsToTranslate.Contains(element.Name.LocalName))
                                {
                                    //search contents for CDATA or text
                                    var nodes = element.Nodes();
                                    // The scan stops at the first non-blank text child, so CDATA
                                    // children after it are not yielded, though ones before it
                                    // are.
                                    foreach (var child in nodes)
                                    {
                                        if (translateCData && child.NodeType == XmlNodeType.CDATA)
                                        {
                                            if (((XCData)child).Value.Trim() != "")
                                            {
                                                yield return child;
                                            }
                                        }
                                        else if (child.NodeType == XmlNodeType.Text)
                                        {
                                            if (((XText)child).Value.Trim() != "")
                                            {
                                                recurse = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (!recurse)
                                        yield return node;
                                }
                            }
                        }

                        // A false recurse makes MoveNext pass over this node's children.
                        node = lastNode = MoveNext(node, recurse);
                    }
                    while (lastNode != null);
                }
                else
                    throw new ArgumentOutOfRangeException(nameof(walkVersion), walkVersion, "Unknown version");

            }


            /// <summary>
            /// Returns the next node in depth-first document order, or null when none is left.
            /// lastNode is the node the climb started from, and a parent that contains it is not
            /// entered again, so climbing up never loops back down. Example for
            /// &lt;a&gt;&lt;b/&gt;&lt;c/&gt;&lt;/a&gt;: a goes to b, and b goes to c. c has no
            /// sibling, so the call moves to a with c as lastNode. a is an ancestor of c and has no
            /// sibling, and with no parent the walk ends with null.
            /// </summary>
            private static System.Xml.Linq.XNode MoveNext(System.Xml.Linq.XNode node, bool allowRecurse, XNode lastNode = null)
            {
                if (node == null)
                    throw new ArgumentNullException(nameof(node));
                if (allowRecurse)
                {
                    var XEl = node as XElement;
                    if (lastNode != null && XEl != null && lastNode.Ancestors().Contains(XEl))
                        XEl = null;
                    if (XEl != null && XEl.FirstNode != null)
                        return XEl.FirstNode;
                }
                if (node.NextNode != null)
                    return node.NextNode;
                if (node.Parent != null)
                    return MoveNext(node.Parent, allowRecurse, lastNode ?? node);
                return null;
            }
        }
    }
    #endregion
    #region cnv
    /// <summary>
    /// Records where a section's text starts in the output, how long it is and its group index. Two
    /// markers are equal only when every field, Misc included, is equal.
    /// </summary>
    [Serializable]
    internal struct SectionMarker
    {
        private const int magicHashNumber = 5;

        internal int Start;
        internal int GroupNum;
        internal int Length;

        internal string Text;
        internal SegmentInfo Misc;

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is SectionMarker))
                return false;
            var arg1 = (SectionMarker)obj;
            if (this.Start != arg1.Start)
                return false;
            if (this.GroupNum != arg1.GroupNum)
                return false;
            if (this.Length != arg1.Length)
                return false;
            if (this.Text != arg1.Text)
                return false;

            return this.Misc.Equals(arg1.Misc);
        }

        /// <summary>
        /// Example with all numbers zero and no Text: 821 becomes 4105, 20525 and 102625 after the
        /// three fields, then 513125 after the extra multiply, and the result is 2565625 plus
        /// Misc's hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 821;
            hash = SectionMarker.magicHashNumber * hash + Start;
            hash = SectionMarker.magicHashNumber * hash + GroupNum;
            hash = SectionMarker.magicHashNumber * hash + Length;
            hash *= SectionMarker.magicHashNumber;
            if (Text != null)
                hash += Text.GetHashCode();
            hash = hash * SectionMarker.magicHashNumber + Misc.GetHashCode();
            return hash;
        }
    }
    /// <summary>
    /// Extra per-section data carried in SectionMarker.Misc; a default value has every field null.
    /// </summary>
    [Serializable]
    internal struct SegmentInfo
    {
        private const int magicHashNumber = 102607;

        internal string[] Path;
        internal string StringOption1, StringOption2, Comments;

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is SegmentInfo))
                return false;
            var arg1 = (SegmentInfo)obj;
            if (this.StringOption1 != arg1.StringOption1)
                return false;
            if (this.StringOption2 != arg1.StringOption2)
                return false;
            if (this.Comments != arg1.Comments)
                return false;
            // Markers made without segment info have a null Path.
            return Path == arg1.Path || (Path != null && arg1.Path != null && Path.SequenceEqual(arg1.Path));
        }

        /// <summary>
        /// Each field's hash is folded in with the constant as multiplier, starting from 10 *
        /// 102607, in the order Path, Comments, StringOption1, StringOption2.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((10 * magicHashNumber + Utilities.Hash(Path)) * magicHashNumber) + Utilities.Hash(Comments)) * magicHashNumber + Utilities.Hash(StringOption1)) * magicHashNumber + Utilities.Hash(StringOption2));
        }
    }
    #endregion
    #region JSON

	#region JSON Getting
    public class JSON
	{
		#region Reading
		/// <summary>
		/// Returns the JSON values as text, one per line, or null for an empty file or any parse or
		/// walk failure. Comments are loaded as tokens rather than rejected. WalkJson runs twice:
		/// the first pass only counts the values to size the marker list, and the second produces
		/// them.
		/// </summary>
		public static string GetText(byte[] data)
		{
            //don't translate an empty file
            if (data.Length < 1) return null;

            Newtonsoft.Json.Linq.JsonLoadSettings jConfig = new Newtonsoft.Json.Linq.JsonLoadSettings() { CommentHandling = Newtonsoft.Json.Linq.CommentHandling.Load };
            try
            {
                // StreamReader picks the encoding from a byte order mark and reads UTF-8 when
                // there is none.
                using (MemoryStream ms = new MemoryStream(data))
                using (StreamReader sr = new StreamReader(ms))
                using (var jr = new Newtonsoft.Json.JsonTextReader(sr))
                {
                    var tkn = Newtonsoft.Json.Linq.JToken.Load(jr, jConfig);
                    var numberOfJsonValues = JsonWalker.WalkJson(tkn,true).Count();
                    var theBuilder = new StringBuilder(data.Length / 2);  // guess how much we'll need


                    var first = true;
					string previousPath = null;
					var moreMarkers = new List<SectionMarker>(numberOfJsonValues);
                    foreach (var token in JsonWalker.WalkJson(tkn, false))
                    {
                        //when we reach a new path; off to a new line!

                        if (previousPath != token.path)
                        {
                            previousPath = token.path;

                            // Values sharing a path stay on consecutive lines, and a new path is
                            // preceded by an extra newline. Example: paths a, a, b with values x,
                            // y, z give x\ny\n\nz\n.
                            if (!first) theBuilder.Append('\n');
                            else first = false;
                        }

                        // Where the value's text starts in the output.
                        var start = theBuilder.Length;

                        //build our doc
                        theBuilder.Append(token.data).Append('\n');

                        // Each marker stores the value's start and length in the built text, along
                        // with the walker's group number.
                        moreMarkers.Add(new SectionMarker()
                        {
                            GroupNum = token.groupNum,
                            Start = start,
                            Text = token.data,
                            Length = token.data.Length
                        });
                    }

                    return theBuilder.ToString();
               }
			}
			catch
			{
				return null;
			}
		}
		#endregion
    }
	#endregion
	#endregion
}
