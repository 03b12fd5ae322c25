namespace Helpers
{
    using Lorvevo.LibV.Data;

    /// <summary>
    /// Holds the class identifier of a shell extension.
    /// </summary>
    internal sealed class ClassIdHolder
    {
        /// <summary>
        /// The class identifier.
        /// </summary>
        public ComGuid ClassId;
    }
}
