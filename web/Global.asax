<%@ Application Language="C#" %>
<script runat="server">
	// Hook starts here, not from httpModules: Mono fills Modules only after the web.config modules' Init.
	public override void Init()
	{
		base.Init();
		new Zalratec.AspNet.Bridge.Hook().Init(this);
	}

	// Mono ignores App_Browsers control adapters; it uses this one, set for each request.
	void Application_BeginRequest(object sender, EventArgs e)
	{
		Request.Browser.Adapters[typeof(System.Web.UI.HtmlControls.HtmlForm)] = typeof(Zalratec.AspNet.Bridge.FormRewriterControlAdapter);
	}
</script>
