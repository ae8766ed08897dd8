<%@ Application Codebehind="Global.asax.cs" Inherits="Mimerex.AssetWebService.Global" Language="C#" %>
