<%@ Page Language="C#" %>
<html><body>Sub page</body></html>
