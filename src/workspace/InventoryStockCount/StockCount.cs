/*
 * Reads and writes one shop's stock count documents in the document table, keyed by shop, document
 * type and date. The date comes from the constructor or from GetWorkingStockDocument, which also
 * loads DocumentId and the status that CheckMonthlyDocIsApprove reads. SaveCountData inserts a
 * header in a transaction on conn and hands the details to StockCount_AddDocDetail, whose result
 * decides commit or rollback. CheckTransferDocument stands apart and reports the latest
 * carry-forward date for whichever shop id it is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    // A shop's stock count document of one type; StockCountDaily, StockCountWeekly and StockCountMonthly set the type.
    public class StockCount
    {
        /// <summary>
        /// DocumentTypeID values: the subclasses pass 3 to 5 to the constructor, and
        /// CheckTransferDocument looks for 6.
        /// </summary>
        public const int DAILY_STOCK_COUNT_DOCUMENT = 3;
        public const int WEEKLY_STOCK_COUNT_DOCUMENT = 4;
        public const int MONTHLY_STOCK_COUNT_DOCUMENT = 5;
        public const int TRANSFER_DOCUMENT = 6;
        /// <summary>
        /// DocumentStatus values: SaveCountData inserts status 1, and CheckMonthlyDocIsApprove
        /// treats 2 as approved.
        /// </summary>
        public const int DOCUMENT_STATUS_WORKING = 1;
        public const int DOCUMENT_STATUS_APPROVE = 2;

        protected int documentTypeId;
        protected int shopId;
        /// <summary>
        /// Set only by GetWorkingStockDocument; stays 0 before that call or when no document
        /// matched.
        /// </summary>
        protected int documentStatus;

        /// <summary>
        /// 0 when no document was found; otherwise set by GetWorkingStockDocument from the row or
        /// by SaveCountData from the new insert.
        /// </summary>
        public int DocumentId { get; set; }
        public DateTime DocumentDate { get; set; }
        /// <summary>
        /// Set by SaveCountData to the exception message or to the detail writer's text, which
        /// replaces it even on success.
        /// </summary>
        public string RefResultText { get; set; }

        public StockCount(int documentTypeId, int shopId, DateTime documentDate)
        {
            this.documentTypeId = documentTypeId;
            this.shopId = shopId;
            DocumentDate = documentDate;
        }

        // The date of the shop's latest carry-forward document; false where it has none.
        public bool CheckTransferDocument(CDBUtil dbUtil, MySqlConnection conn, int shopId, ref DateTime lastTransfer)
        {
            // An aggregate without GROUP BY returns one row even when nothing matches, so Rows[0]
            // always exists. This query uses the shopId argument, not the field.
            DataTable dt = dbUtil.List("SELECT MAX(DocumentDate) AS DocumentDate FROM document WHERE ShopID=" + shopId +
                " AND DocumentTypeID=" + TRANSFER_DOCUMENT, conn);

            // With no carry-forward, MAX gives DBNull and lastTransfer keeps whatever value the
            // caller passed in.
            if (dt.Rows[0]["DocumentDate"] == DBNull.Value)
                return false;

            lastTransfer = Convert.ToDateTime(dt.Rows[0]["DocumentDate"]);
            return true;
        }

        // Finds the shop's document of this type dated date: DocumentId, 0 where there is none.
        public bool GetWorkingStockDocument(CDBUtil dbUtil, MySqlConnection conn, DateTime date)
        {
            // Overwritten even when no document exists, so a later SaveCountData is dated this
            // day.
            DocumentDate = date;

            // The invariant yyyy-MM-dd form keeps the literal independent of thread culture and
            // drops the time of day.
            DataTable dt = dbUtil.List("SELECT DocumentID, DocumentStatus FROM document WHERE ShopID=" + shopId +
                " AND DocumentTypeID=" + documentTypeId + " AND DocumentDate='" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'", conn);

            // Only the first row is read if several documents share the date.
            DocumentId = dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["DocumentID"]) : 0;
            documentStatus = dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["DocumentStatus"]) : 0;
            return DocumentId != 0;
        }

        // Saves a new document of this type dated DocumentDate, with a detail row per material; nothing where a row fails.
        public bool SaveCountData(CDBUtil dbUtil, MySqlConnection conn, int staffId, List<Material> materials)
        {
            MySqlTransaction transaction = conn.BeginTransaction();
            try
            {
                MySqlCommand cmd = new MySqlCommand("INSERT INTO document (ShopID, DocumentTypeID, DocumentDate, DocumentStatus, StaffID) " +
                    "VALUES (@shopId, @documentTypeId, @documentDate, " + DOCUMENT_STATUS_WORKING + ", @staffId)", conn, transaction);
                cmd.Parameters.AddWithValue("@shopId", shopId);
                cmd.Parameters.AddWithValue("@documentTypeId", documentTypeId);
                // .Date strips the time so the stored date matches the day-equality lookup in
                // GetWorkingStockDocument.
                cmd.Parameters.AddWithValue("@documentDate", DocumentDate.Date);
                cmd.Parameters.AddWithValue("@staffId", staffId);
                cmd.ExecuteNonQuery();

                // LastInsertedId is a long; the new id must be known before the detail rows can
                // point at it.
                DocumentId = (int)cmd.LastInsertedId;
            }
            catch (Exception ex)
            {
                // A failed header insert rolls back here and returns before the detail writer is
                // called.
                transaction.Rollback();
                RefResultText = ex.Message;
                return false;
            }

            string resultText = "";
            // Four parallel arrays built in the same order, so index i of each describes
            // materials[i].
            bool result = POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, DocumentId, shopId,
                materials.ConvertAll(m => m.MaterialId).ToArray(), materials.ConvertAll(m => m.MaterialCurrAmount).ToArray(),
                materials.ConvertAll(m => m.MaterialAmount).ToArray(), materials.ConvertAll(m => m.MaterialUnitLargeId).ToArray(), false, ref resultText);

            // The detail writer's result alone decides whether the header insert is kept.
            if (result)
                transaction.Commit();
            else
                transaction.Rollback();

            RefResultText = resultText;
            return result;
        }
    }

    public class StockCountDaily : StockCount
    {
        /// <summary>
        /// Dated DateTime.Today at construction; an instance kept past midnight keeps the earlier
        /// day unless GetWorkingStockDocument resets it.
        /// </summary>
        public StockCountDaily(MySqlConnection conn, int shopId) : base(DAILY_STOCK_COUNT_DOCUMENT, shopId, DateTime.Today)
        {
        }
    }

    public class StockCountWeekly : StockCount
    {
        public StockCountWeekly(MySqlConnection conn, int shopId) : base(WEEKLY_STOCK_COUNT_DOCUMENT, shopId, DateTime.Today)
        {
        }
    }

    public class StockCountMonthly : StockCount
    {
        // date is the month's last day, which the month's count document is dated.
        public StockCountMonthly(int shopId, DateTime date) : base(MONTHLY_STOCK_COUNT_DOCUMENT, shopId, date)
        {
        }

        // Finds this month's count document (DocumentId, 0 where none) and says whether it is approved.
        public bool CheckMonthlyDocIsApprove(CDBUtil dbUtil, MySqlConnection conn)
        {
            // The call refreshes DocumentId as well; the status is compared only when a row was
            // found, so a working document (status 1) or no document both give false.
            return GetWorkingStockDocument(dbUtil, conn, DocumentDate) && documentStatus == DOCUMENT_STATUS_APPROVE;
        }
    }
}
