/*
 * Builds stock card reports that show, for each counted material, an opening balance, the
 * movements in a period for each document type, and a closing balance. StockCountColumn supplies
 * the document types that move stock, and the caller passes that table back as dtColumn to get one
 * report column per type. The daily, weekly and monthly entry points pass a type constant and a
 * date range to one shared query builder. That builder picks the materials from the shop's
 * stockcountsetting rows for that type. ConvertMaterialAmountInStockCountToStockCountUnit then
 * rescales a cell of the result into the stock count unit.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace POSInventoryStockCardModule
{
    public class StockCardModule
    {
        /// <summary>
        /// These values are matched against stockcountsetting.StockCountType in the query's WHERE
        /// clause.
        /// </summary>
        public const int DAILY_STOCK = 1;
        public const int WEEKLY_STOCK = 2;
        public const int MONTHLY_STOCK = 3;

        // The stock movement columns: one per document type that moves stock, MovementInStock 1 in, -1 out.
        public static DataTable StockCountColumn(CDBUtil dbUtil, MySqlConnection conn)
        {
            return dbUtil.List("SELECT DocumentTypeID, DocumentTypeName, MovementInStock FROM documenttype WHERE MovementInStock<>0 ORDER BY DocumentTypeID", conn);
        }

        // The four ints and the string are taken as the callers pass them; no caller shows what they select.
        public static DataTable DailyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime date,
            int option1, int option2, int option3, int option4, string option5)
        {
            // Passing date as both ends makes the movement columns cover that one day, while
            // Summary still runs up to the end of it.
            return stockCountViewDetail(dbUtil, conn, dtColumn, shopId, DAILY_STOCK, date, date);
        }

        /// <summary>
        /// The movement columns cover fromDate to toDate inclusive, and Begining covers everything
        /// dated before fromDate.
        /// </summary>
        public static DataTable WeeklyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime fromDate, DateTime toDate,
            int option1, int option2, int option3, int option4, string option5)
        {
            return stockCountViewDetail(dbUtil, conn, dtColumn, shopId, WEEKLY_STOCK, fromDate, toDate);
        }

        public static DataTable MonthlyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, DateTime fromDate, DateTime toDate,
            int option1, int option2, int option3, int option4, string option5)
        {
            return stockCountViewDetail(dbUtil, conn, dtColumn, shopId, MONTHLY_STOCK, fromDate, toDate);
        }

        // One row per material that the shop counts in this stock count type, amounts in the material's small unit:
        // Begining before fromDate, a column per movement inside the period, Summary up to toDate.
        private static DataTable stockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable dtColumn, int shopId, int stockCountType, DateTime fromDate, DateTime toDate)
        {
            // The dates are written into the SQL as quoted yyyy-MM-dd literals. The invariant
            // culture keeps the digits and separators fixed whatever the thread culture is.
            string from = "'" + fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
            string to = "'" + toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT m.MaterialID, m.MaterialCode, m.MaterialName, ");
            sb.Append("COALESCE(ul.UnitLargeName, us.UnitSmallName) AS StockCountUnitName, ");
            sb.Append("s.UnitLargeID, m.UnitSmallID, ");
            // When a material has no large unit the LEFT JOIN gives nulls, so both ratios become 1
            // and the conversion leaves amounts as they are.
            sb.Append("COALESCE(ul.UnitLargeRatio, 1) AS UnitLargeRatio, ");
            sb.Append("COALESCE(ul.UnitSmallRatio, 1) AS UnitSmallRatio, ");
            // This is the signed sum of movements dated before fromDate. MovementInStock 1 adds
            // and -1 subtracts, so a receipt of 10 and a use of 3 give 7.
            sb.Append("COALESCE(SUM(IF(d.DocumentDate<" + from + ", dd.MaterialAmount*t.MovementInStock, 0)), 0) AS Begining, ");

            foreach (DataRow column in dtColumn.Rows)
            {
                // Each column sums the unsigned amounts of one document type, so an outgoing type
                // shows as a positive quantity. The join already limits the dates to toDate or
                // earlier.
                sb.Append("COALESCE(SUM(IF(d.DocumentDate>=" + from + " AND d.DocumentTypeID=" + column["DocumentTypeID"] + ", dd.MaterialAmount, 0)), 0) ");
                sb.Append("AS `" + column["DocumentTypeName"] + "`, ");
            }

            // Summary is the signed sum of every joined movement, which is Begining plus the
            // signed movements in the period, giving the balance at toDate.
            sb.Append("COALESCE(SUM(dd.MaterialAmount*t.MovementInStock), 0) AS Summary ");
            sb.Append("FROM stockcountsetting s ");
            sb.Append("INNER JOIN materials m ON s.MaterialID=m.MaterialID AND m.Deleted=0 ");
            sb.Append("INNER JOIN unitsmall us ON m.UnitSmallID=us.UnitSmallID ");
            sb.Append("LEFT JOIN unitlarge ul ON s.UnitLargeID=ul.UnitLargeID ");
            // A LEFT JOIN keeps materials that have no documents, and COALESCE turns their sums
            // into 0. Only stock-moving types, this shop's documents and dates up to toDate join
            // in.
            sb.Append("LEFT JOIN (document d INNER JOIN documenttype t ON d.DocumentTypeID=t.DocumentTypeID AND t.MovementInStock<>0 ");
            sb.Append("INNER JOIN docdetail dd ON d.DocumentID=dd.DocumentID) ");
            sb.Append("ON dd.MaterialID=m.MaterialID AND d.ShopID=s.ShopID AND d.DocumentDate<=" + to + " ");
            sb.Append("WHERE s.ShopID=" + shopId + " AND s.StockCountType=" + stockCountType + " ");
            sb.Append("GROUP BY m.MaterialID ORDER BY m.MaterialCode");

            return dbUtil.List(sb.ToString(), conn);
        }

        // UnitLargeRatio stock count units are UnitSmallRatio small units. A row without those columns
        // already holds its amount in the stock count unit.
        public static decimal ConvertMaterialAmountInStockCountToStockCountUnit(DataTable dt, int row, string column)
        {
            DataRow dr = dt.Rows[row];
            // A null cell counts as 0.
            decimal amount = dr[column] == DBNull.Value ? 0 : Convert.ToDecimal(dr[column]);

            if (!dt.Columns.Contains("UnitLargeRatio") || !dt.Columns.Contains("UnitSmallRatio"))
                return amount;

            // For example, with a ratio of 1 large unit to 12 small units, an amount of 24 gives
            // 24*1/12 = 2. A UnitSmallRatio of 0 throws DivideByZeroException.
            return amount * Convert.ToDecimal(dr["UnitLargeRatio"]) / Convert.ToDecimal(dr["UnitSmallRatio"]);
        }
    }
}
