<%@ Page Language="C#" AutoEventWireup="true" Inherits="Inventory_UploadStockFile" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>นำเข้าไฟล์นับสต๊อกจากเครื่องแฮนด์เฮลด์</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager runat="server" />
        <div>
            <asp:FileUpload ID="FileUpload1" runat="server" />
            <asp:Button ID="BtnUpload" runat="server" Text="อัพโหลดไฟล์" OnClick="Button1_Click" />
            <asp:Label ID="Uploaded" runat="server" Visible="false">ไฟล์ที่อัพโหลด: <asp:Label ID="FileName" runat="server" /></asp:Label>
        </div>
        <table>
            <tr>
                <th>ลำดับ</th>
                <th>บาร์โค้ด</th>
                <th>ชื่อวัตถุดิบ</th>
                <th>จำนวนในสต๊อก</th>
                <th>จำนวนที่นับได้</th>
            </tr>
            <asp:Literal ID="Literal1" runat="server" />
            <tr>
                <td colspan="3"><asp:Label ID="Summary" runat="server" Text="รวม" /></td>
                <td class="number"><asp:Label ID="TotalAmount" runat="server" /></td>
                <td class="number"><asp:Label ID="TotalFileAmount" runat="server" /></td>
            </tr>
        </table>
        <div>
            <asp:Label ID="LabelResult" runat="server" />
            <asp:Button ID="ButtonConfirm" runat="server" Text="ยืนยันการนับสต๊อก" Enabled="false" OnClick="ButtonConfirm_Click" />
        </div>
    </form>
</body>
</html>
