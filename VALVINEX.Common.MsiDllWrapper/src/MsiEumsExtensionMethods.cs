namespace VALVINEX.Common.MsiDllWrapper
{
    /// <summary>
    /// Extension methods for the MSI enumerations.
    /// </summary>
    public static class MsiEumsExtensionMethods
    {
        /// <summary>
        /// Gets a value indicating whether the given component attribute is set.
        /// The local-only attribute is regarded as set when neither source-only nor optional is set.
        /// </summary>
        public static bool IsAttributeSet(this ComponentAttributes attributes, ComponentAttributes attribute)
        {
            // LocalOnly is zero, so a plain mask test would always be true; it has to be read as
            // the absence of the SourceOnly and Optional bits.
            if (attribute == ComponentAttributes.msidbComponentAttributesLocalOnly)
            {
                return (attributes & (ComponentAttributes.msidbComponentAttributesSourceOnly | ComponentAttributes.msidbComponentAttributesOptional)) == 0;
            }
            // Every bit of a combined value must be present; RegistryKeyModified, for example,
            // needs both 0x4 and 0x10.
            return (attributes & attribute) == attribute;
        }
    }
}
