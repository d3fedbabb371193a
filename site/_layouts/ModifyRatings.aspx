<%@ Page Language="C#" Inherits="Microsoft.MSIT.RatingsModification.ModifyRatings" %>
<html><head><title>Modify ratings</title></head>
<body><form runat="server">
  <input type="hidden" name="hdnSearch" value="" /><input type="hidden" name="hdnRatingRefresh" value="" />
  Comment: <asp:TextBox ID="txtCommentData" runat="server" />
  User: <asp:TextBox ID="txtUserData" runat="server" />
  <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
  <asp:DataGrid ID="dgReportData" runat="server" AllowPaging="true" PageSize="10" AutoGenerateColumns="false"
      OnPageIndexChanged="dgReportData_PageIndexChanged">
    <Columns>
      <asp:HyperLinkColumn DataTextField="RatingId" DataNavigateUrlField="RatingId" DataNavigateUrlFormatString="ProcessRating.aspx?RatingId={0}" HeaderText="Rating id" />
      <asp:BoundColumn DataField="Namespace" HeaderText="Namespace" />
      <asp:BoundColumn DataField="ItemId" HeaderText="Item" />
      <asp:BoundColumn DataField="Rating" HeaderText="Rating" />
      <asp:TemplateColumn HeaderText="Comment"><ItemTemplate><%# HttpUtility.HtmlEncode(Truncate(Convert.ToString(Eval("Comment")), 50)) %></ItemTemplate></asp:TemplateColumn>
      <asp:BoundColumn DataField="Created" HeaderText="Created" />
    </Columns>
  </asp:DataGrid>
</form></body></html>
