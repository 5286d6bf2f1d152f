/*
 * Wraps a possibly null Segment so that two references are equal exactly when their segments are
 * equal under the default comparer; ==, != and hashing all go through that one check.
 */
using System;
using System.Collections.Generic;
using Fluency.BaseUtility;
using Fluency.DataStructures;
using WelneDex;

namespace Fluency
{
    struct SegChangeReference: IEquatable<SegChangeReference>
    {
        /// <summary>
        /// Set only by the constructor; a default instance holds null here.
        /// </summary>
        [NullAllowed] internal Segment OldValue { get; }

        internal SegChangeReference([NullAllowed] Segment oldValueClone)
        {
            this.OldValue = oldValueClone;
        }

        public override bool Equals(object obj)
        {
            if (obj is SegChangeReference)
            {
                var other = (SegChangeReference)obj;
                return this.Equals(other);
            }
            else
            {
                return false;
            }
        }

        public bool Equals(SegChangeReference other)
        {
            // The default comparer treats two nulls as equal, and does not throw on null.
            return EqualityComparer<Segment>.Default.Equals(this.OldValue, other.OldValue);
        }

        public override int GetHashCode()
        {
            // Equal segments give equal hash codes, which keeps this consistent with Equals.
            return -1144012817 + EqualityComparer<Segment>.Default.GetHashCode(this.OldValue);
        }

        public static bool operator ==(SegChangeReference left, SegChangeReference right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SegChangeReference left, SegChangeReference right)
        {
            return !(left == right);
        }
    }
}
