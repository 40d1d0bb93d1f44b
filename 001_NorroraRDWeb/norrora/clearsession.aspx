<%@ Page Language="C#" %>
<%-- Answered by WebClientModule: deletes the auth session of header x-norrora-session. --%>
