<%@ Page Language="C#" %>
<%-- Stand-in for RD Web Access's start page. --%>
<html>
<head><title>RD Web Access</title></head>
<body>
    <p id="signedIn">RD Web Access: signed in as <%= HttpUtility.HtmlEncode(User.Identity.Name) %></p>
    <a href="logoff.aspx">Sign out</a>
</body>
</html>
