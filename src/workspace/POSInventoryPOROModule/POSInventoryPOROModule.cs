/*
 * Reads a shop's current business day and writes the detail rows of a stock count document. The
 * detail writer builds one SQL batch: an optional DELETE of the document's old rows, then one
 * INSERT per material. In each INSERT the IDs are written into the text and the two amounts are
 * bound as numbered parameters. The whole batch runs in a single ExecuteNonQuery on the caller's
 * connection. A database failure comes back as false plus the message in resultText instead of an
 * exception. The constructor keeps none of its arguments.
 */
using System;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace POSInventoryPOROModule
{
    public class POSInventoryPOROModule
    {
        public POSInventoryPOROModule(CDBUtil dbUtil, MySqlConnection conn, int staffId, int shopId, int langId)
        {
        }

        // The shop's current business day as shopoperation records it, today where it records none.
        public DateTime Inventory_GetCurrentOperationDate(CDBUtil dbUtil, MySqlConnection conn, int shopId)
        {
            DataTable dt = dbUtil.List("SELECT OperationDate FROM shopoperation WHERE ShopID=" + shopId, conn);
            return dt.Rows.Count > 0 ? Convert.ToDateTime(dt.Rows[0]["OperationDate"]) : DateTime.Today;
        }

        // Writes a stock count document's detail rows, first removing its old ones when deleteOldDetail is set.
        public static bool StockCount_AddDocDetail(CDBUtil dbUtil, MySqlConnection conn, int documentId, int shopId,
            int[] materialId, decimal[] currAmount, decimal[] stockAmount, int[] unitLargeId, bool deleteOldDetail, ref string resultText)
        {
            StringBuilder sb = new StringBuilder();
            MySqlCommand cmd = new MySqlCommand();

            // The DELETE goes first in the same batch, so saving a document again replaces its
            // rows instead of adding a second set.
            if (deleteOldDetail)
                sb.Append("DELETE FROM docdetail WHERE DocumentID=" + documentId + ";");

            // All four arrays are read at index i, so each must be at least as long as materialId.
            // With an empty materialId only the optional DELETE is sent.
            for (int i = 0; i < materialId.Length; i++)
            {
                sb.Append("INSERT INTO docdetail (DocumentID, MaterialID, MaterialCurrAmount, MaterialAmount, UnitLargeID) VALUES (");
                sb.Append(documentId + ", " + materialId[i] + ", @curr" + i + ", @amount" + i + ", " + unitLargeId[i] + ");");
                // The index in each parameter name keeps the names unique across the batch, for
                // example @curr0 and @amount0 for the first material and @curr1 and @amount1 for
                // the second.
                cmd.Parameters.AddWithValue("@curr" + i, currAmount[i]);
                cmd.Parameters.AddWithValue("@amount" + i, stockAmount[i]);
            }

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                // resultText is written only here, so on success the caller's value is left as it
                // was.
                resultText = ex.Message;
                return false;
            }
        }
    }
}
