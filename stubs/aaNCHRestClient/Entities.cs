// Stand-in for the historian's generated REST client (not to be had here): the entities the library reads,
// with the properties it reads, filled from the OData JSON by name.
using System;

namespace aaNCHRestClient.v2
{
    /// <summary>
    /// A tag of the historian.
    /// </summary>
    public class Tag
    {
        public string FQN { get; set; }
        public string TagType { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public string EngUnit { get; set; }
        public double EngUnitMin { get; set; }
        public double EngUnitMax { get; set; }
        public string MessageOff { get; set; }
        public string MessageOn { get; set; }
        public string Dimension { get; set; }
        public string InterpolationType { get; set; }
    }

    /// <summary>
    /// A group of the tag namespace; top-level groups have ParentID "0".
    /// </summary>
    public class TagGroup
    {
        public string GroupID { get; set; }
        public string GroupName { get; set; }
        public string ParentID { get; set; }
    }

    /// <summary>
    /// One value of a tag's history.
    /// </summary>
    public class ProcessValue
    {
        public DateTimeOffset DateTime { get; set; }
        public string FQN { get; set; }
        public double? Value { get; set; }
        public string Text { get; set; }
        public int OpcQuality { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>
    /// A dimension of engineering units and its colour ("#RRGGBB").
    /// </summary>
    public class EngineeringUnitDimension
    {
        public string Dimension { get; set; }
        public string Color { get; set; }
    }

    /// <summary>
    /// An engineering unit.
    /// </summary>
    public class EngineeringUnit
    {
        public string Unit { get; set; }
    }

    /// <summary>
    /// A named system parameter of the historian.
    /// </summary>
    public class SystemParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
