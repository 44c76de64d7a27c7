<%@ Page Language="C#" CodeBehind="Logger.aspx.cs" Inherits="CallLog_Logger" %>
<html>
<head><title>Channel Status</title></head>
<body>
    <form id="myForm" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <asp:Timer ID="Timer1" runat="server" Interval="3000" OnTick="Timer1_Tick" />
                <asp:GridView ID="GridView1" runat="server" OnRowDataBound="GridView1_RowDataBound" />
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:UpdateProgress ID="UpdateProgress1" runat="server" AssociatedUpdatePanelID="UpdatePanel1">
            <ProgressTemplate>Refreshing...</ProgressTemplate>
        </asp:UpdateProgress>
    </form>
</body>
</html>
