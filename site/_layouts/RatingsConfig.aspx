<%@ Page Language="C#" Inherits="Microsoft.MSIT.RatingsCore.RatingsConfig" %>
<html><head><title>Ratings configuration</title></head>
<body><form runat="server"><h1>Ratings configuration of <%= HttpUtility.HtmlEncode(Web.Title) %></h1>
  Current configuration: <asp:Label ID="lblCurrentConfigurationValue" runat="server" /><br />
  Configuration: <asp:DropDownList ID="drpConfiguration" runat="server" AutoPostBack="true" /><br />
  Rater skin: <asp:DropDownList ID="drpRaterSkin" runat="server" AutoPostBack="true" /><br />
  <div class="preview"><asp:Literal ID="litSkinPreview" runat="server" /></div>
  <asp:CheckBox ID="chkEnableRatings" runat="server" Text="Ratings enabled" /><br />
  <asp:CheckBox ID="chkEnableTotalRatings" runat="server" Text="Show total ratings" /><br />
  <asp:CheckBox ID="chkEnableAverageRating" runat="server" Text="Show average rating" /><br />
  <asp:Button ID="btnSubmit" runat="server" Text="Save" OnClick="btnSubmit_Click" />
</form></body></html>
