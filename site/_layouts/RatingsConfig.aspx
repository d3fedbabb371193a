<%@ Page Language="C#" Inherits="Microsoft.MSIT.RatingsCore.RatingsConfig" %>
<html><head><title>Ratings configuration</title></head>
<body><form runat="server"><h1>Ratings configuration of <%= HttpUtility.HtmlEncode(Web.Title) %></h1></form></body></html>
