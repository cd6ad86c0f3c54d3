namespace ElleLix.AFCommonTypes
{
    /// <summary>
    /// A tag filter for browsing the tags of a REST historian.
    /// </summary>
    public class aaFilter
    {
        /// <summary>The tag type to match; All matches every type.</summary>
        public aaFilterTagType TagType { get; set; }

        /// <summary>The tag name to match (empty: any name).</summary>
        public string Name { get; set; }

        /// <summary>The description to match (empty: any description).</summary>
        public string Description { get; set; }

        /// <summary>True to match the whole name/description, false to match a part of it (both ignore case).</summary>
        public bool ExactMatch { get; set; }

        /// <summary>The order of the tags by name.</summary>
        public aaSortDirection Direction { get; set; }
    }
}
