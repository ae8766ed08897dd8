<%@ WebService Language="C#" CodeBehind="assetwebservice.asmx.cs" Class="Mimerex.AssetWebService.assetwebservice" %>
