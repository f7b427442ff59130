<%@ Page Language="C#" Inherits="ExampleHost.HostPage" %>
<%@ Register TagPrefix="wp" Namespace="AdGroupMembersWebPart.WebParts.AdGroupMembersWebPart" Assembly="AdGroupMembersWebPart" %>
<%-- The example host's page: the web part, as SharePoint puts it on a page, and its tool pane. --%>
<!DOCTYPE html>
<html>
<head><title>People and groups</title></head>
<body>
<form id="form1" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <a href="?edit=1">Edit web part</a>
    <asp:Panel ID="ToolPane" runat="server">
        <asp:PlaceHolder ID="EditorParts" runat="server" />
        <asp:Button ID="OK" Text="OK" OnClick="OK_Click" runat="server" />
        <asp:Button ID="Cancel" Text="Cancel" OnClick="Cancel_Click" CausesValidation="false" runat="server" />
    </asp:Panel>
    <wp:AdGroupMembersWp ID="WebPart" runat="server" Opcije="Display site users" LdapQuery="127.0.0.1:3899" DisplayUserDetails="true" />
</form>
</body>
</html>
