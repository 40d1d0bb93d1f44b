<%@ Page Language="C#" %>
<html>
<head><title>Norrora</title></head>
<body>The second factor is finished.</body>
</html>
