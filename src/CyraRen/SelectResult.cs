namespace Zaldalia.Flare
{
    /// <summary>How closely <see cref="DocumentSelector.SelectRange"/> could select a match in the editor.</summary>
    public enum SelectResult
    {
        /// <summary>The selection holds exactly the match.</summary>
        Exact,
        /// <summary>Only the node that contains the match is selected.</summary>
        Approximate,
        /// <summary>Nothing could be selected.</summary>
        Failed
    }
}
