namespace FENDANIA.Licensing
{
    /// <summary>
    /// The product information attribute under the name the instrument types use.
    /// </summary>
    internal sealed class InstrumentInfoAttribute : App.Licensing.ProductInfoAttribute
    {
        public InstrumentInfoAttribute(string code, string name, bool isProduct)
            : base(code, name, isProduct)
        {
        }

        public InstrumentInfoAttribute(string code, string name, bool isProduct, InstrumentType baseType)
            : base(code, name, isProduct, (App.Licensing.ProductModel)baseType)
        {
        }
    }
}
