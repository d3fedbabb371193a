<%@ Page Language="C#" %>
<%-- The stand-in host's web part page: the project's web parts in a zone, the fields of the item named by
     ?List=&ID= through the host's field iterator, and with ?edit=<web part id> the tool pane of that part. --%>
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
  <asp:WebPartManager ID="manager" runat="server" />
  <asp:WebPartZone ID="zone" runat="server">
    <ZoneTemplate>
      <Ratings:ContentRatingResults ID="results" runat="server" Title="Ratings results" />
      <Ratings:ContentRatingReviewCombined ID="review" runat="server" Title="Rating and review" RateCurrentPage="true" />
      <Ratings:RoleBrokerWebPart ID="roles" runat="server" Title="Role broker" />
      <ObviDor:CBQQueryOverride ID="query" runat="server" Title="Content query" />
    </ZoneTemplate>
  </asp:WebPartZone>
  <asp:PlaceHolder ID="fields" runat="server" />
  <asp:PlaceHolder ID="toolPane" runat="server" />
</form></body></html>
