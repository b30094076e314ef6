-- The back office database for MariaDB: the tables that the stock count pages read and write.
-- Loading it again keeps the data.

CREATE TABLE IF NOT EXISTS languageformat (
    LangID INT NOT NULL PRIMARY KEY,
    CultureString VARCHAR(10) NOT NULL,
    QtyFormat VARCHAR(20) NOT NULL,
    MaterialQtyFormat VARCHAR(20) NOT NULL
);

INSERT IGNORE INTO languageformat VALUES
    (1, 'th-TH', '#,##0.00', '#,##0.0000'),
    (2, 'en-US', '#,##0.00', '#,##0.0000');

CREATE TABLE IF NOT EXISTS products (
    ProductID INT NOT NULL PRIMARY KEY,
    ProductCode VARCHAR(50) NOT NULL,
    ProductName VARCHAR(255) NOT NULL,
    ProductBarCode VARCHAR(50) NOT NULL DEFAULT '',
    Deleted TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS unitsmall (
    UnitSmallID INT NOT NULL PRIMARY KEY,
    UnitSmallName VARCHAR(50) NOT NULL
);

-- UnitLargeRatio large units are UnitSmallRatio small ones.
CREATE TABLE IF NOT EXISTS unitlarge (
    UnitLargeID INT NOT NULL PRIMARY KEY,
    UnitLargeName VARCHAR(50) NOT NULL,
    UnitSmallID INT NOT NULL,
    UnitLargeRatio DECIMAL(18,4) NOT NULL DEFAULT 1,
    UnitSmallRatio DECIMAL(18,4) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS materials (
    MaterialID INT NOT NULL PRIMARY KEY,
    MaterialCode VARCHAR(50) NOT NULL,
    MaterialName VARCHAR(255) NOT NULL,
    UnitSmallID INT NOT NULL,
    Deleted TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS barcodedetail (
    ProductID INT NOT NULL,
    MaterialID INT NOT NULL,
    PRIMARY KEY (ProductID, MaterialID)
);

-- The materials that a shop counts in each stock count type (1 daily, 2 weekly, 3 monthly)
-- and the unit counted in (UnitLargeID, 0 for the small unit).
CREATE TABLE IF NOT EXISTS stockcountsetting (
    ShopID INT NOT NULL,
    MaterialID INT NOT NULL,
    StockCountType INT NOT NULL,
    UnitLargeID INT NOT NULL DEFAULT 0,
    PRIMARY KEY (ShopID, MaterialID, StockCountType)
);

-- MovementInStock: 1 moves stock in, -1 out, 0 does not move it.
CREATE TABLE IF NOT EXISTS documenttype (
    DocumentTypeID INT NOT NULL PRIMARY KEY,
    DocumentTypeName VARCHAR(50) NOT NULL,
    MovementInStock INT NOT NULL DEFAULT 0
);

INSERT IGNORE INTO documenttype VALUES
    (1, 'รับวัตถุดิบ', 1),
    (2, 'เบิกวัตถุดิบ', -1),
    (3, 'นับสต๊อกรายวัน', 0),
    (4, 'นับสต๊อกรายสัปดาห์', 0),
    (5, 'นับสต๊อกรายเดือน', 0),
    (6, 'ยกยอด', 0);

-- DocumentStatus: 1 working, 2 approved.
CREATE TABLE IF NOT EXISTS document (
    DocumentID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ShopID INT NOT NULL,
    DocumentTypeID INT NOT NULL,
    DocumentDate DATE NOT NULL,
    DocumentStatus INT NOT NULL DEFAULT 1,
    StaffID INT NOT NULL DEFAULT 0
);

-- MaterialAmount: the amount moved in the small unit, or the amount counted in the unit UnitLargeID;
-- MaterialCurrAmount: a count's stock before the count.
CREATE TABLE IF NOT EXISTS docdetail (
    DocDetailID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DocumentID INT NOT NULL,
    MaterialID INT NOT NULL,
    MaterialCurrAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    MaterialAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    UnitLargeID INT NOT NULL DEFAULT 0
);

-- The shop's current business day.
CREATE TABLE IF NOT EXISTS shopoperation (
    ShopID INT NOT NULL PRIMARY KEY,
    OperationDate DATE NOT NULL
);
