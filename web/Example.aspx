<%@ Page Language="C#" MasterPageFile="~/Site.master" Inherits="Zalratec.AspNet.Bridge.CmsPage" %>
<%@ Register TagPrefix="cms" Namespace="Zalratec.AspNet.Bridge" Assembly="Zalratec.AspNet.Bridge" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		Picked.Location = Request.QueryString["region"];
	}
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
<cms:Item runat="server" />
<cms:Region runat="server"><p>Inline <b>markup</b></p></cms:Region>
<cms:Region runat="server">PABwAD4AQgBhAHMAZQA2ADQAPAAvAHAAPgA=</cms:Region>
<cms:Region ID="Picked" runat="server"><p>Picked item</p></cms:Region>
<cms:Region runat="server"><p>Last visit: <se:clientstate key="visit" type="Session" set="earlier" /></p></cms:Region>
<cms:Region runat="server"><p>Last cookie: <se:clientstate key="seen" type="Persistent" set="yes" /></p></cms:Region>
<p>Page item: <%= Item == null ? "none" : Item.FriendlyName %></p>
<%= CmsPage.RenderSXML("<sxml><p>Rendered SXML</p></sxml>", null) %>
</asp:Content>
