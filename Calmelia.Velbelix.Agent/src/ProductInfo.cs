/*
 * Holds the fixed product identity, server address and default model names used across the app.
 * ProductVersion is read once from this assembly's version.
 */
namespace Calmelia.Velbelix.Agent
{
    internal static class ProductInfo
    {
        public const string ProductName = "天工 CAD 智能体";
        public const string ProductSubtitle = "SOLIDWORKS 专版";
        public const string CompanyName = "天工科技有限公司";
        public const string ProductId = "velbelix";
        public const string UpdaterVersion = "1.0.0";
        public const string ServerBaseUrl = "https://agent-server.example:10001";
        public const string DefaultTextModel = "deepseek-v4-flash";
        public const string DefaultVisionModel = "doubao-seed-2.0-pro";
        public static readonly string ProductVersion = typeof(ProductInfo).Assembly.GetName().Version.ToString(3);
    }
}
