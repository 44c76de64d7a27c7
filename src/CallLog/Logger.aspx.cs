/*
 * Shows the current contents of the status_list table from the FoxPro folder at ../Data in a grid,
 * reloading it in Timer1_Tick. Rows whose status is "Recording Call" are coloured lime for
 * call_type "I" and yellow for any other type.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Data.Odbc;
using System.Drawing;


public class CallLog_Logger : System.Web.UI.Page
{
    protected ScriptManager ScriptManager1;
    protected GridView GridView1;
    protected UpdateProgress UpdateProgress1;
    protected UpdatePanel UpdatePanel1;
    protected System.Web.UI.Timer Timer1;
    protected HtmlForm myForm;

    protected void Timer1_Tick(object sender, EventArgs e)
    {
        // Each tick opens a new connection and loads every row before finally closes it, so the
        // grid is rebound from a fresh snapshot.
        OdbcConnection dbConn = new OdbcConnection();

        dbConn.ConnectionString = @"Driver={Microsoft Visual FoxPro Driver};SourceType=DBF;SourceDB=" + Server.MapPath("../Data") + ";Exclusive=No; Collate=Machine;NULL=NO;DELETED=NO;BACKGROUNDFETCH=NO;";

        dbConn.Open();

        OdbcCommand dbCmd = dbConn.CreateCommand();
        dbCmd.CommandText = "select * from status_list";

        DataTable dt = new DataTable();
        try
        {
            dt.Load(dbCmd.ExecuteReader());
        }
        finally
        {
            dbConn.Close();
        }

        GridView1.DataSource = dt;
        GridView1.DataBind();

    }

    /// <summary>
    /// Both fields are trimmed before comparing, so padded fixed-width values still match. Any
    /// other status keeps the default row colour.
    /// </summary>
    protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (e.Row.RowType == DataControlRowType.DataRow)
        {
            
            if(DataBinder.Eval(e.Row.DataItem, "status").ToString().Trim() == "Recording Call")
            {
                if (DataBinder.Eval(e.Row.DataItem, "call_type").ToString().Trim() == "I")
                {
                    e.Row.BackColor = Color.Lime;
                }
                else
                {
                    e.Row.BackColor = Color.Yellow;
                }
            }

        }
    }
}
