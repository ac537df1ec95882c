<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="System.Security.Principal" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // Does the host's part for one TableauEmbeddedView, as SharePoint would: it signs the request in,
    // keeps the part's settings for all users of the page and shows the part's editor parts.

    /// <summary>
    /// Renders through the part's own RenderContents, since WebPart.RenderControl throws under Mono.
    /// </summary>
    private class HostedView : TableauEmbeddedView.TableauEmbeddedView.TableauEmbeddedView
    {
        public string Render()
        {
            EnsureChildControls();
            StringWriter output = new StringWriter();
            RenderContents(new HtmlTextWriter(output));
            return output.ToString();
        }
    }

    private HostedView _view = new HostedView();
    private EditorPartCollection _editorParts;

    /// <summary>
    /// The part's [Personalizable] properties, kept in application state.
    /// </summary>
    private IEnumerable<PropertyInfo> PersonalizableProperties()
    {
        foreach (PropertyInfo property in typeof(TableauEmbeddedView.TableauEmbeddedView.TableauEmbeddedView).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (property.IsDefined(typeof(PersonalizableAttribute), false))
                yield return property;
        }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        Context.User = new GenericPrincipal(new GenericIdentity(ConfigurationManager.AppSettings["SignedInUser"]), new string[0]);
        _view.ID = "View";
        _view.Page = this;
        foreach (PropertyInfo property in PersonalizableProperties())
        {
            if (Application[property.Name] != null)
                property.SetValue(_view, Application[property.Name], null);
        }

        // .NET's EditorZone sets these; Mono has no EditorZone.
        _editorParts = _view.CreateEditorParts();
        foreach (EditorPart editorPart in _editorParts)
        {
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editorPart, _view);
            typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editorPart, EditorZone);
            EditorZone.Controls.Add(editorPart);
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            foreach (EditorPart editorPart in _editorParts)
                editorPart.SyncChanges();
        }
    }

    protected void OK_Click(object sender, EventArgs e)
    {
        foreach (EditorPart editorPart in _editorParts)
            editorPart.ApplyChanges();
        foreach (PropertyInfo property in PersonalizableProperties())
            Application[property.Name] = property.GetValue(_view, null);
    }

    protected void Page_PreRender(object sender, EventArgs e)
    {
        ViewHtml.Text = _view.Render();
    }
</script>
<html>
<head><title>Tableau view</title></head>
<body>
    <form runat="server">
        <div style="height:500px"><asp:Literal ID="ViewHtml" runat="server" EnableViewState="false" /></div>
        <asp:PlaceHolder ID="EditorZone" runat="server" />
        <asp:Button ID="OK" runat="server" Text="OK" OnClick="OK_Click" />
    </form>
</body>
</html>
