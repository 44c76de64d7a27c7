<%@ Page Language="C#" CodeBehind="Default.aspx.cs" Inherits="CallLog_Default" %>
<html>
<head><title>Call Log</title></head>
<body>
    <form id="form1" runat="server">
        Start Date
        <asp:TextBox ID="txtStartDate" runat="server" />
        <asp:RequiredFieldValidator ID="reqStartDate" runat="server" ControlToValidate="txtStartDate" ErrorMessage="Enter the start date" />
        <asp:RegularExpressionValidator ID="regExValStartDate" runat="server" ControlToValidate="txtStartDate" ValidationExpression="\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}" ErrorMessage="Use dd/MM/yyyy HH:mm:ss" />
        End Date
        <asp:TextBox ID="txtEndDate" runat="server" />
        <asp:RequiredFieldValidator ID="reqEndDate" runat="server" ControlToValidate="txtEndDate" ErrorMessage="Enter the end date" />
        <asp:RegularExpressionValidator ID="regExValEndDate" runat="server" ControlToValidate="txtEndDate" ValidationExpression="\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}" ErrorMessage="Use dd/MM/yyyy HH:mm:ss" />
        <br />
        Channel From
        <asp:TextBox ID="txtChNoFrom" runat="server" />
        <asp:CompareValidator ID="CompareValidator1" runat="server" ControlToValidate="txtChNoFrom" Operator="DataTypeCheck" Type="Integer" ErrorMessage="Enter a whole number" />
        To
        <asp:TextBox ID="txtChNoTo" runat="server" />
        <asp:CompareValidator ID="CompareValidator2" runat="server" ControlToValidate="txtChNoTo" Operator="DataTypeCheck" Type="Integer" ErrorMessage="Enter a whole number" />
        <br />
        Extension From
        <asp:TextBox ID="txtExtnNoFrom" runat="server" />
        To
        <asp:TextBox ID="txtExtnNoTo" runat="server" />
        <br />
        Caller Id
        <asp:TextBox ID="txtCallerId" runat="server" />
        Called Id
        <asp:TextBox ID="txtCalledId" runat="server" />
        <br />
        <asp:Button ID="btnQuery" runat="server" Text="Query" OnClick="btnQuery_Click" />
        <asp:Button ID="btnDownload" runat="server" Text="Download" OnClick="btnDownload_Click" Visible="false" />
        <br />
        <asp:Label ID="lblResult" runat="server" />
        <asp:Panel ID="PanelGrid" runat="server" Visible="false">
            <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" OnRowDataBound="GridView1_RowDataBound">
                <Columns>
                    <asp:TemplateField>
                        <ItemTemplate><asp:CheckBox ID="chkSelect" runat="server" /></ItemTemplate>
                    </asp:TemplateField>
                    <asp:BoundField DataField="dt" HeaderText="Date and Time" />
                    <asp:BoundField DataField="c_no" HeaderText="Channel" />
                    <asp:BoundField DataField="phone_no" HeaderText="Extension" />
                    <asp:BoundField DataField="phone_name" HeaderText="Phone Name" />
                    <asp:BoundField DataField="caller_id" HeaderText="Caller Id" />
                    <asp:BoundField DataField="called_id" HeaderText="Called Id" />
                    <asp:BoundField DataField="call_type" HeaderText="Call Type" />
                    <asp:BoundField DataField="remarks" HeaderText="Remarks" />
                    <asp:TemplateField HeaderText="Recording">
                        <ItemTemplate>
                            <asp:Label ID="lblFilePath" runat="server" Text='<%# Eval("FilePath") %>' />
                            <asp:HyperLink ID="lnkFilePath" runat="server" NavigateUrl='<%# Eval("FilePath") %>' Text="Play" />
                        </ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </asp:Panel>
    </form>
</body>
</html>
