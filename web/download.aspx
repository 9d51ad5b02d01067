<%@ Page Inherits="DownloadControlLibrary.Download" AutoEventWireup="false" %>
