using BusinessLayer.DiffModel;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// An entry of the application tab's product list: a product of the project, or the entry
    /// that adds a new one (IsNewProduct, no product).
    /// </summary>
    public class ProductInfoShort
    {
        public ProductInfoShort(ProductInfo product, bool isNewProduct)
        {
            Product = product;
            IsNewProduct = isNewProduct;
        }

        public ProductInfo Product { get; private set; }

        public bool IsNewProduct { get; private set; }

        public string Name
        {
            get { return Product?.Name; }
        }
    }
}
