<%@ Page Language="C#" %>
<html><body>Web service help</body></html>
