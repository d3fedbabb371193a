<%@ Page Language="C#" Inherits="Microsoft.MSIT.RatingsModification.ProcessRating" %>
<html><head><title>Process rating</title><script>function ClosePopUp(refresh) { window.close(); }</script></head>
<body><form runat="server">
  <asp:Label ID="lblUserName" runat="server" Text="User" />: <asp:Label ID="lblUserNameValue" runat="server" /><br />
  <asp:Label ID="lblUserJobRole" runat="server" Text="Job role" />: <asp:Label ID="lblUserJobRoleValue" runat="server" /><br />
  <asp:Label ID="lblRatingId" runat="server" Text="Rating id" />: <asp:Label ID="lblRatingIdValue" runat="server" /><br />
  <asp:Label ID="lblNamespace" runat="server" Text="Namespace" />: <asp:Label ID="lblNamespaceValue" runat="server" /><br />
  <asp:Label ID="lblRating" runat="server" Text="Rating" />: <asp:Label ID="lblRatingValue" runat="server" /><br />
  <asp:Label ID="lblItemID" runat="server" Text="Item" />: <asp:Label ID="lblItemIDValue" runat="server" /><br />
  <asp:Label ID="lblCreatedDate" runat="server" Text="Created" />: <asp:Label ID="lblCreatedDateValue" runat="server" /><br />
  <asp:Label ID="lblRatingComment" runat="server" Text="Comment" />: <asp:TextBox ID="txtRatingCommentValue" runat="server" TextMode="MultiLine" /><br />
  <asp:Button ID="btnSubmit" runat="server" Text="Save" OnClick="btnSubmit_Click" />
  <script><%= PopUpClosure %></script>
</form></body></html>
