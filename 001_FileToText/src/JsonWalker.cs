using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FileToText
{
    /// <summary>
    /// Flattens a JSON tree into the non-blank string values it holds, in document order, so
    /// callers can count or read them one by one.
    /// </summary>
    internal static class JsonWalker
    {
        internal struct Token
        {
            internal string path;
            internal string data;
            internal JValue node;
            internal int groupNum;
        }

        /// <summary>
        /// With isCount set, one default Token is yielded per value so a caller can count without
        /// building strings; an empty selectNodes is treated as no filter, and any non-empty one
        /// throws.
        /// </summary>
        internal static IEnumerable<Token> WalkJson(JToken root, bool isCount = false, HashSet<string> selectNodes = null)
        {
            //Most of the time this shouldn't be true, but if the subtitle file got messed up it would be here
            if (selectNodes != null && selectNodes.Count < 1)
            {
                selectNodes = null;
            }
            if (selectNodes != null)
            {
                throw new NotImplementedException("Filtering nodes is not implemented yet");
            }
            List<string> path = new List<string>(5);
            int groupNum = 0;
            // groupNum rises by one per yielded value, starting at 0, so it is the value's
            // position among all non-blank strings.
            foreach (var jValue in RecursiveWalk(root, path))
            {
                if (isCount)
                {
                    yield return default(Token);
                    continue;
                }
                // The cast expects a string value; a Raw token holding something else would fail
                // here.
                yield return new Token
                {
                    //Normalize newlines to \n
                    data = ((string)jValue.Value).Replace("\r\n", "\n").Replace('\r', '\n'),
                    path = jValue.Path,
                    node = jValue,
                    groupNum = groupNum++
                };
            }
        }

        /// <summary>
        /// The path list is passed along but never filled here; each token's path comes from the
        /// JValue itself instead.
        /// </summary>
        internal static IEnumerable<JValue> RecursiveWalk(JToken node, List<string> path)
        {
            switch (node.Type)
            {
                case JTokenType.String:
                case JTokenType.Raw:
                    JValue scalarNode = node as JValue;
                    // Blank and whitespace-only strings are skipped, so they neither yield a token
                    // nor advance groupNum.
                    if (string.IsNullOrWhiteSpace(scalarNode.Value as string)) break;
                    yield return scalarNode;
                    break;
                case JTokenType.Object:
                    {
                        JObject jObj = (JObject)node;
                        foreach (var val in jObj.Values())
                        {
                            //We can't parse node keys if we want to create our own path, but this does not actually happen in practice
                            foreach (var jValue in RecursiveWalk(val, path))
                            {
                                yield return jValue;
                            }
                        }
                        break;
                    }
                case JTokenType.Array:
                    {
                        JArray jArr = (JArray)node;
                        foreach (var val in jArr.Values())
                        {
                            //We can't parse node keys if we want to create our own path, but this does not actually happen in practice
                            foreach (var jValue in RecursiveWalk(val, path))
                            {
                                yield return jValue;
                            }
                        }
                        break;
                    }
                // Reached only when a property itself is passed in, since Values() on an object
                // already yields property values.
                case JTokenType.Property:
                    {
                        //We can't parse node keys if we want to create our own path, but this does not actually happen in practice
                        JProperty prop = (JProperty)node;
                        foreach (var jValue in RecursiveWalk(prop.Value, path))
                        {
                            yield return jValue;
                        }
                        break;
                    }
            }
            yield break;
        }
    }
}
