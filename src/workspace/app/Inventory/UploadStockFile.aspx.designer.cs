public partial class Inventory_UploadStockFile
{
    protected global::System.Web.UI.WebControls.FileUpload FileUpload1;
    protected global::System.Web.UI.WebControls.Button BtnUpload;
    protected global::System.Web.UI.WebControls.Label Uploaded;
    protected global::System.Web.UI.WebControls.Label FileName;
    protected global::System.Web.UI.WebControls.Button ButtonConfirm;
    protected global::System.Web.UI.WebControls.Literal Literal1;
    protected global::System.Web.UI.WebControls.Label Summary;
    protected global::System.Web.UI.WebControls.Label TotalAmount;
    protected global::System.Web.UI.WebControls.Label TotalFileAmount;
    protected global::System.Web.UI.WebControls.Label LabelResult;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
}
