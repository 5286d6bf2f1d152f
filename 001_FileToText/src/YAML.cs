/*
 * Converts YAML bytes into plain text. YamlDotNet parses every document in the stream, and
 * YmlWalker walks each one depth-first, yielding each non-blank scalar with the slash-joined key
 * path it sits under. GetText writes one value per line and inserts a blank line whenever that
 * path changes. The walker keeps the path in one list that RecursiveWalk pushes and pops while it
 * is lazily enumerated, so a token's path is read at the moment it is yielded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FluencyCore;
using WelneDex;
using YamlDotNet.RepresentationModel;

namespace FileToText
{
    public class YAML
    {
        public static string GetText(byte[] data)
        {
            YamlStream yaml = new YamlStream();

            using (MemoryStream ms = new MemoryStream(data))
            using (StreamReader sr = new StreamReader(ms))
            {
                // Parse errors from Load are not caught here and propagate to the caller.
                yaml.Load(sr);
            }

            StringBuilder returnText = new StringBuilder();
            bool first = true;
            string lastPath = null;

            try
            {

            // ToList is what drives the lazy walk; the text is built inside the Select lambda, so
            // without it nothing would be appended.
            YmlWalker.WalkYmlStream(yaml)
            .Select(token =>
            {
                // Trace for {title: Hi, items: [a, b]}: "Doc 0/title" adds "Hi\n"; the path
                // changes to "Doc 0/items", so a blank line goes first, then "a\n" and "b\n"; the
                // result is "Hi\n\na\nb\n".
                if (lastPath != token.path)
                {
                    lastPath = token.path;
                    if (!first)
                    {
                        returnText.Append('\n');
                    }
                    else
                    {
                        first = false;
                    }
                }
                // Start is the offset where this value begins, taken before it and its newline are
                // appended.
                int start = returnText.Length;
                returnText.Append(token.data).Append('\n');
                return new SectionMarker
                {
                    GroupNum = token.groupNum,
                    Start = start,
                    Text = token.data,
                    Length = token.data.Length
                };
            }
            ).ToList();
            }
            catch (OperationCanceledException)
            {
                // Only cancellation returns null; other exceptions from the walk propagate.
                return null;
            }

            return returnText.ToString();
        }
    }

    internal static class YmlWalker
    {
        internal struct Token
        {
            internal string path;
            internal string data;
            internal YamlScalarNode node;
            internal int groupNum;
        }

        //YamlStream implements IEnumerable<YamlNode> badly
        internal static IEnumerable<Token> WalkYmlStream(YamlStream stream, System.Collections.Generic.HashSet<string> selectNodes = null)
        {
            //Most of the time this shouldn't be true, but if the subtitle file got messed up it would be here
            if (selectNodes != null && selectNodes.Count < 1)
            {
                selectNodes = null;
            }
            System.Collections.Generic.List<string> path = new System.Collections.Generic.List<string>(5);
            int groupNum = 0;
            int i = 0;
            // Each document starts its path with "Doc n", counting from 0, while groupNum keeps
            // counting across documents.
            foreach (var doc in stream)
            {
                path.Add("Doc " + i++);
                YamlNode rootNode = doc.RootNode;
                foreach (var scalarNode in RecursiveWalk(rootNode, path))
                {
                    //Skip filtered elements
                    if (selectNodes != null && !selectNodes.Contains(path.Last()))
                    {
                        continue;
                    }
                    yield return new Token
                    {
                        //Normalize newlines to \n
                        data = ((string)scalarNode).Replace("\r\n", "\n").Replace('\r', '\n'),
                        path = string.Join("/", path.ToArray()),
                        node = scalarNode,
                        groupNum = groupNum++
                    };
                }
                // Clearing the path lets the next document start at its own "Doc n" entry.
                path.Clear();
            }
        }

        internal static IEnumerable<YamlScalarNode> RecursiveWalk(YamlNode node, System.Collections.Generic.List<string> path)
        {
            switch (node.NodeType)
            {
                case YamlNodeType.Scalar:
                    YamlScalarNode scalarNode = node as YamlScalarNode;
                    // Empty or whitespace-only scalars yield nothing and so never reach the
                    // output.
                    if (string.IsNullOrWhiteSpace(scalarNode.Value)) break;
                    yield return scalarNode;
                    break;
                case YamlNodeType.Mapping:
                    {
                        YamlMappingNode yamlMap = node as YamlMappingNode;
                        foreach (var mapping in yamlMap)
                        {
                            YamlScalarNode str = mapping.Key as YamlScalarNode;
                            // The key is pushed before descending and popped in finally, which
                            // also runs when the consumer stops early and the iterator is
                            // disposed, so the shared path stays balanced.
                            path.Add((string)str);
                            YamlNode node2 = mapping.Value;
                            try
                            {
                                foreach (var scalar in RecursiveWalk(node2, path))
                                {
                                    yield return scalar;
                                }
                            }
                            finally
                            {
                                path.RemoveAt(path.Count - 1);
                            }
                        }
                        break;
                    }
                // Sequences add no path entry, so all their items share the enclosing key's path
                // and print without blank lines between them.
                case YamlNodeType.Sequence:
                    YamlSequenceNode yamlSequence = node as YamlSequenceNode;
                    foreach (var seqNode in yamlSequence)
                    {
                        foreach (var scalar in RecursiveWalk(seqNode, path))
                        {
                            yield return scalar;
                        }
                    }
                    break;
            }
            yield break;
        }
    }
}
