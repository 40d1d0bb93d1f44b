<%@ Page Language="C#" %>
<%-- Stand-in for RD Web Access's sign-out page. --%>
<% FormsAuthentication.SignOut(); %>
<html>
<head><title>RD Web Access</title></head>
<body><p>Signed out.</p><a href="Default.aspx">Sign in again</a></body>
</html>
