<%@ Page Language="C#" %>
<%-- Stand-in for RD Web Access's sign-in page (the first factor). --%>
<script runat="server">
    string message = "";

    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod == "POST")
        {
            string user = Request.Form["DomainUserName"];
            if (FormsAuthentication.Authenticate(user, Request.Form["UserPass"]))
            {
                FormsAuthentication.RedirectFromLoginPage(user, false);
            }
            else
            {
                message = "Wrong user name or password.";
            }
        }
    }
</script>
<html>
<head><title>RD Web Access</title></head>
<body>
    <form method="post" action="">
        <p><%= message %></p>
        <label>Domain\user name <input name="DomainUserName" /></label>
        <label>Password <input name="UserPass" type="password" /></label>
        <input type="submit" value="Sign in" />
    </form>
</body>
</html>
