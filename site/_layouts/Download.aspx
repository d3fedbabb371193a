<%@ Page Language="C#" Inherits="Microsoft.MSIT.DownloadTracking.Download" %>
<html><head><title>Download</title></head>
<body><form runat="server"><asp:Label ID="lblError" runat="server" /></form></body></html>
