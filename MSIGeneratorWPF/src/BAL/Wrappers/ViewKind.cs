namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Represents the set of possible data views.
    /// </summary>
    enum ViewKind
    {
        /// <summary>
        /// The data TreeView.
        /// </summary>
        TreeView,

        /// <summary>
        /// The data TreeList.
        /// </summary>
        TreeList,

        /// <summary>
        /// The data ListView.
        /// </summary>
        ListView
    }
}
