/*
 * Holds a language's culture name and its quantity format strings.
 */
namespace POSMySQL.POSControl
{
    public class FormatClass
    {
        public string CultureString { get; set; }
        public string QtyFormat { get; set; }
        public string MaterialQtyFormat { get; set; }
    }
}
