// The example host: does SharePoint's part for Default.aspx and no more. It fills SPContext from
// site.xml, keeps the web part's personalizable settings, shows its editor parts as SharePoint's
// tool pane does, and fills in what Mono's System.Web leaves out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using HarmonyLib;
using Microsoft.SharePoint;

namespace ExampleHost
{
    public class HostPage : Page
    {
        /// <summary>
        /// The settings that the editor applied, kept for the server's life.
        /// </summary>
        private static readonly Dictionary<string, object> KeptSettings = new Dictionary<string, object>();

        private readonly List<EditorPart> _editorParts = new List<EditorPart>();

        static HostPage()
        {
            Harmony harmony = new Harmony("ExampleHost");
            // On SharePoint, Impersonate() reverts to the application pool's identity; here the
            // process already is that identity, and Mono throws NotImplementedException.
            harmony.Patch(AccessTools.Method(typeof(HostingEnvironment), "Impersonate", Type.EmptyTypes), new HarmonyMethod(typeof(HostPage), "ImpersonateAsProcess"));
            // Mono's WebPart.Direction throws NotImplementedException, and a rendered part reads it.
            harmony.Patch(AccessTools.PropertyGetter(typeof(WebPart), "Direction"), new HarmonyMethod(typeof(HostPage), "NoDirection"));
            SPContext.Current = LoadSite(HostingEnvironment.MapPath("~/site.xml"));
        }

        private static bool ImpersonateAsProcess(ref IDisposable __result)
        {
            __result = null;
            return false;
        }

        private static bool NoDirection(ref ContentDirection __result)
        {
            __result = ContentDirection.NotSet;
            return false;
        }

        private static SPContext LoadSite(string path)
        {
            XElement site = XElement.Load(path);
            Dictionary<string, SPUser> users = site.Elements("user").Select(user => new SPUser
            {
                ID = (int)user.Attribute("id"),
                Name = (string)user.Attribute("name"),
                LoginName = (string)user.Attribute("login"),
                Email = (string)user.Attribute("email"),
                IsDomainGroup = (bool?)user.Attribute("domainGroup") ?? false
            }).ToDictionary(user => user.LoginName);
            SPGroupCollection groups = Collect<SPGroupCollection, SPGroup>(site.Elements("group").Select(group => new SPGroup
            {
                ID = (int)group.Attribute("id"),
                Name = (string)group.Attribute("name"),
                CanCurrentUserViewMembership = (bool)group.Attribute("canViewMembership"),
                Users = Collect<SPUserCollection, SPUser>(group.Elements("member").Select(member => users[(string)member.Attribute("login")]))
            }));
            SPUserCollection siteUsers = Collect<SPUserCollection, SPUser>(users.Values);

            SPSite spSite = new SPSite { Url = (string)site.Attribute("url") };
            spSite.RootWeb = new SPWeb
            {
                Url = spSite.Url,
                Site = spSite,
                SiteUserInfoList = new SPList { ID = (Guid)site.Attribute("userInfoListId") },
                Groups = groups,
                SiteGroups = groups,
                Users = siteUsers,
                AllUsers = siteUsers
            };
            return new SPContext { Site = spSite, Web = spSite.RootWeb };
        }

        private static T Collect<T, TItem>(IEnumerable<TItem> items) where T : List<TItem>, new()
        {
            T collection = new T();
            collection.AddRange(items);
            return collection;
        }

        private WebPart WebPart
        {
            get { return (WebPart)FindControl("WebPart"); }
        }

        private IEnumerable<PropertyInfo> PersonalizableProperties
        {
            get { return WebPart.GetType().GetProperties().Where(property => property.IsDefined(typeof(PersonalizableAttribute), true)); }
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // As SharePoint's web part manager does, the kept settings are set before the part loads.
            foreach (PropertyInfo property in PersonalizableProperties.Where(property => KeptSettings.ContainsKey(property.Name)))
            {
                property.SetValue(WebPart, KeptSettings[property.Name]);
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Control toolPane = FindControl("ToolPane");
            toolPane.Visible = Request.QueryString["edit"] == "1";
            if (toolPane.Visible)
            {
                foreach (EditorPart editorPart in ((IWebEditable)WebPart).CreateEditorParts())
                {
                    // Mono has no EditorZone to hand the part its web part to edit and its zone.
                    typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editorPart, WebPart);
                    typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editorPart, toolPane);
                    FindControl("EditorParts").Controls.Add(editorPart);
                    _editorParts.Add(editorPart);
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack)
            {
                _editorParts.ForEach(editorPart => editorPart.SyncChanges());
            }
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            // Mono's tree callbacks hand TreeNodePopulate a node whose Text is its position, so the
            // tree posts back instead, as ASP.NET does for a browser without callbacks.
            TreeView tree = (TreeView)WebPart.FindControl("TreeView1");
            tree.EnableClientScript = tree.PopulateNodesFromClient = false;
        }

        protected void OK_Click(object sender, EventArgs e)
        {
            if (_editorParts.Aggregate(true, (applied, editorPart) => editorPart.ApplyChanges() && applied))
            {
                foreach (PropertyInfo property in PersonalizableProperties)
                {
                    KeptSettings[property.Name] = property.GetValue(WebPart);
                }
                Response.Redirect(Request.Path);
            }
        }

        protected void Cancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(Request.Path);
        }
    }
}
