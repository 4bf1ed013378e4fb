<%@ Application Codebehind="Global.asax.cs" Inherits="RevampApi.WebApiApplication" Language="C#" %>
