<%@ Control Language="C#" %>
<p>Header</p>
