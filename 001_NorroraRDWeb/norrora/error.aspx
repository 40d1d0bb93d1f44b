<%@ Page Language="C#" %>
<%
    string lang = Request.QueryString["lang"];
    string logoff = string.IsNullOrEmpty(lang) ? "/RDWeb/Pages/logoff.aspx" : "/RDWeb/Pages/" + HttpUtility.UrlEncode(lang) + "/logoff.aspx";
%>
<html>
<head>
    <title>Norrora</title>
    <meta http-equiv="X-UA-Compatible" content="IE=edge">
</head>
<body style="text-align: center; font-size: 1.5em">
    <div style="margin-top: 100px">
        Something went wrong while authenticating with Norrora Multi-Factor Authentication.
        Please contact your administrator or <a id="logoff" href="<%= HttpUtility.HtmlAttributeEncode(logoff) %>">click</a>
        to try again (you will be logged out and asked to log in again).
    </div>
    <p style="margin-top: 100px; margin-right: 200px; font-weight: bold" align="right">Error id: <span id="errorId"><%= HttpUtility.HtmlEncode(Request.QueryString["errorId"]) %></span></p>
</body>
</html>
