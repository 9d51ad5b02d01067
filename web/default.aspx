<%@ Page Language="C#" %>
<%@ Register TagPrefix="dc" Namespace="DownloadControlLibrary" Assembly="DownloadControlLibrary" %>
<html><body>
<h1><dc:AppConfigShowValue runat="server" KeyName="sitename" ConnectionString="<%$ AppSettings:DownloadControlConnectionString %>" /></h1>
<p><dc:DownloadControl runat="server" FileId="1" Text="Read me" /></p>
<p><dc:DownloadControl runat="server" FileName="files/notes.html" Text="Release notes" /></p>
</body></html>
