using System.Reflection;

namespace Britetec.Tools
{
    /// <summary>
    /// Added: the publisher and product names that BrandUsageStore keys its registry values
    /// under (HKCU\Software\{Publisher}\{Product}), taken from this assembly's company and
    /// product attributes.
    /// </summary>
    public static class AssemblyInfo
    {
        public static string Publisher => typeof(AssemblyInfo).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;

        public static string Product => typeof(AssemblyInfo).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
    }
}
