/*
 * Loads a language's culture name and quantity formats from languageformat into the caller's
 * FormatClass.
 */
using System.Data;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    public class UtilityFunction
    {
        public void FormatParam(ref FormatClass formatClass, int langId, MySqlConnection conn)
        {
            // Only the first matching row is used. Rows[0] throws IndexOutOfRangeException when
            // langId has no row.
            DataRow dr = new CDBUtil().List("SELECT CultureString, QtyFormat, MaterialQtyFormat FROM languageformat WHERE LangID=" + langId, conn).Rows[0];

            formatClass.CultureString = dr["CultureString"].ToString();
            formatClass.QtyFormat = dr["QtyFormat"].ToString();
            formatClass.MaterialQtyFormat = dr["MaterialQtyFormat"].ToString();
        }
    }
}
