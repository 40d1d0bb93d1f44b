<%@ Page Language="C#" ContentType="application/xml" %>
<%-- Stand-in for the feed sign-in page that the feed client asks for. --%>
<feed user="<%= HttpUtility.HtmlAttributeEncode(User.Identity.Name) %>" />
