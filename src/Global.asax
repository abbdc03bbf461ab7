<%@ Application Inherits="DordeVio.WebApiApplication" Language="C#" %>
