namespace Helpers
{
    /// <summary>
    /// Holds a single string value
    /// </summary>
    internal sealed class StringHolder
    {
        /// <summary>
        /// Set by the manifest loaders to carry the raw ProgID name until it is resolved.
        /// </summary>
        public string Value;
    }
}
