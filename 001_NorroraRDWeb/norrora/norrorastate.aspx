<%@ Page Language="C#" %>
<%-- Answered by WebClientModule: the auth session of header x-norrora-session as JSON. --%>
