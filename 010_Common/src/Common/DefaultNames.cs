/*
 * Product names of the two servers; each equals the ServiceName of its default server
 * configuration.
 */
namespace Obrinex.Common
{
    public static class DefaultNames
    {
        public static class IdentServer
        {
            public const string PRODUCTNAME = "IdentModule";
        }

        public static class QuantifierServer
        {
            public const string PRODUCTNAME = "QuantifierModule";
        }
    }
}
