<%@ Application Inherits="GalvoZa.WebApiApplication" Language="C#" %>
