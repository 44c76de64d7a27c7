/*
 * Searches the call_log table in the FoxPro DBF folder at ../Data by date range, channel,
 * extension, caller and called IDs, then works out the relative path of each row's MP3 recording
 * and shows the rows in a grid. btnQuery_Click builds the SQL text. DateParam, NumberParam and
 * TextParam each append a positional ODBC parameter to a shared list and return the "?" marker
 * that goes with it. The grid's row handler hides links to files that are absent.
 * btnDownload_Click zips the checked rows' files into ZippedFiles and sends the browser to that
 * zip through a startup script.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Data.Odbc;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksums; 

public class CallLog_Default : System.Web.UI.Page
{
    protected TextBox txtStartDate;
    protected RequiredFieldValidator reqStartDate;
    protected RegularExpressionValidator regExValStartDate;
    protected TextBox txtEndDate;
    protected RequiredFieldValidator reqEndDate;
    protected RegularExpressionValidator regExValEndDate;
    protected TextBox txtChNoFrom;
    protected CompareValidator CompareValidator1;
    protected TextBox txtChNoTo;
    protected CompareValidator CompareValidator2;
    protected TextBox txtExtnNoFrom;
    protected TextBox txtExtnNoTo;
    protected TextBox txtCallerId;
    protected TextBox txtCalledId;
    protected Button btnQuery;
    protected Button btnDownload;
    protected Label lblResult;
    protected GridView GridView1;
    protected Panel PanelGrid;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!Page.IsPostBack)
        {
            // On first load the range defaults to the whole of today, in the dd/MM/yyyy HH:mm:ss
            // form that DateToMDY later reorders; postbacks keep what the user typed.
            txtStartDate.Text = DateTime.Today.ToString("dd/MM/yyyy") + " 00:00:00";
            txtEndDate.Text = DateTime.Today.ToString("dd/MM/yyyy") + " 23:59:00";
        }
    }

    protected void btnQuery_Click(object sender, EventArgs e)
    {
        DateTime tmpDt;
        String strSQL = "SELECT * FROM call_log ";
        List<OdbcParameter> lstParams = new List<OdbcParameter>();

        // The condition 1=1 lets every later filter be appended the same way with " And ...",
        // whether or not any optional filter is present.
        strSQL = strSQL + "where 1=1 ";

        // Each helper appends its parameter to lstParams and returns "?", so the order of the
        // parameters always matches the order of the markers in the text, which is how ODBC binds
        // them.
        strSQL = strSQL + " And dt>=" + DateParam(txtStartDate.Text.Trim(), lstParams);        
        strSQL = strSQL + " And dt<=" + DateParam(txtEndDate.Text.Trim(), lstParams);
        
        // Channel filter: a From value alone gives an exact match and a To value alone gives an
        // upper bound. Both give an inclusive range, and neither adds nothing. For example, From 3
        // and To 7 add c_no >= ? And c_no <= ? bound to 3 and 7.
        if (txtChNoFrom.Text.Trim() != "" && txtChNoTo.Text.Trim() == "")
        {
            strSQL = strSQL + " And c_no = " + NumberParam(txtChNoFrom.Text.Trim(), lstParams);
        }

        if (txtChNoFrom.Text.Trim() == "" && txtChNoTo.Text.Trim() != "")
        {
            strSQL = strSQL + " And c_no <= " + NumberParam(txtChNoTo.Text.Trim(), lstParams);
        }

        if (txtChNoFrom.Text.Trim() != "" && txtChNoTo.Text.Trim() != "")
        {
            strSQL = strSQL + " And c_no >= " + NumberParam(txtChNoFrom.Text.Trim(), lstParams);
            strSQL = strSQL + " And c_no <= " + NumberParam(txtChNoTo.Text.Trim(), lstParams);
        }

        // Extensions follow the same three cases but are bound as text, so the bounds compare
        // character values rather than numbers.
        if (txtExtnNoFrom.Text.Trim() != "" && txtExtnNoTo.Text.Trim() == "")
        {
            strSQL = strSQL + " And phone_no=" + TextParam(txtExtnNoFrom.Text.Trim(), lstParams);
        }

        if (txtExtnNoFrom.Text.Trim() == "" && txtExtnNoTo.Text.Trim() != "")
        {
            strSQL = strSQL + " And phone_no<=" + TextParam(txtExtnNoTo.Text.Trim(), lstParams);
        }

        if (txtExtnNoFrom.Text.Trim() != "" && txtExtnNoTo.Text.Trim() != "")
        {
            strSQL = strSQL + " And phone_no>=" + TextParam(txtExtnNoFrom.Text.Trim(), lstParams);
            strSQL = strSQL + " And phone_no<=" + TextParam(txtExtnNoTo.Text.Trim(), lstParams);
        }

        if (txtCallerId.Text.Trim() != "")
        {
            strSQL = strSQL + " And caller_id=" + TextParam(txtCallerId.Text.Trim(), lstParams);
        }

        if (txtCalledId.Text.Trim() != "")
        {
            strSQL = strSQL + " And called_id=" + TextParam(txtCalledId.Text.Trim(), lstParams);
        }

        OdbcConnection dbConn = new OdbcConnection();

        // Points the Visual FoxPro driver at the Data folder one level above this page, which
        // holds the free tables.
        dbConn.ConnectionString = @"Driver={Microsoft Visual FoxPro Driver};SourceType=DBF;SourceDB=" + Server.MapPath("../Data")+ ";Exclusive=No; Collate=Machine;NULL=NO;DELETED=NO;BACKGROUNDFETCH=NO;";

        dbConn.Open();

        OdbcCommand dbCmd = dbConn.CreateCommand();
        dbCmd.CommandText = strSQL;
        foreach (OdbcParameter prm in lstParams)
        {
            dbCmd.Parameters.Add(prm);
        }
        
        DataTable dt = new DataTable();
        try
        {
            // The reader is fully loaded into dt before finally closes the connection, so the
            // table stays usable afterwards.
            dt.Load(dbCmd.ExecuteReader());
        }
        finally
        {
            dbConn.Close();
        }

        // FilePath is not a query column; the loop fills it with the recording's relative URL for
        // the grid and the download.
        DataColumn dcFilePath = new DataColumn("FilePath", typeof(System.String));
        dt.Columns.Add(dcFilePath);

        if (dt.Rows.Count > 0)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                tmpDt = Convert.ToDateTime(dt.Rows[i]["dt"].ToString());

                // Builds the stem YYYYMMDD/YYYYMMDD-hh-mm-ss-c_no with each part zero-padded. For
                // example, a call at 14:07:09 on channel 4 ends in -14-07-09-4, and extension 201
                // then adds -201.
                dt.Rows[i]["FilePath"] = tmpDt.Year.ToString() + CharSlNo(tmpDt.Month, 2) + CharSlNo(tmpDt.Day, 2);
                dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "/" + dt.Rows[i]["FilePath"];
                dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + CharSlNo(tmpDt.Hour, 2) + "-" + CharSlNo(tmpDt.Minute, 2) + "-" + CharSlNo(tmpDt.Second, 2);
                dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["c_no"].ToString();

                if (dt.Rows[i]["phone_no"].ToString().Trim() != "")
                {
                    dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["phone_no"].ToString().Trim();
                }

                // Store Original FilePath
                String tmpFilePath = dt.Rows[i]["FilePath"].ToString().Trim();

                // The candidate names are tried in order. The first is the stem plus phone_name.
                // The second adds caller_id, called_id and remarks to that. The last is the stem
                // without phone_name plus those three fields. Empty fields add no segment.
                if (dt.Rows[i]["phone_name"].ToString().Trim() != "")
                {
                    dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["phone_name"].ToString().Trim();
                }

                // Each probe maps the candidate under ../Wave with .mp3 and checks the disk. The
                // first one found stops any further appending.
                if (!File.Exists(Server.MapPath("../Wave/" + dt.Rows[i]["FilePath"].ToString().Trim() + ".mp3")))
                {
                    if (dt.Rows[i]["caller_id"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["caller_id"].ToString().Trim();
                    }

                    if (dt.Rows[i]["called_id"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["called_id"].ToString().Trim();
                    }

                    if (dt.Rows[i]["remarks"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["remarks"].ToString().Trim();
                    }
                }

                // Rebuilding from tmpFilePath drops phone_name. If this last candidate is missing
                // too, it is kept anyway, and GridView1_RowDataBound hides its link.
                if (!File.Exists(Server.MapPath("../Wave/" + dt.Rows[i]["FilePath"].ToString().Trim() + ".mp3")))
                {
                    //Restore To Original FilePath
                    dt.Rows[i]["FilePath"] = tmpFilePath;

                    if (dt.Rows[i]["caller_id"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["caller_id"].ToString().Trim();
                    }

                    if (dt.Rows[i]["called_id"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["called_id"].ToString().Trim();
                    }

                    if (dt.Rows[i]["remarks"].ToString().Trim() != "")
                    {
                        dt.Rows[i]["FilePath"] = dt.Rows[i]["FilePath"] + "-" + dt.Rows[i]["remarks"].ToString().Trim();
                    }
                }

                // Stored as a page-relative URL, so the same string serves as the link target and
                // as input to Server.MapPath in the row handler and the download.
                dt.Rows[i]["FilePath"] =  "../Wave/" + dt.Rows[i]["FilePath"].ToString().Trim() + ".mp3";
            }


            lblResult.Text = "Result(s)" ;
            PanelGrid.Visible = true;
            btnDownload.Visible = true;

            // The table lives only for this request, so the download later reads paths back from
            // the grid's rows rather than from dt.
            GridView1.DataSource = dt;
            GridView1.DataBind();
        }
        else
        {
            PanelGrid.Visible = false;

            lblResult.Text = "No Result(s) found" ;
        }
    }

    /// <summary>
    /// Swaps day and month with DateToMDY and parses the result with the invariant culture, which
    /// reads MM/dd/yyyy. For example, "05/03/yyyy 00:00:00" becomes "03/05/yyyy 00:00:00", that is
    /// 5 March. Empty input adds no parameter and returns FoxPro's empty-date literal {}.
    /// </summary>
    private string DateParam(String paramDt, List<OdbcParameter> lstParams)
    {
        if (paramDt == "")
        {
            return "{}";
        }

        OdbcParameter prm = new OdbcParameter("p" + lstParams.Count, OdbcType.DateTime);
        prm.Value = DateTime.Parse(DateToMDY(paramDt), CultureInfo.InvariantCulture);
        lstParams.Add(prm);
        return "?";
    }

    /// <summary>
    /// Converts the text with the invariant culture, so "12" becomes 12m. Text that is not a number
    /// makes Convert.ToDecimal throw before the query runs.
    /// </summary>
    private string NumberParam(String value, List<OdbcParameter> lstParams)
    {
        OdbcParameter prm = new OdbcParameter("p" + lstParams.Count, OdbcType.Numeric);
        prm.Value = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        lstParams.Add(prm);
        return "?";
    }

    /// <summary>
    /// Binds the trimmed text unchanged as VarChar, so user input never becomes part of the SQL
    /// text.
    /// </summary>
    private string TextParam(String value, List<OdbcParameter> lstParams)
    {
        OdbcParameter prm = new OdbcParameter("p" + lstParams.Count, OdbcType.VarChar);
        prm.Value = value;
        lstParams.Add(prm);
        return "?";
    }

    /// <summary>
    /// Left-pads the digits of value with zeros up to length and leaves longer values unchanged.
    /// For example, (7, 2) gives "07" and (123, 2) gives "123".
    /// </summary>
    public string CharSlNo(int value, int length)
    {
        String strValue;
        strValue = value.ToString();
        for (int i = strValue.Length; i < length; i++)
        {
            strValue = "0" + strValue;
        }
        return strValue;
    }

    /// <summary>
    /// Splits on '/' and swaps the first two parts, leaving the third part (the year plus any time)
    /// as it is. For example, "05/03/yyyy 23:59:00" gives "03/05/yyyy 23:59:00". Input with fewer
    /// than two slashes makes the indexing throw.
    /// </summary>
    public string DateToMDY(String paramDt)
    {
        if (paramDt == "")
        {
            return paramDt;
        }

        string[] tmpDt;
        string strDt;

        tmpDt = paramDt.Split('/');
        strDt = tmpDt[1] + "/" + tmpDt[0] + "/" + tmpDt[2];

        return strDt;
    }

    /// <summary>
    /// Runs for each bound data row and hides lnkFilePath when the computed MP3 is not on disk or
    /// when call_type is "M".
    /// </summary>
    protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (e.Row.RowType == DataControlRowType.DataRow)
        {
            HyperLink lnkFilePath;
            lnkFilePath = (HyperLink)e.Row.FindControl("lnkFilePath");

            String strCallType, strFilePath;
            strCallType = DataBinder.Eval(e.Row.DataItem, "call_type").ToString();
            strFilePath = DataBinder.Eval(e.Row.DataItem, "FilePath").ToString();
            if (!File.Exists(Server.MapPath(strFilePath)) || strCallType == "M")
            {
                lnkFilePath.Visible = false;
            }
        }        
    }

    protected void btnDownload_Click(object sender, EventArgs e)
    {
        CheckBox chkSelect;
        String strFilePath="", strFilePaths="";
        String strFileName;

        // The zip is named from the current local time as MMM-dd-yyyy_hh-mm-ss and created under
        // ZippedFiles beside this page.
        strFileName = String.Format("{0:MMM-dd-yyyy_hh-mm-ss}", DateTime.Now);
        ZipOutputStream zipOSPath = new ZipOutputStream(File.Create(Server.MapPath("./ZippedFiles/") + strFileName + ".zip"));

        zipOSPath.SetLevel(5); // 0 - store only to 9 - means best compression

            // Paths come from each row's lblFilePath label, and only rows that are checked and
            // whose file exists are added.
            foreach (GridViewRow gvRow in GridView1.Rows)
            {
                chkSelect = (CheckBox)gvRow.FindControl("chkSelect");
                if (chkSelect.Checked == true)
                {
                    strFilePath = ((Label)gvRow.FindControl("lblFilePath")).Text;
                    if (strFilePath != "" && File.Exists(Server.MapPath(strFilePath)))
                    {
                        strFilePaths = strFilePaths + strFilePath + ",";
                        
                        FileInfo fi = new FileInfo(Server.MapPath(strFilePath));

                        // The entry uses only the file name, so the zip is flat, without the date
                        // folders.
                        ZipEntry ze = new ZipEntry(fi.Name);

                        FileStream fs = File.OpenRead(Server.MapPath(strFilePath));
                        // Each file is read whole into memory in one Read call. Its size and
                        // modified time go on the entry before PutNextEntry.
                        byte[] buffer = new byte[Convert.ToInt32(fs.Length)];
                        fs.Read(buffer, 0, Convert.ToInt32(fs.Length));

                        ze.DateTime = fi.LastWriteTime;
                        ze.Size = fs.Length;
                        fs.Close();

                        zipOSPath.PutNextEntry(ze);

                        zipOSPath.Write(buffer, 0, buffer.Length);
                    }
                }
            }

            // Finish writes the zip's central directory, and Close releases the file so the
            // browser can fetch it.
            zipOSPath.Finish();
            zipOSPath.Close();

            String strJavascript, strJavascript1;
            // The first script defines gotoZip to navigate to the new zip. The second makes it the
            // body's onload handler, so the download starts once the returned page loads.
            strJavascript = "<script language=javascript>function gotoZip() {document.location.href = 'ZippedFiles/" + strFileName + ".zip';}</script>";
            strJavascript1 = "<script language=javascript>document.body.onload = gotoZip;</script>";
            Page.RegisterStartupScript("download1", strJavascript);
            Page.RegisterStartupScript("download2", strJavascript1);
        }
    }
