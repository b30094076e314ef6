using System;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Data;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using InventoryStockCount;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;
using POSInventoryPOROModule;
using POSInventoryStockCardModule;

public partial class Inventory_UploadStockFile : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    public const int DAILY_STOCK = 1;
    public const int WEEKLY_STOCK = 2;
    public const int MONTHLY_STOCK = 3;
    // staging tables of one shop's staff member, kept from the upload to the confirm
    public string TMP_STOCK_FILE_BARCODE { get { return "tmp_stock_file_barcode_" + shopId + "_" + staffId; } }
    public string TMP_STOCK_FILE_CODE { get { return "tmp_stock_file_code_" + shopId + "_" + staffId; } }
    public const string TB_PRODUCTS = "products";
    public const string TB_BARCODE_DETAIL = "barcodedetail";
    /// <summary>
    /// These tables live in the database between requests. That is how ButtonConfirm_Click can see
    /// what the upload built. Each upload drops and recreates them, and the shop and staff suffix
    /// keeps two users' uploads apart.
    /// </summary>
    public string TMP_FILE { get { return "tmp_stock_file_upload_" + shopId + "_" + staffId; } }
    public string TMP_STOCK { get { return "tmp_stock_count_" + shopId + "_" + staffId; } }
    public const string COL_PRODUCT_ID = "ProductID";
    public const string COL_PRODUCT_NAME = "ProductName";
    public const string COL_MAT_ID = "material_id";
    public const string COL_MAT_BAR_CODE = "material_bar_code";
    public const string COL_MAT_NAME = "material_name";
    public const string COL_STOCK_COUNT_UNIT_NAME = "stock_count_unit_name";
    public const string COL_UNIT_SMALL_ID = "unit_small_id";
    public const string COL_UNIT_LARGE_ID = "unit_large_id";
    public const string COL_UNIT_LARGE_RATIO = "unit_large_ratio";
    public const string COL_UNIT_SMALL_RATIO = "unit_small_ratio";
    public const string COL_BEGINING = "begining";
    public const string COL_SUMM = "summary";
    public const string COL_FILE_MAT_ID = "file_material_id";
    public const string COL_FILE_MAT_BAR_CODE = "file_material_bar_code";
    public const string COL_FILE_MAT_NAME = "file_material_name";
    public const string COL_FILE_AMOUNT = "file_amount";
    public const string STOCK_DIR = "StockFile";
    
    POSMySQL.POSControl.CDBUtil dbUtil;
    MySqlConnection conn;
    FormatClass formatClass;
    UtilityFunction posUtil;
    CultureInfo culture;
    POSInventoryPOROModule.POSInventoryPOROModule posInv;

    DataTable dtColumn;
    DataTable dtStock;
    DataTable dtStockTmp;

    string filePath;

    int stockType;
    int shopId;
    int staffId;
    int staffRoleId;
    int langId;
    int month;
    int year;

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            shopId = int.Parse(Request.Params.Get("ShopID"));
            staffId = int.Parse(Request.Params.Get("StaffID"));
            staffRoleId = int.Parse(Request.Params.Get("StaffRoleID"));
            langId = int.Parse(Request.Params.Get("LangID"));

            stockType = int.Parse(Request.Params.Get("StockType"));
            
            // Month and Year default to 0 when absent. Only the monthly paths build dates from
            // them, and there a 0 makes the DateTime constructor throw.
            month = int.Parse(Request.Params.Get("Month")==null ? "0" : Request.Params.Get("Month"));
            year = int.Parse(Request.Params.Get("Year")==null ? "0" : Request.Params.Get("Year"));

            dbUtil = new POSMySQL.POSControl.CDBUtil();
            conn = dbUtil.EstablishConnection();
            posInv = new POSInventoryPOROModule.POSInventoryPOROModule(dbUtil, conn, staffId, shopId, langId);

            formatClass = new POSMySQL.POSControl.FormatClass();
            posUtil = new POSMySQL.POSControl.UtilityFunction();
            posUtil.FormatParam(ref formatClass, langId, conn);

            culture = new System.Globalization.CultureInfo(formatClass.CultureString);

            // The trailing backslash lets file names be appended directly.
            filePath = Server.MapPath(STOCK_DIR + @"\");
            
        }
        catch (Exception ex)
        {
            Response.Clear();
            Response.Write(ex.Message);
        }
    }

    protected void Page_Unload(object sender, EventArgs e)
    {
        // conn stays null when Page_Load failed before the connection was made.
        if (conn != null)
            conn.Close();

        // This removes every .txt in the folder, not only this request's upload. The upload has
        // already been copied into TMP_FILE during the same request, so the file is not needed
        // afterwards. A missing folder or a null filePath throws inside the try and is ignored.
        deleteOldUploadStockFile();
    }

    protected void Button1_Click(object sender, EventArgs e)
    {
        bool reponse = false;
        string fileName = "";
        string savedFileName = Guid.NewGuid() + ".txt"; // a name of its own, which the web server does not run

        HttpFileCollection uploadFiles = Request.Files;

        if (uploadFiles != null && uploadFiles.Count > 0)
        {
            // Only the first posted file is used. A zero-length upload leaves the page unchanged.
            HttpPostedFile file = uploadFiles[0];

            if (file.ContentLength > 0)
            {                
                createDirectory();
                
                // The client's file name is kept only for display, and the saved file uses the
                // generated name.
                fileName = Path.GetFileName(file.FileName);
                file.SaveAs(filePath + savedFileName);

                reponse = true;
            }


            if (reponse)
            {
                // The order matters. readFile fills TMP_FILE with raw barcode and amount.
                // prearedFileTmp rewrites it with material ids. getStock builds TMP_STOCK, which
                // getStockTmp joins against.
                readFile(savedFileName);
                prearedFileTmp();
                
                getStock();

                Uploaded.Visible = true;
                FileName.Text = fileName;

                // TMP_STOCK is only created when the stock query returned rows, so the join must
                // not run otherwise.
                if (dtStock.Rows.Count > 0)
                {
                    getStockTmp();
                    displayHtml();
                }
            }
        }
    }

    private void createDirectory()
    {
        if (!Directory.Exists(filePath))
        {
            Directory.CreateDirectory(filePath);
        }

    }

    private void deleteOldUploadStockFile()
    {
        try
        {
            DirectoryInfo directory = new DirectoryInfo(this.filePath);
            FileInfo[] files = directory.GetFiles("*.txt");

            foreach (FileInfo file in files)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {

                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    private void displayHtml()
    {
        bool errExist = false;
        decimal errData = 0;

        decimal sumAmount = 0;
        decimal sumFileAmount = 0;

        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < dtStockTmp.Rows.Count; i++)
        {
            DataRow dr = dtStockTmp.Rows[i];

            string style = "";
            string type = "";
            
            // Where a barcode was scanned it is shown first, with the system code in brackets. The
            // name shown prefers the system's name over the file's.
            object materialBarcode = dr[COL_FILE_MAT_BAR_CODE] == DBNull.Value ? dr[COL_MAT_BAR_CODE] : dr[COL_FILE_MAT_BAR_CODE] ;
            object materialName = dr[COL_MAT_NAME] == DBNull.Value ? dr[COL_FILE_MAT_NAME] : dr[COL_MAT_NAME];
            object currQty = dr[COL_SUMM] == DBNull.Value ? 0 : dr[COL_SUMM];
            object qty = dr[COL_FILE_AMOUNT] == DBNull.Value ? 0 : dr[COL_FILE_AMOUNT];

            sumAmount += Convert.ToDecimal(currQty);
            sumFileAmount += Convert.ToDecimal(qty);

            // A row with no material id is a scan that matched no stock row. Any such row disables
            // Confirm so unresolved items cannot be saved.
            if (dr[COL_MAT_ID] == DBNull.Value)
            {
                style = "background:red !important; color:#F5F5F5;";
                errExist = true;
                errData += 1;
            }

            if (dr[COL_FILE_MAT_BAR_CODE] != DBNull.Value)
            {
                type = "<img src=\"../images/icon/handheld-24.png\"/> ";

                if (dr[COL_MAT_BAR_CODE] != DBNull.Value)
                    materialBarcode = materialBarcode + " (" + dr[COL_MAT_BAR_CODE] + ")";
            }
            
            sb.Append("<tr>");
            sb.Append("<td style=\"width:5%;" + style + "\" class=\"number\">" + (i + 1) + "</td>");
            sb.Append("<td style=\"width:30%;\">" + type + materialBarcode + "</td>");
            sb.Append("<td style=\"width:45%;\">" + materialName + "</td>");
            sb.Append("<td style=\"width:10%;\" class=\"number\">" + Convert.ToDecimal(currQty).ToString(formatClass.MaterialQtyFormat, culture) + "</td>");
            sb.Append("<td style=\"width:8.2%;\" class=\"number\">" + Convert.ToDecimal(qty).ToString(formatClass.MaterialQtyFormat, culture) + "</td>");
            sb.Append("</tr>");
        }

        if (errExist)
        {
            ButtonConfirm.Enabled = false;
            LabelResult.Text = "พบสินค้าที่ไม่มีในระบบหรือไม่ได้ตั้งค่าการนับไว้ " + errData + " ตัว ";
        }
        else
        {
            ButtonConfirm.Enabled = true;
            LabelResult.Text = "";
        }

        Literal1.Text = sb.ToString();
        TotalAmount.Text = sumAmount.ToString(formatClass.QtyFormat, culture);
        TotalFileAmount.Text = sumFileAmount.ToString(formatClass.QtyFormat, culture);
    }

    private void readFile(string fileName)
    {
        StreamReader SR = new StreamReader(filePath + fileName);

        StringBuilder sb = new StringBuilder("insert into " + TMP_FILE);
        sb.Append("(file_material_bar_code,file_amount) values ");

        MySqlCommand cmd = new MySqlCommand();
        int paramIndex = 0;

        string str;
        string[] strArr;

        string materialBarcode;
        decimal amount;
        
        while ((str = SR.ReadLine()) != null)
        {
            try
            {
                // Each line is read as "barcode,amount", and any further fields are ignored. A
                // line with no comma or a non-numeric amount throws and is skipped without notice.
                strArr = str.Split(',');

                materialBarcode = strArr[0];
                amount = decimal.Parse(strArr[1]);

                if (materialBarcode != null && !materialBarcode.Equals(""))
                {
                    sb.Append("(");
                    sb.Append("@barcode" + paramIndex + ", ");
                    cmd.Parameters.AddWithValue("@barcode" + paramIndex, materialBarcode.Replace("'", ""));
                    // The index counts only accepted rows, so parameter names stay unique and
                    // gap-free.
                    paramIndex++;
                    sb.Append(amount);
                    sb.Append(")");

                    // A separator is only added while more input follows, so the last row gets
                    // none.
                    if (SR.Peek() > 0)
                    {
                        sb.Append(",");
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        SR.Close();

        // The table is recreated only after the whole file is read. This clears the previous
        // upload's rows. File_material_id and file_material_name stay NULL until prearedFileTmp
        // fills them.
        createFileTmp();
        
        string sqlStr = sb.ToString();

        // A trailing comma is left when the last lines of the file were skipped, because Peek had
        // already seen more input.
        if (sqlStr[sqlStr.Length - 1].ToString().Equals(","))
        {
            sqlStr = sqlStr.Remove(sqlStr.Length - 1);
        }

        cmd.CommandText = sqlStr;
        cmd.Connection = conn;
        cmd.ExecuteNonQuery();
    }

    private void preparedStockData()
    {
        StringBuilder sb = new StringBuilder("insert into " + TMP_STOCK + " values ");
        MySqlCommand cmd = new MySqlCommand();

        for (int i = 0; i < dtStock.Rows.Count; i++)
        {
            DataRow dr = dtStock.Rows[i];

            // Values are positional and must follow the column order set in createStockTmp, which
            // getStockTmp's a.* also relies on.
            sb.Append("(");
            sb.Append(dr["MaterialID"] + ",");
            sb.Append("@code" + i + ",");
            sb.Append("@name" + i + ", ");
            sb.Append("@unit" + i + ", ");
            cmd.Parameters.AddWithValue("@code" + i, dr["MaterialCode"].ToString().Replace("'", ""));
            cmd.Parameters.AddWithValue("@name" + i, dr["MaterialName"].ToString().Replace("'", ""));
            cmd.Parameters.AddWithValue("@unit" + i, dr["StockCountUnitName"].ToString().Replace("'", ""));
            sb.Append(dr["UnitLargeID"] + ", ");
            sb.Append(dr["UnitSmallID"] + ", ");
            sb.Append(dr["UnitLargeRatio"] + ", ");
            sb.Append(dr["UnitSmallRatio"] + ", ");
            sb.Append(dr["Begining"] + ", ");
            // Summary is stored already converted to the stock-count unit, unlike Begining.
            sb.Append(StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStock, i, "Summary"));
            sb.Append(")");

            if (i < dtStock.Rows.Count - 1)
            {
                sb.Append(",");
            }
            else
            {
                sb.Append(";");
            }
        }

        cmd.CommandText = sb.ToString();
        cmd.Connection = conn;
        cmd.ExecuteNonQuery();
    }

    private void getStock()
    {
        dtColumn = StockCardModule.StockCountColumn(dbUtil, conn);

        DateTime fromDate = getFromDate();
        DateTime operationDate = getOperationDate();

        // StockType must be 1, 2 or 3, otherwise dtStock is never assigned before its rows are
        // read.
        switch (stockType)
        {
            case DAILY_STOCK:
                dtStock = StockCardModule.DailyStockCountViewDetail(dbUtil, conn, dtColumn, shopId, operationDate, 1, 1, 1, 1, "1");
                break;
            case WEEKLY_STOCK:
                // The weekly range starts on the first day of the current calendar month.
                dtStock = StockCardModule.WeeklyStockCountViewDetail(dbUtil, conn, dtColumn, shopId, fromDate, operationDate, 1, 1, 1, 1, "1");
                break;
            case MONTHLY_STOCK:
                // The monthly range runs from the first to the last day of the requested month.
                // For February in a leap year DaysInMonth gives 29.
                dtStock = StockCardModule.MonthlyStockCountViewDetail(dbUtil, conn, dtColumn, shopId, new DateTime(year, month, 1), new DateTime(year, month, DateTime.DaysInMonth(year, month)), 1, 1, 1, 1, "1");
                break;
        }

        if (dtStock.Rows.Count > 0)
        {
            createStockTmp();
            preparedStockData();
        }
        else
        {
            regisClientScript("alertNotFound", "alert('ไม่พบข้อมูล กรุณาตรวจสอบการตั้งค่านับสต๊อก');");
        }
    }

    private void getStockTmp()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("select a.*, ");
        sb.Append("b.file_material_bar_code,b.file_material_name,b.file_amount");
        sb.Append(" from " + TMP_STOCK + " a ");
        sb.Append(" left join " + TMP_FILE + " b ");
        // MySQL has no FULL OUTER JOIN, so a LEFT JOIN and a RIGHT JOIN are combined with UNION.
        // Matched pairs come out of both halves and UNION keeps one copy. Stock rows with no scan
        // get NULL file columns, and scans with no stock row get a NULL material_id.
        sb.Append(" on a." + COL_MAT_ID + "=b." + COL_FILE_MAT_ID);

        sb.Append(" union ");

        sb.Append("select a.*, ");
        sb.Append("b.file_material_bar_code,b.file_material_name,b.file_amount");
        sb.Append(" from " + TMP_STOCK + " a ");
        sb.Append(" right join " + TMP_FILE + " b ");
        sb.Append(" on a." + COL_MAT_ID + "=b." + COL_FILE_MAT_ID);

        dtStockTmp = dbUtil.List(sb.ToString(), conn);
    }

    private void prepareStockFilebarcode()
    {
        // Scanned codes are matched in two passes. The first pass matches against ProductBarCode,
        // summing repeated scans of one code. Codes still unmatched are retried against
        // ProductCode, and any left after that get ProductID 0. Both passes write into
        // TMP_STOCK_FILE_BARCODE.
        DataTable dtTmpWithProduct = compareTmpfileWithProductBarcode();

        if (dtTmpWithProduct.Rows.Count > 0)
        {
            createProductBarcodeTemp();

            bool temptable = false;
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTmpCode = new StringBuilder();
            MySqlCommand cmd = new MySqlCommand();
            MySqlCommand cmdTmpCode = new MySqlCommand();
            sb.Append("INSERT INTO " + TMP_STOCK_FILE_BARCODE + " VALUES ");
            sbTmpCode.Append("INSERT INTO " + TMP_STOCK_FILE_CODE + " VALUES ");

            DataRow dr;

            //Check Temp filebarcode with product Table
            //row product != null 
            for (int i = 0; i < dtTmpWithProduct.Rows.Count; i++)
            {
                dr = dtTmpWithProduct.Rows[i];
                
                if(dr[COL_PRODUCT_ID] != DBNull.Value)
                {
                    sb.Append("(");
                    sb.Append(dr[COL_PRODUCT_ID] + ",");
                    sb.Append("@name" + i + ",");
                    sb.Append("@barcode" + i + ",");
                    cmd.Parameters.AddWithValue("@name" + i, dr[COL_PRODUCT_NAME].ToString());
                    cmd.Parameters.AddWithValue("@barcode" + i, dr[COL_FILE_MAT_BAR_CODE].ToString());
                    sb.Append(dr[COL_FILE_AMOUNT]);
                    sb.Append(")");

                    // The comma test uses the row's position in the whole result, not in this
                    // builder. So either builder can end with one stray comma, which is stripped
                    // below, but rows sent to the other builder never leave a doubled comma.
                    if (i < dtTmpWithProduct.Rows.Count - 1)
                    {
                        sb.Append(",");
                    }
                }
                else
                //row product = null
                {
                    temptable = true;

                    sbTmpCode.Append("(");
                    sbTmpCode.Append("@barcode" + i + ", ");
                    cmdTmpCode.Parameters.AddWithValue("@barcode" + i, dr[COL_FILE_MAT_BAR_CODE].ToString());
                    sbTmpCode.Append(dr[COL_FILE_AMOUNT]);
                    sbTmpCode.Append(")");

                    if (i < dtTmpWithProduct.Rows.Count - 1)
                    {
                        sbTmpCode.Append(",");
                    }
                }
            }
            //end for-loop
            string sqlStr = sb.ToString();

            if (sqlStr[sqlStr.Length - 1].ToString().Equals(","))
            {
                sqlStr = sqlStr.Remove(sqlStr.Length - 1);
            }

            cmd.CommandText = sqlStr;
            cmd.Connection = conn;
            // With no code matched in the first pass, the statement holds no rows, and each
            // matched row adds two parameters, so this check skips the empty insert.
            if (cmd.Parameters.Count > 0)
                cmd.ExecuteNonQuery();

            if (temptable)
            {
                createProductCodeTemp();

                string tmpCodeString = sbTmpCode.ToString();

                if (tmpCodeString[tmpCodeString.Length - 1].ToString().Equals(","))
                {
                    tmpCodeString = tmpCodeString.Remove(tmpCodeString.Length - 1);
                }

                cmdTmpCode.CommandText = tmpCodeString;
                cmdTmpCode.Connection = conn;
                cmdTmpCode.ExecuteNonQuery();

                StringBuilder sbString = new StringBuilder();

                sbString.Append("SELECT a.file_material_bar_code,");
                sbString.Append("a.file_amount,");
                sbString.Append("b.ProductID, ");
                sbString.Append("b.ProductName ");
                sbString.Append("FROM " + TMP_STOCK_FILE_CODE + " a ");
                sbString.Append("LEFT JOIN " + TB_PRODUCTS + " b ");
                sbString.Append("ON a.file_material_bar_code=b.ProductCode ");
                sbString.Append("AND b.Deleted=0");

                DataTable dtCode = dbUtil.List(sbString.ToString(), conn);

                sb = new StringBuilder();
                cmd = new MySqlCommand();

                sb.Append("INSERT INTO " + TMP_STOCK_FILE_BARCODE + " VALUES ");

                for (int i = 0; i < dtCode.Rows.Count; i++)
                {
                    dr = dtCode.Rows[i];

                    sb.Append("(");
                    sb.Append(dr[COL_PRODUCT_ID] == DBNull.Value ? "0," : dr[COL_PRODUCT_ID] + ",");
                    sb.Append("@name" + i + ",");
                    sb.Append("@barcode" + i + ",");
                    cmd.Parameters.AddWithValue("@name" + i, dr[COL_PRODUCT_NAME].ToString());
                    cmd.Parameters.AddWithValue("@barcode" + i, dr[COL_FILE_MAT_BAR_CODE].ToString());
                    sb.Append(dr[COL_FILE_AMOUNT]);
                    sb.Append(")");

                    if (i < dtCode.Rows.Count - 1)
                    {
                        sb.Append(",");
                    }
                }

                cmd.CommandText = sb.ToString();
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }            
        }
    }    

    private DataTable compareTmpfileWithProductBarcode()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("SELECT a.file_material_bar_code,");
        sb.Append("SUM(a.file_amount) AS file_amount,");
        sb.Append("b.ProductID,");
        sb.Append("b.ProductName ");
        sb.Append("FROM " + TMP_FILE + " a ");
        sb.Append("LEFT JOIN " + TB_PRODUCTS + " b ");
        // Grouping folds repeated scans of the same barcode into one row with the summed amount.
        sb.Append("ON a.file_material_bar_code=b.ProductBarCode ");
        sb.Append("AND b.Deleted=0 ");
        sb.Append("GROUP BY a.file_material_bar_code");

        return dbUtil.List(sb.ToString(), conn);
    }

    private DataTable compareMaterial()
    {
        // This must run first, because the select below reads the table it fills.
        prepareStockFilebarcode();

        StringBuilder sb = new StringBuilder();

        sb.Append("SELECT a.file_material_bar_code,");
        sb.Append("a.file_amount,");
        sb.Append("a.ProductID,");
        sb.Append("a.ProductName,");
        sb.Append("b.MaterialID ");
        sb.Append("FROM " + TMP_STOCK_FILE_BARCODE + " a ");
        sb.Append("LEFT JOIN " + TB_BARCODE_DETAIL + " b ");
        // A product linked to several barcodedetail rows yields one row per material. A product
        // with none yields a NULL MaterialID.
        sb.Append("ON a.ProductID=b.ProductID");

        return dbUtil.List(sb.ToString(), conn);
    }

    private void prearedFileTmp()
    {
        DataTable dt = compareMaterial();
        StringBuilder sb = new StringBuilder();

        if (dt.Rows.Count>0)
        {
            MySqlCommand cmd = new MySqlCommand();

            // TMP_FILE is emptied and refilled in one command, so its rows now carry material ids,
            // product names and summed amounts. When nothing came back, the raw rows from readFile
            // are left as they were.
            sb.Append("truncate table " + TMP_FILE + ";");
            sb.Append("insert into " + TMP_FILE + " values ");

            DataRow dr;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dr = dt.Rows[i];

                sb.Append("(");
                // An unresolved code is stored as 0 rather than NULL. It then meets no stock row
                // with a non-zero id in getStockTmp and is shown as unresolved.
                sb.Append(dr["MaterialID"] == DBNull.Value ? "0," : dr["MaterialID"] + ", ");
                sb.Append("@barcode" + i + ", ");
                sb.Append("@name" + i + ", ");
                cmd.Parameters.AddWithValue("@barcode" + i, dr[COL_FILE_MAT_BAR_CODE].ToString().Replace("'", ""));
                cmd.Parameters.AddWithValue("@name" + i, dr[COL_PRODUCT_NAME].ToString().Replace("'", ""));
                sb.Append(dr[COL_FILE_AMOUNT]);
                sb.Append(")");

                if (i < dt.Rows.Count - 1)
                {
                    sb.Append(",");
                }
            }

            cmd.CommandText = sb.ToString();
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

    }

    private void createProductCodeTemp()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("DROP TABLE IF EXISTS " + TMP_STOCK_FILE_CODE + ";");
        sb.Append("CREATE TABLE " + TMP_STOCK_FILE_CODE + "(");
        sb.Append("file_material_bar_code VARCHAR(50), ");
        sb.Append("file_amount DECIMAL(18, 4) ");
        sb.Append(");");

        MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
        cmd.ExecuteNonQuery();
    }

    private void createProductBarcodeTemp()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("DROP TABLE IF EXISTS " + TMP_STOCK_FILE_BARCODE + ";");
        sb.Append("CREATE TABLE " + TMP_STOCK_FILE_BARCODE + "(");
        sb.Append("ProductID INT(11), ");
        sb.Append("ProductName VARCHAR(255), ");
        sb.Append("file_material_bar_code VARCHAR(50), ");
        sb.Append("file_amount DECIMAL(18, 4) ");
        sb.Append(");");

        MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
        cmd.ExecuteNonQuery();
    }

    private void createStockTmp()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("drop table if exists " + TMP_STOCK + ";");
        // The column order here is what the positional inserts in preparedStockData depend on.
        sb.Append("create table " + TMP_STOCK + "(");
        sb.Append(COL_MAT_ID + " int(11) not null default 0, ");
        sb.Append(COL_MAT_BAR_CODE + " varchar(50), ");
        sb.Append(COL_MAT_NAME + " varchar(255), ");
        sb.Append(COL_STOCK_COUNT_UNIT_NAME + " varchar(50), ");
        sb.Append(COL_UNIT_LARGE_ID + " int(11) not null default 0, ");
        sb.Append(COL_UNIT_SMALL_ID + " int(11) not null default 0, ");
        sb.Append(COL_UNIT_LARGE_RATIO + " decimal(18,4), ");
        sb.Append(COL_UNIT_SMALL_RATIO + " decimal(18,4), ");
        sb.Append(COL_BEGINING + " decimal(18,4), ");
        sb.Append(COL_SUMM + " decimal(18,4));");

        MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
        cmd.ExecuteNonQuery();
    }

    private void createFileTmp()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("drop table if exists " + TMP_FILE + ";");
        sb.Append("create table " + TMP_FILE + "(");
        sb.Append(COL_FILE_MAT_ID + " int(11),");
        sb.Append(COL_FILE_MAT_BAR_CODE + " varchar(50), ");
        sb.Append(COL_FILE_MAT_NAME + " varchar(255), ");
        sb.Append(COL_FILE_AMOUNT + " decimal(18,4));");

        MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
        cmd.ExecuteNonQuery();
    }

    private DateTime getFromDate()
    {
        DateTime today = DateTime.Now;
        return new DateTime(today.Year, DateTime.Now.Month, 1);
    }

    private DateTime getOperationDate()
    {
        return posInv.Inventory_GetCurrentOperationDate(this.dbUtil, this.conn, this.shopId);
    }

    protected void ButtonConfirm_Click(object sender, EventArgs e)
    {
        // The DataTables are not kept across postbacks, so the join is rebuilt from the staging
        // tables the upload left behind for this shop and staff.
        getStockTmp();

        switch (stockType)
        {
            case DAILY_STOCK:
                saveDailyStock();
                break;
            case WEEKLY_STOCK:
                saveWeeklyStock();
                break;
            case MONTHLY_STOCK:
                saveMonthlyStock();
                break;
        }
    }

    private void saveMonthlyStock()
    {
        DateTime lastDay = new DateTime(year, month, DateTime.DaysInMonth(year, month));

        StockCountMonthly monthly = new StockCountMonthly(shopId, lastDay);
        bool isApprove = monthly.CheckMonthlyDocIsApprove(this.dbUtil, this.conn);

        // Monthly counts may only be saved on or after the month's last day, and never once the
        // document is approved.
        if (DateTime.Today >= lastDay)
        {
            if (!isApprove)
            {
                int[] materialId = null;
                decimal[] currAmount = null;
                decimal[] stockAmount = null;
                int[] unitLargeId = null;

                List<Material> lstMaterial = preparedMaterialLst(ref materialId, ref unitLargeId, ref currAmount, ref stockAmount);

                // With no document yet, a new one is created from the list. Otherwise, its details
                // are replaced through reAddDocDetail.
                if (monthly.DocumentId == 0)
                {
                    bool saveSuccess = monthly.SaveCountData(this.dbUtil, this.conn, staffId, lstMaterial);

                    if (!saveSuccess)
                    {
                        // The alert is registered before closeWindow's script, so it shows before
                        // the window closes.
                        ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + monthly.RefResultText + "');", true);
                    }

                    closeWindow();
                }
                else
                {
                    reAddDocDetail(monthly.DocumentId, materialId, currAmount, stockAmount, unitLargeId);
                    closeWindow();
                }
            }
            else
            {
                regisClientScript("alertTransferd", "alert('คุณได้ทำการอนุมัติการนับสต๊อกรายเดือนแล้ว คุณจะไม่สามารถแก้ไขข้อมูลได้');");
            }
        }
        else
        {
            regisClientScript("alertNotAllowCount", "alert('ยังไม่ถึงวันสิ้นเดือน ไม่อนุญาตให้บันทึกสต๊อก');");
        }
    }

    private void saveWeeklyStock()
    {
        StockCountWeekly weekly = new StockCountWeekly(conn, shopId);

        DateTime lastTransfer = DateTime.Now;
        DateTime operationDate = getOperationDate();
        bool checkTransfer = weekly.CheckTransferDocument(dbUtil, conn, shopId, ref lastTransfer);

        weekly.GetWorkingStockDocument(dbUtil, conn, operationDate);

            if (checkTransfer)
            {
                // Saving needs a transfer document from the same month and year as the working
                // document.
                if (lastTransfer.Month == weekly.DocumentDate.Month)
                {
                    if (lastTransfer.Year == weekly.DocumentDate.Year)
                    {
                        int[] materialId = null;
                        decimal[] currAmount = null;
                        decimal[] stockAmount = null;
                        int[] unitLargeId = null;

                        List<Material> lstMaterial = preparedMaterialLst(ref materialId, ref unitLargeId, ref currAmount, ref stockAmount);

                        if (weekly.DocumentId == 0)
                        {
                            bool saveSuccess = weekly.SaveCountData(this.dbUtil, this.conn, staffId, lstMaterial);

                            if (!saveSuccess)
                            {
                                ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + weekly.RefResultText + "');", true);
                            }

                            closeWindow();
                        }
                        else
                        {
                            
                            reAddDocDetail(weekly.DocumentId, materialId, currAmount, stockAmount, unitLargeId);


                            closeWindow();
                        }
                    }
                    else
                    {
                        regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
                    }
                }
                else
                {
                    regisClientScript("alertTransferd", "alert('คุณได้ทำการยกยอดในเดือนนี้ไปแล้ว คุณจะไม่สามารถแก้ไขข้อมูลได้');");
                }
            }
            else
            {
                regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
            }
    }

    private void saveDailyStock()
    {
        StockCountDaily daily = new StockCountDaily(conn, shopId);

        DateTime lastTransfer = DateTime.Now;
        bool checkTransfer = daily.CheckTransferDocument(dbUtil, conn, shopId, ref lastTransfer);
        daily.GetWorkingStockDocument(dbUtil, conn, getOperationDate());

            if (checkTransfer)
            {

                if (lastTransfer.Month == daily.DocumentDate.Month)
                {
                    if (lastTransfer.Year == daily.DocumentDate.Year)
                    {
                        int[] materialId = null;
                        decimal[] currAmount = null;
                        decimal[] stockAmount = null;
                        int[] unitLargeId = null;

                        List<Material> lstMaterial = preparedMaterialLst(ref materialId, ref unitLargeId, ref currAmount, ref stockAmount);

                        if (daily.DocumentId == 0)
                        {
                            bool saveSuccess = daily.SaveCountData(this.dbUtil, this.conn, staffId, lstMaterial);

                            if (!saveSuccess)
                            {
                                ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "alertSaveStock", "alert('" + daily.RefResultText + "');", true);
                            }

                            closeWindow();
                        }
                        else
                        {
                            reAddDocDetail(daily.DocumentId, materialId, currAmount, stockAmount, unitLargeId);

                            closeWindow();
                        }
                    }
                    else
                    {
                        regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
                    }
                }
                else
                {
                    regisClientScript("alertTransferd", "alert('คุณได้ทำการยกยอดในเดือนนี้ไปแล้ว คุณจะไม่สามารถแก้ไขข้อมูลได้');");
                }
            }
            else
            {
                regisClientScript("alertTransfer", "alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้');");
            }
    }

    private void reAddDocDetail(int documentId, int[] materialId, decimal[] currAmount, decimal[] stockAmount, int[] unitLargeId)
    {
        string refResult = "";
        // A failed detail write rolls the transaction back and shows the returned message.
        MySqlTransaction transaction = conn.BeginTransaction();
        bool detailResult = POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(this.dbUtil, conn, documentId, shopId, materialId, currAmount, stockAmount, unitLargeId, true,ref refResult);

        if (!detailResult)
        {
            transaction.Rollback();
            regisClientScript("alertSaveStock", "alert('" + refResult + "');");
        }
        else
        {
            transaction.Commit();
        }
    }

    private void closeWindow()
    {
        // The opening window must define displayMaterial for this script to run.
        regisClientScript("closeWindow", "window.opener.displayMaterial();window.close();");
    }

    private void regisClientScript(string key, string script)
    {
        // A key already registered on this page is ignored, so only the first script under a key
        // is kept.
        ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), key, script, true);
    }

    private List<Material> preparedMaterialLst(ref int[] materialId, ref int[] unitLargeId, ref decimal[] currAmount, ref decimal[] stockAmount)
    {
        List<Material> lstMaterial = new List<Material>();

        // The four arrays run parallel to the list and to dtStockTmp rows, with index i the same
        // item in each. A stock item never scanned is saved with amount 0.
        materialId = new int[dtStockTmp.Rows.Count];
        currAmount = new decimal[dtStockTmp.Rows.Count];
        stockAmount = new decimal[dtStockTmp.Rows.Count];
        unitLargeId = new int[dtStockTmp.Rows.Count];

        for (int i = 0; i < dtStockTmp.Rows.Count; i++)
        {
            DataRow dr = dtStockTmp.Rows[i];

            decimal currStockAmount = StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStockTmp, i, "Summary");

            Material material = new Material();
            material.MaterialId = Convert.ToInt32(dr[COL_MAT_ID] == DBNull.Value ? 0 : dr[COL_MAT_ID]);
            material.MaterialAmount = Convert.ToDecimal(dr[COL_FILE_AMOUNT] == DBNull.Value ? 0 : dr[COL_FILE_AMOUNT]);
            material.MaterialCurrAmount = currStockAmount;
            material.MaterialUnitLargeId = Convert.ToInt32(dr[COL_UNIT_LARGE_ID] == DBNull.Value ? 0 : dr[COL_UNIT_LARGE_ID]);

            lstMaterial.Add(material);

            materialId[i] = material.MaterialId;
            currAmount[i] = currStockAmount;
            stockAmount[i] = material.MaterialAmount;
            unitLargeId[i] = material.MaterialUnitLargeId;
        }

        return lstMaterial;
    }
}
