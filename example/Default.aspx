<%@ Page Language="C#" %>
<html><body>Default</body></html>
