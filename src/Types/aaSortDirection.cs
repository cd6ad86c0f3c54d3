/*
 * Two sort orders; Ascending takes the default value 0.
 */
namespace ElleLix.AFCommonTypes
{
    /// <summary>Sort direction.</summary>
    public enum aaSortDirection
    {
        Ascending,
        Descending
    }
}
