using System;


namespace RtfObjects
{
    /// <summary>
    /// Represents the settings for a particular style as part of <see cref="StyleRestrictions"/>. 
    /// </summary>
    public class StyleRestrictionsItem : IEquatable<StyleRestrictionsItem>
    {
        private const int MAGIC_HASH_NUM = 12101;

        internal readonly StyleRestrictions master;

        /// <summary>
        /// Initializes a new instance of the <see cref="StyleRestrictionsItem"/> class.
        /// </summary>
        /// <param name="master">A <see cref="StyleRestrictions"/> which contains the class. Only passed explicitly by <see cref="StyleRestrictions"/>.</param>
        public StyleRestrictionsItem(StyleRestrictions master)
        {
            // The master must not be null, because its defaults are read right below. The defaults
            // are copied once, so later changes to the master's defaults do not reach existing
            // items.
            this.master = master;

            Priority = master.PriorityDefault;
            HideUntilUsed = master.HideUntilUsedDefault;
            Hidden = master.HiddenDefault;
            Important = master.ImportantDefault;
            Locked = master.LockedDefault;
        }


        /// <summary>
        /// The "friendly" name of the style.
        /// </summary>
        public string StyleName { get; set; }

        /// <summary>
        /// The priority of the style.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// If <c>True</c>, style will be hidden unless a document uses it.
        /// </summary>
        public bool HideUntilUsed { get; set; }

        /// <summary>
        /// If <c>True</c>, style will be hidden.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// If <c>True</c>, style will be marked as important.
        /// </summary>
        public bool Important { get; set; }

        /// <summary>
        /// If <c>True</c>, style will be locked.
        /// </summary>
        public bool Locked { get; set; }



        #region Comparison

        public override bool Equals(object obj)
        {
            // Any object that is not a StyleRestrictionsItem becomes null here and so compares
            // unequal.
            return this.Equals(obj as StyleRestrictionsItem);
        }

        public override int GetHashCode()
        {
            // Overflow wraps silently here, so large intermediate products are fine. The hash
            // mixes exactly the fields compared in Equals, so equal items hash alike. Every
            // property is settable, so changing one while the item sits in a hash set or
            // dictionary key will lose it.
            return unchecked
                (
                    (
                        (
                            (
                                (
                                    (8863 * MAGIC_HASH_NUM + Priority) * MAGIC_HASH_NUM + (StyleName == null ? 0 : StyleName.GetHashCode())
                                ) * MAGIC_HASH_NUM + HideUntilUsed.GetHashCode()
                            ) * MAGIC_HASH_NUM + Hidden.GetHashCode()
                        ) * MAGIC_HASH_NUM + Important.GetHashCode()
                    ) * MAGIC_HASH_NUM + Locked.GetHashCode()
                );
        }

        public bool Equals(StyleRestrictionsItem other)
        {
            //A null object is never equal
            if (other == null)
                return false;

            //Reference to the same object constitutes as an equality
            if (object.ReferenceEquals(this, other))
                return true;

            // String comparison is ordinal and case-sensitive, and two null names count as equal.
            // The owning master is never compared.
            if (StyleName != other.StyleName) return false;
            if (Priority != other.Priority) return false;

            if (HideUntilUsed != other.HideUntilUsed) return false;
            if (Hidden != other.Hidden) return false;
            if (Important != other.Important) return false;
            if (Locked != other.Locked) return false;

            return true;
        }
        #endregion
        #region ToString
        public override string ToString()
        {
            // Returns the item's document markup rather than its name, built with default options.
            RtfBuilder b = new RtfBuilder(default(RtfOptions));
            b.AppendStyleRestrictionItem(this);
            return b.ToString();
        }
        #endregion
    }
}
