<%@ Application Language="C#" %>
<script runat="server">
	// Mono ignores App_Browsers control adapters; it uses this one, set for each request.
	void Application_BeginRequest(object sender, EventArgs e)
	{
		Request.Browser.Adapters[typeof(System.Web.UI.HtmlControls.HtmlForm)] = typeof(Zalratec.AspNet.Bridge.FormRewriterControlAdapter);
	}
</script>
