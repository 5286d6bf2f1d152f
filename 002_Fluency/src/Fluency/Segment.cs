/*
 * Translation unit compared by value: two segments are equal when their Source and Target strings
 * match ordinally. The hash mixes both strings, with a null string counting as 0, so equal
 * segments hash alike. A segment used as a dictionary or set key must not have either string
 * changed.
 */
using System;

namespace Fluency.DataStructures
{
    /// <summary>
    /// One translation unit of a document: its source text and its translation.
    /// </summary>
    public class Segment : IEquatable<Segment>
    {
        public string Source { get; set; }

        public string Target { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as Segment);
        }

        public bool Equals(Segment other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Source == other.Source && Target == other.Target;
        }

        public override int GetHashCode()
        {
            // For example, a segment with both strings null hashes to 0.
            return unchecked((Source == null ? 0 : Source.GetHashCode()) * 397 ^ (Target == null ? 0 : Target.GetHashCode()));
        }
    }
}
