<%@ Page Language="C#" %>
<%-- The stand-in host's web part page: the project's web parts (Mono has no web part zones), the fields of the item named by
     ?List=&ID= (the two results parts read the item named by ?csId=&itemId= and its ratings) through the host's field iterator, and with ?edit=<web part id> the tool pane of that part. --%>
<script runat="server">
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        if (Microsoft.SharePoint.SPContext.Current.List != null && Request.QueryString["ID"] != null)
            fields.Controls.Add(new Microsoft.SharePoint.WebControls.ListFieldIterator());
        string edit = Request.QueryString["edit"];
        if (!String.IsNullOrEmpty(edit))
            toolPane.Controls.Add(new Microsoft.SharePoint.WebPartPages.ToolPane((System.Web.UI.WebControls.WebParts.WebPart)FindControl(edit)));
    }
</script>
<html><head><title>Ratings</title></head>
<body><form runat="server">
  <asp:Panel ID="zone" runat="server">
      <Ratings:ContentRatingResults ID="results" runat="server" Title="Ratings results"
          XmlWebServiceAddress="/_layouts/Service.Ratings/rateditems/{csId}/{itemId}"
          XsltForXml="&lt;xsl:stylesheet version=&quot;1.0&quot; xmlns:xsl=&quot;http://www.w3.org/1999/XSL/Transform&quot;&gt;&lt;xsl:template match=&quot;/&quot;&gt;&lt;xsl:value-of select=&quot;//averageRating&quot;/&gt;&lt;/xsl:template&gt;&lt;/xsl:stylesheet&gt;" />
      <Ratings:ContentRatingResults ID="ratings" runat="server" Title="Ratings of the item"
          XmlWebServiceAddress="/_layouts/Service.Ratings/rateditems/{csId}/{itemId}/" XsltForXml="" />
      <Ratings:ContentRatingReviewCombined ID="review" runat="server" Title="Rating and review" RateCurrentPage="true" />
      <Ratings:RoleBrokerWebPart ID="roles" runat="server" Title="Role broker" />
      <ObviDor:CBQQueryOverride ID="query" runat="server" Title="Content query" />
  </asp:Panel>
  <asp:PlaceHolder ID="fields" runat="server" />
  <asp:PlaceHolder ID="toolPane" runat="server" />
</form></body></html>
