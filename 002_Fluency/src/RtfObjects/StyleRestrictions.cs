namespace RtfObjects
{
    /// <summary>
    /// The latent style table of a document (RTF <c>\latentstyles</c>): the defaults that every
    /// <see cref="StyleRestrictionsItem"/> starts from.
    /// </summary>
    public class StyleRestrictions
    {
        public int PriorityDefault { get; set; } = 99;

        public bool HideUntilUsedDefault { get; set; }

        public bool HiddenDefault { get; set; }

        public bool ImportantDefault { get; set; }

        public bool LockedDefault { get; set; }
    }
}
