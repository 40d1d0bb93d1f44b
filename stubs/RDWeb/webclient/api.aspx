<%@ Page Language="C#" ContentType="application/json" %>
<%-- Stand-in for the web client's sign-in request. --%>
{"signedIn": "<%= HttpUtility.JavaScriptStringEncode(User.Identity.Name) %>"}
