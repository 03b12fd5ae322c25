/*
 * Int values 0, 1 and 4, so RunFromSource and Advertised occupy separate bits.
 */
namespace BusinessLayer.Tailoring {
    internal enum FeatureAttributesValues : int {
        None = 0,
        RunFromSource = 1,
        Advertised = 4
    }
}
