<%@ Page Language="C#" AutoEventWireup="false" Inherits="elnotor.NotCon" %>
