/*
 * Checks how StyleRestrictionsItem writes its RTF latent-style entry and how it compares. Items
 * are built through Item, which gives each one a new StyleRestrictions master unless a master is
 * passed in.
 */
using RtfObjects;
using Xunit;

namespace Tests
{
    public class FluencyTests
    {
        private static StyleRestrictionsItem Item(string name, StyleRestrictions master = null)
        {
            return new StyleRestrictionsItem(master ?? new StyleRestrictions()) { StyleName = name };
        }

        [Fact]
        public void StyleRestrictionsItem_WritesLatentStyleEntryFromMasterDefaults()
        {
            var master = new StyleRestrictions { PriorityDefault = 9, HiddenDefault = true, HideUntilUsedDefault = true, ImportantDefault = true };
            var item = Item("heading 1", master);
            // The master is changed after the item is built, yet the expected entry keeps priority
            // 9 and locked 0. So the test requires the item to take its master's defaults when it
            // is constructed, not when it is written.
            master.PriorityDefault = 1;
            master.LockedDefault = true;

            Assert.Equal(@"\lsdsemihidden1 \lsdunhideused1 \lsdqformat1 \lsdpriority9 \lsdlocked0 heading 1;", item.ToString());
        }

        [Fact]
        public void StyleRestrictionsItem_EqualityIgnoresMaster()
        {
            var a = Item("Title", new StyleRestrictions { LockedDefault = true });
            var b = Item("Title");
            b.Locked = true;

            // a gets Locked from its master's default and b has it set directly. They must still
            // be equal and hash alike, while a different Priority, a different-case name or a
            // non-item object must not be equal.
            Assert.True(a.Equals((object)b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());

            b.Priority = 1;
            Assert.False(a.Equals(b));
            Assert.False(a.Equals(Item("title", new StyleRestrictions { LockedDefault = true })));
            Assert.False(a.Equals((object)"Title"));
        }
    }
}
