/*
 * End-to-end tests drive the upload page over HTTP and then check both the served HTML and the
 * rows it wrote to MariaDB. xUnit builds a new instance per test, and its constructor reloads
 * Fixture, so every test starts from the same data; parallel runs are switched off because all
 * tests share one database. Upload fetches the page and posts a file, and Confirm re-posts that
 * preview's hidden fields with the confirm button and no file, so what the page needs between the
 * two steps travels in those fields. SavedCount reads the saved details back as a flat string, and
 * one test calls StockCardModule directly on data of its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using POSInventoryStockCardModule;
using POSMySQL.POSControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the page does, through the served page as a browser posts it, and the rules that it rests on.
// run.sh starts MariaDB and the web host and sets POS_URL.
public class UploadStockFileTests : IDisposable
{
    /// <summary>
    /// POS_URL overrides the default local address of the page.
    /// </summary>
    static readonly string PageUrl = Environment.GetEnvironmentVariable("POS_URL") ?? "http://127.0.0.1:8080/Inventory/UploadStockFile.aspx";
    /// <summary>
    /// CharSet=utf8mb4 lets the Thai names in Fixture and in the results pass through unchanged.
    /// </summary>
    static readonly string ConnectionString = "Server=localhost;Database=pos;Uid=pos;Pwd=pos;CharSet=utf8mb4";

    // Shop 1 counts M001 in packs of 12 and M002 in bottles daily, weekly and monthly; M003 (deleted) daily
    // and weekly, M004 weekly only. 24 M001 and 10 M002 came in 40 days ago; this month's carry-forward is done.
    const string Fixture =
        "DELETE FROM products; DELETE FROM barcodedetail; DELETE FROM unitsmall; DELETE FROM unitlarge; DELETE FROM materials;" +
        "DELETE FROM stockcountsetting; DELETE FROM document; DELETE FROM docdetail; DELETE FROM shopoperation;" +
        "INSERT INTO unitsmall VALUES (1, 'ขวด'); INSERT INTO unitlarge VALUES (1, 'แพ็ค', 1, 1, 12);" +
        "INSERT INTO materials VALUES (1, 'M001', 'น้ำดื่ม', 1, 0), (2, 'M002', 'น้ำส้ม', 1, 0), (3, 'M003', 'น้ำแข็ง', 1, 1), (4, 'M004', 'โซดา', 1, 0);" +
        "INSERT INTO products VALUES (1, 'P001', 'น้ำดื่ม', '8850001', 0), (2, 'P002', 'น้ำส้ม', '', 0), (3, 'P003', 'น้ำแข็ง', '8850003', 0), (4, 'P004', 'โซดา', '8850004', 0);" +
        "INSERT INTO barcodedetail VALUES (1, 1), (2, 2), (3, 3), (4, 4);" +
        "INSERT INTO stockcountsetting VALUES (1, 1, 1, 1), (1, 2, 1, 0), (1, 3, 1, 0), (1, 1, 2, 1), (1, 2, 2, 0), (1, 3, 2, 0), (1, 4, 2, 0), (1, 1, 3, 1), (1, 2, 3, 0);" +
        "INSERT INTO shopoperation VALUES (1, CURDATE());" +
        "INSERT INTO document VALUES (1, 1, 1, CURDATE() - INTERVAL 40 DAY, 2, 1), (2, 1, 6, DATE_FORMAT(CURDATE(), '%Y-%m-01'), 2, 1);" +
        "INSERT INTO docdetail (DocumentID, MaterialID, MaterialAmount) VALUES (1, 1, 24), (1, 2, 10);";

    /// <summary>
    /// Used only by the test code for fixture, Exec and SavedCount; the page opens its own
    /// connections.
    /// </summary>
    readonly MySqlConnection conn = new MySqlConnection(ConnectionString);

    public UploadStockFileTests()
    {
        conn.Open();
        // Fixture starts with DELETEs, so rows left by earlier tests, including documents the page
        // saved, are cleared first.
        Exec(Fixture);
    }

    public void Dispose()
    {
        // No rows are cleaned up here; the next test's constructor resets them.
        conn.Close();
    }

    [Fact]
    public void OpensTheUploadFormAndReportsAMissingShop()
    {
        // A fresh daily page shows the file field with confirm disabled until a file has been
        // previewed.
        string html = Get(Url(1));
        Assert.Contains("type=\"file\" name=\"FileUpload1\"", html);
        Assert.Matches("name=\"ButtonConfirm\"[^>]*disabled", html);

        // Without ShopID, the response body starts with the exception message instead of the form.
        Assert.StartsWith("Value cannot be null.", Get(PageUrl + "?StaffID=1&StaffRoleID=1&LangID=1&StockType=1"));
    }

    [Fact]
    public void PreviewsTheFileAgainstTheDailyCountWithUnknownItemsInRed()
    {
        // Each line is code,amount, and the code can be a barcode or a product code: 8850001 is
        // M001's barcode and P002 is the product code of M002, which has no barcode.
        string html = Upload(Url(1), "8850001,2\r\nP002,8\r\n9999999,1\r\n");

        // Current 2.0000 comes from the 24 bottles received 40 days ago, counted in packs of 12
        // (24 / 12 = 2), and the file says 2.
        Assert.Contains("8850001 (M001)</td><td style=\"width:45%;\">น้ำดื่ม</td><td style=\"width:10%;\" class=\"number\">2.0000</td><td style=\"width:8.2%;\" class=\"number\">2.0000", html);
        // M002 is counted in bottles, so its current amount is the 10 received, against 8 in the
        // file.
        Assert.Contains("P002 (M002)</td><td style=\"width:45%;\">น้ำส้ม</td><td style=\"width:10%;\" class=\"number\">10.0000</td><td style=\"width:8.2%;\" class=\"number\">8.0000", html);
        Assert.Matches("background:red[^<]*</td><td[^>]*><img[^>]*> 9999999</td>", html);
        // M003 is set up for daily counts but flagged deleted in materials, so it is left out.
        Assert.DoesNotContain("M003", html);
        // 12.00 = 2 + 10 current, while the file total 11.00 = 2 + 8 + 1 also includes the unknown
        // line.
        Assert.Contains("<span id=\"TotalAmount\">12.00</span>", html);
        Assert.Contains("<span id=\"TotalFileAmount\">11.00</span>", html);
        // The count in this message is the single unknown code 9999999.
        Assert.Contains("ไม่ได้ตั้งค่าการนับไว้ 1 ตัว", html);
        // Even with two known lines, this preview leaves confirm disabled.
        Assert.Matches("name=\"ButtonConfirm\"[^>]*disabled", html);

        // a file of any name is read, and not left where the web server would run it
        Assert.Contains("8850001 (M001)", Upload(Url(1), "8850001,2\n", "stock.aspx"));
        // WebClient throws on the 404, and the response carried by the exception holds the status.
        WebException notServed = Assert.Throws<WebException>(() => Get(PageUrl.Replace("UploadStockFile.aspx", "StockFile/stock.aspx")));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)notServed.Response).StatusCode);
    }

    [Fact]
    public void PreviewsAFileWithoutAnyBarcodeAndAlertsWhenNothingIsSetUp()
    {
        // Only a product code and an unknown code, so matching works without any barcode in the
        // file.
        string html = Upload(Url(1), "P002,4\n9999999,1\n");
        Assert.Contains("P002 (M002)", html);
        Assert.Matches("background:red[^<]*</td><td[^>]*><img[^>]*> 9999999</td>", html);

        // With no daily settings left, the daily preview shows the alert checked here.
        Exec("DELETE FROM stockcountsetting WHERE StockCountType=1");
        Assert.Contains("alert('ไม่พบข้อมูล", Upload(Url(1), "8850001,2\n"));
    }

    [Fact]
    public void ConfirmsTheDailyCountAndReplacesItsRowsOnTheSameDay()
    {
        string preview = Upload(Url(1), "8850001,3\nP002,8\n");
        // A second shop's upload in between must not change what the first preview confirms: the
        // saved values are 3 and 8, not 9.
        Upload(PageUrl + "?ShopID=2&StaffID=2&StaffRoleID=1&LangID=1&StockType=1", "8850001,9\n");
        string html = Confirm(preview, Url(1));
        // On success the page refreshes its opener and closes itself.
        Assert.Contains("window.opener.displayMaterial();window.close();", html);
        // Reads as type|material|current|counted|unit: M001 has 2 packs current and 3 counted in
        // unit 1, M002 has 10 and 8 in bottles.
        Assert.Equal("3|1|2.0000|3.0000|1,3|2|10.0000|8.0000|0", SavedCount(3, "CURDATE()"));

        // A second confirm the same day replaces the earlier rows instead of adding to them.
        Confirm(Upload(Url(1), "8850001,5\nP002,7\n"), Url(1));
        Assert.Equal("3|1|2.0000|5.0000|1,3|2|10.0000|7.0000|0", SavedCount(3, "CURDATE()"));
    }

    [Fact]
    public void ConfirmsTheWeeklyCount()
    {
        Confirm(Upload(Url(2), "8850001,3\nP002,8\n"), Url(2));
        // M004 is set up only for weekly counts and is absent from the file, so it is saved with 0
        // current and 0 counted.
        Assert.Equal("4|1|2.0000|3.0000|1,4|2|10.0000|8.0000|0,4|4|0.0000|0.0000|0", SavedCount(4, "CURDATE()"));
    }

    [Fact]
    public void ConfirmsTheMonthlyCountOfLastMonth()
    {
        DateTime lastMonth = DateTime.Today.AddMonths(-1);
        string url = Url(3, "&Month=" + lastMonth.Month + "&Year=" + lastMonth.Year);
        // A receipt of 5 M002 dated today falls after last month's end, so M002's current amount
        // in the monthly count stays 10.
        Exec("INSERT INTO document VALUES (3, 1, 1, CURDATE(), 2, 1); INSERT INTO docdetail (DocumentID, MaterialID, MaterialAmount) VALUES (3, 2, 5);");
        Confirm(Upload(url, "8850001,3\nP002,8\n"), url);
        // The monthly document is dated the last day of the chosen month.
        Assert.Equal("5|1|2.0000|3.0000|1,5|2|10.0000|8.0000|0", SavedCount(5, "LAST_DAY(CURDATE() - INTERVAL 1 MONTH)"));
    }

    [Fact]
    public void KeepsTheDailyCountWholeWhenItsDetailsCannotBeWritten()
    {
        // Every docdetail insert fails with the message refused, while header inserts still work.
        const string refuseDetails = "CREATE TRIGGER refuse_detail BEFORE INSERT ON docdetail FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='refused'";
        Exec(refuseDetails);
        try
        {
            Assert.Contains("alert('refused');", Confirm(Upload(Url(1), "8850001,3\nP002,8\n"), Url(1)));
            // The header was rolled back too, so no daily document is left; COUNT(*) comes back as
            // a long.
            Assert.Equal(0L, new MySqlCommand("SELECT COUNT(*) FROM document WHERE DocumentTypeID=3", conn).ExecuteScalar());

            Exec("DROP TRIGGER refuse_detail");
            // A good count is saved first, then the replacement is made to fail.
            Confirm(Upload(Url(1), "8850001,3\nP002,8\n"), Url(1));
            Exec(refuseDetails);
            Assert.Contains("alert('refused');", Confirm(Upload(Url(1), "8850001,5\nP002,7\n"), Url(1)));
            // The failed replacement leaves the earlier count's rows as they were.
            Assert.Equal("3|1|2.0000|3.0000|1,3|2|10.0000|8.0000|0", SavedCount(3, "CURDATE()"));
        }
        finally
        {
            // Fixture does not drop triggers, so this one must not outlive the test.
            Exec("DROP TRIGGER IF EXISTS refuse_detail");
        }
    }

    [Fact]
    public void RefusesADailyCountWithoutThisMonthsCarryForward()
    {
        // The preview is made while this month's carry-forward still exists.
        string preview = Upload(Url(1), "8850001,3\nP002,8\n");

        // With no carry-forward at all, confirm is refused with the first alert.
        Exec("DELETE FROM document WHERE DocumentTypeID=6");
        Assert.Contains("alert('คุณต้องทำการยกยอดของเดือนที่แล้วก่อน", Confirm(preview, Url(1)));

        // A carry-forward dated last month is not this month's, so a different alert is shown.
        Exec("INSERT INTO document (ShopID, DocumentTypeID, DocumentDate) VALUES (1, 6, CURDATE() - INTERVAL 1 MONTH)");
        Assert.Contains("alert('คุณได้ทำการยกยอดในเดือนนี้ไปแล้ว", Confirm(preview, Url(1)));
        // Neither refused confirm saved anything.
        Assert.Equal("", SavedCount(3, "CURDATE()"));
    }

    [Fact]
    public void RefusesAMonthlyCountBeforeTheMonthsLastDayOrOnceItIsApproved()
    {
        DateTime nextMonth = DateTime.Today.AddMonths(1);
        string url = Url(3, "&Month=" + nextMonth.Month + "&Year=" + nextMonth.Year);
        // Next month has not ended yet, so its count is refused.
        Assert.Contains("alert('ยังไม่ถึงวันสิ้นเดือน", Confirm(Upload(url, "8850001,3\n"), url));
        Assert.Equal("", SavedCount(5, "LAST_DAY(CURDATE() + INTERVAL 1 MONTH)"));

        DateTime lastMonth = DateTime.Today.AddMonths(-1);
        url = Url(3, "&Month=" + lastMonth.Month + "&Year=" + lastMonth.Year);
        // An approved (status 2) monthly document for last month's last day blocks a new count.
        Exec("INSERT INTO document VALUES (9, 1, 5, LAST_DAY(CURDATE() - INTERVAL 1 MONTH), 2, 1)");
        Assert.Contains("alert('คุณได้ทำการอนุมัติการนับสต๊อกรายเดือนแล้ว", Confirm(Upload(url, "8850001,3\n"), url));
        Assert.Equal("", SavedCount(5, "LAST_DAY(CURDATE() - INTERVAL 1 MONTH)"));
    }

    [Fact]
    public void StockCountViewSumsMovementsBeforeAndInsideThePeriodForTheMaterialsSetUp()
    {
        // Documents of type 1 add stock and type 2 removes it; document 6 belongs to shop 2 and
        // document 7 is a count of type 3, and neither moves shop 1's stock.
        Exec("DELETE FROM document; DELETE FROM docdetail;" +
            "INSERT INTO document VALUES (1, 1, 1, '2026-11-09', 2, 1), (2, 1, 2, '2026-11-09', 2, 1), (3, 1, 1, '2026-11-10', 2, 1)," +
            " (4, 1, 2, '2026-11-16', 2, 1), (5, 1, 1, '2026-11-17', 2, 1), (6, 2, 1, '2026-11-12', 2, 1), (7, 1, 3, '2026-11-12', 1, 1);" +
            "INSERT INTO docdetail (DocumentID, MaterialID, MaterialAmount) VALUES (1, 1, 24), (2, 1, 6), (3, 1, 12), (4, 1, 3), (5, 1, 100), (6, 1, 50), (7, 1, 70);");
        CDBUtil dbUtil = new CDBUtil();
        DataTable dtColumn = StockCardModule.StockCountColumn(dbUtil, conn);
        // Movement types come back with their signs, receipts as +1 and issues as -1.
        Assert.Equal(new[] { 1, -1 }, dtColumn.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["MovementInStock"])));

        DataTable weekly = StockCardModule.WeeklyStockCountViewDetail(dbUtil, conn, dtColumn, 1, new DateTime(2026, 11, 10), new DateTime(2026, 11, 16), 1, 1, 1, 1, "1");
        // These are the materials set up for weekly counts, with the deleted M003 left out.
        Assert.Equal("M001,M002,M004", string.Join(",", weekly.Rows.Cast<DataRow>().Select(r => r["MaterialCode"])));
        DataRow m001 = weekly.Rows[0];
        // Beginning 18 = 24 - 6 from before 10 Nov, then 12 received and 3 issued inside the
        // period, so the summary is 18 + 12 - 3 = 27. Document 5 on 17 Nov falls after the period.
        Assert.Equal(new object[] { "แพ็ค", 18m, 12m, 3m, 27m }, new[] { m001["StockCountUnitName"], m001["Begining"], m001["รับวัตถุดิบ"], m001["เบิกวัตถุดิบ"], m001["Summary"] });

        DataTable daily = StockCardModule.DailyStockCountViewDetail(dbUtil, conn, dtColumn, 1, new DateTime(2026, 11, 16), 1, 1, 1, 1, "1");
        Assert.Equal("M001,M002", string.Join(",", daily.Rows.Cast<DataRow>().Select(r => r["MaterialCode"])));
        // Before 16 Nov M001 has +24 - 6 + 12 = 30, and the issue of 3 on the 16th falls inside
        // the day.
        Assert.Equal(30m, daily.Rows[0]["Begining"]);
    }

    static string Url(int stockType, string more = "")
    {
        // The base query is always shop 1 and staff 1; more is appended as given.
        return PageUrl + "?ShopID=1&StaffID=1&StaffRoleID=1&LangID=1&StockType=" + stockType + more;
    }

    static string Get(string url)
    {
        // UTF-8 decoding keeps the Thai text comparable with the literals in the tests.
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            return client.DownloadString(url);
    }

    // Posts the form of html as a browser does: its hidden fields, the button pressed and the chosen file.
    static string Post(string url, string html, string button, string file, string fileName = "stock.txt")
    {
        // A random boundary cannot occur inside the posted content.
        string boundary = "----form" + Guid.NewGuid().ToString("N");
        StringBuilder body = new StringBuilder();
        // Picks hidden inputs only when rendered as name, id, value in that order; values are
        // HTML-decoded because the page encodes them.
        Dictionary<string, string> fields = Regex.Matches(html, "<input type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // The pressed submit button is sent as name=value, which tells the page which button
        // fired.
        fields[button] = button;
        foreach (KeyValuePair<string, string> field in fields)
            body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
        // A null file is sent as an empty filename with empty content, as a browser does when no
        // file is chosen.
        body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"FileUpload1\"; filename=\"" + (file == null ? "" : fileName) + "\"\r\n");
        body.Append("Content-Type: text/plain\r\n\r\n" + file + "\r\n--" + boundary + "--\r\n");

        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
            return client.UploadString(url, body.ToString());
        }
    }

    static string Upload(string url, string file, string fileName = "stock.txt")
    {
        // The page is fetched fresh so its hidden fields are current before the file is posted.
        return Post(url, Get(url), "BtnUpload", file, fileName);
    }

    static string Confirm(string preview, string url)
    {
        // Posts back the preview's own hidden fields, so the server sees the state from that
        // preview.
        return Post(url, preview, "ButtonConfirm", null);
    }

    void Exec(string sql)
    {
        new MySqlCommand(sql, conn).ExecuteNonQuery();
    }

    // The shop's count documents of a type dated date, one "type|material|current|counted|unit" a detail row.
    string SavedCount(int documentTypeId, string date)
    {
        // date is pasted into the SQL as an expression such as CURDATE(); rows are ordered by
        // material, and an empty string means nothing was saved.
        DataTable dt = new CDBUtil().List("SELECT CONCAT_WS('|', d.DocumentTypeID, dd.MaterialID, dd.MaterialCurrAmount, dd.MaterialAmount, dd.UnitLargeID) AS r " +
            "FROM document d INNER JOIN docdetail dd ON d.DocumentID=dd.DocumentID WHERE d.ShopID=1 AND d.DocumentTypeID=" + documentTypeId +
            " AND d.DocumentDate=" + date + " ORDER BY dd.MaterialID", conn);
        return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["r"]));
    }
}
