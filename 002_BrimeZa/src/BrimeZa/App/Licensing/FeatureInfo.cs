/*
 * ProductInfoAttribute tags the fields of the ProductModel enum with a code, a name, a product
 * flag and an optional base model, and Of reads the attribute back by field name through
 * reflection. FeatureInfo takes the model's code from that attribute, looks up the licence field
 * "Feature." plus the code, and splits its value at semicolons; every other method reads only that
 * split. A missing field leaves the feature ungranted, with no expiration and no limit.
 */
using System;
using com.garravan.Client.Licensing;

namespace App.Licensing {
    [AttributeUsage(AttributeTargets.Field)]
    class ProductInfoAttribute : Attribute {
        public string Code { get; }

        public string Name { get; }

        public bool IsProduct { get; }

        public ProductModel? Base { get; }

        public ProductInfoAttribute(string code, string name, bool isProduct) {
            Code = code;
            Name = name;
            IsProduct = isProduct;
        }

        public ProductInfoAttribute(string code, string name, bool isProduct, ProductModel baseModel) : this(code, name, isProduct) {
            Base = baseModel;
        }

        /// <summary>
        /// ToString of a named value gives its field name. An undefined cast number gives digits
        /// instead, so GetField returns null and GetCustomAttribute throws ArgumentNullException. A
        /// field without the attribute gives null.
        /// </summary>
        public static ProductInfoAttribute Of(ProductModel model) {
            return (ProductInfoAttribute)Attribute.GetCustomAttribute(typeof(ProductModel).GetField(model.ToString()), typeof(ProductInfoAttribute));
        }
    }

    /// <summary>
    /// A product model as a licence grants it: the licence's line "Feature.CODE=target devices;expiration"
    /// (both parts optional) grants the feature.
    /// </summary>
    class FeatureInfo {
        private readonly ProductInfoAttribute info;
        private readonly string[] grant;

        public FeatureInfo(ProductModel model, License license) {
            info = ProductInfoAttribute.Of(model);
            // A value such as "A1;" plus a date splits into the limit A1 and an expiration. A
            // value with no semicolon gives one element, so the feature is granted with no
            // expiration. grant stays null when GetField gives null.
            grant = license.GetField("Feature." + info.Code)?.Split(';');
        }

        public bool IsGranted() {
            // The expiration day itself still counts, so a feature that expires today stays
            // granted until the date changes.
            return grant != null && (!HasExpiration() || GetExpiration() >= DateTime.Today);
        }

        public string GetCode() {
            return info.Code;
        }

        public string GetName() {
            return info.Name;
        }

        public bool HasExpiration() {
            return grant != null && grant.Length > 1 && grant[1].Trim().Length > 0;
        }

        public DateTime GetExpiration() {
            // DateTime.Parse reads the text with the current culture and throws FormatException if
            // it cannot parse it. A blank second part never reaches this call, because
            // HasExpiration is false in that case.
            return HasExpiration() ? DateTime.Parse(grant[1]) : DateTime.MaxValue;
        }

        /// <summary>The target devices the feature is limited to; null or empty when it is not.</summary>
        public string GetLimit() {
            // grant[0] always exists, since Split returns at least one element. A limit made only
            // of spaces gives null, which GetLimitText shows as any device.
            return grant != null && grant[0].Trim().Length > 0 ? grant[0].Trim() : null;
        }

        public string GetLimitText() {
            return GetLimit() == null ? "any device" : "devices " + GetLimit();
        }
    }
}
