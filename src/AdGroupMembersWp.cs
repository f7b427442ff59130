/*
 * Renders a SharePoint web part that shows people and groups as an expandable tree, taken either
 * from the current site's membership or from an Active Directory search. OnInit builds the fixed
 * control layout, registers a stylesheet and hooks Page_Load. On the first, non-async request,
 * Page_Load fills the root nodes according to the Opcije setting. Group and user nodes are created
 * with PopulateOnDemand, so their children are fetched later by TreeView1_OnTreeNodePopulate. That
 * handler chooses what to load from the suffix stored in each node's Value: "SpGroup",
 * "SecurityGroup" or ";user;". Failures during the initial load collect in _errors, which
 * Page_Load shows in lblErrors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Web.Hosting;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using AdGroupMembersWebPart.Classes.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace AdGroupMembersWebPart.WebParts.AdGroupMembersWebPart
{
    /// <summary>
    /// Keeps the web part out of the designer toolbox. Its shared personalizable properties are the
    /// settings, and IWebEditable lets it supply its own editor part for them.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class AdGroupMembersWp : WebPart, IWebEditable
    {
        /// <summary>
        /// Collects error text during one request. Page_Load clears it before loading and shows it,
        /// HTML-encoded, only on a first request when ShowErrors is set.
        /// </summary>
        private string _errors = "";

        /// <summary>
        /// Each of these control fields is assigned by a Build helper during OnInit. They stay null
        /// until then, so Page_Load and the click handlers depend on OnInit having run first.
        /// </summary>
        protected Button groupMembersButtonExpandAll;
        protected Button groupMembersButtonCollapseAll;
        protected Label lblExecTime;
        protected Label lblNumberOfObjects;
        protected TreeView TreeView1;
        protected Label lblErrors;

        /// <summary>
        /// Used as the name argument of each domain PrincipalContext, so it selects the domain or
        /// server that every directory lookup goes to.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string LdapQuery { get; set; }
        /// <summary>
        /// Compared in Page_Load against two exact strings. Any other value, including null, builds
        /// no root nodes at all. It also chooses which group-member lookup the populate handler
        /// uses.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string Opcije { get; set; }
        /// <summary>
        /// A non-empty value is passed as the container of the directory context, which limits the
        /// user and group searches to that unit.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string Ou { get; set; }
        /// <summary>
        /// When false, errors are still logged but lblErrors is left empty.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowErrors { get; set; }
        [Personalizable(PersonalizationScope.Shared)]
        public bool UseCustomCssFile { get; set; }
        /// <summary>
        /// Used only when UseCustomCssFile is true and this value is not empty. Otherwise the
        /// stylesheet path is built under the site's Style library.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string CustomCssFileUrl { get; set; }
        /// <summary>
        /// When true, user nodes become expandable, and expanding one adds child nodes with the
        /// user's email and phone.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool DisplayUserDetails { get; set; }
        /// <summary>
        /// When true, user names carry presence markup, and client script and client-side
        /// population are turned off for the tree.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public bool DisplayLyncStatus { get; set; }
        /// <summary>
        /// Expected values are "UPN", "mail" or "proxyAddress". Any other value leaves the presence
        /// sip attribute empty.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        public string DisplayLyncStatusAttribute { get; set; }

        /// <summary>
        /// On Init
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Builds the child controls before the stylesheet is registered, and hooks Load so
            // that Page_Load runs later in the same request.
            InitializeControl();

            CssRegistration cssRegistration = new CssRegistration();

            if (UseCustomCssFile && !string.IsNullOrEmpty(CustomCssFileUrl))
            {
                cssRegistration.Name = CustomCssFileUrl;
            }
            else
            {
                // If the site URL has no trailing slash, one is added before the relative
                // stylesheet path. Without that, the path would be glued onto the last URL
                // segment.
                cssRegistration.Name = string.Format("{0}{1}",SPContext.Current.Site.Url.EndsWith("/") ? SPContext.Current.Site.Url : SPContext.Current.Site.Url + "/", "Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css");
            }
            // Gives the registration a fixed ID so it can be identified on the page.
            cssRegistration.ID = "groupMembersWebPartCssRegistration";
            // Makes this stylesheet load after the core SharePoint stylesheet, so its rules can
            // override the core rules.
            cssRegistration.After = "corev15.css";
            // The registration is added to the page's controls rather than to the web part's own
            // controls.
            this.Page.Controls.Add(cssRegistration);
        }

        /// <summary>
        /// Builds the controls of the web part and hooks the load event
        /// </summary>
        private void InitializeControl()
        {
            BuildControlTree();
            // Load is wired by hand because this class has no markup file to wire events
            // automatically.
            this.Load += new EventHandler(Page_Load);
        }

        /// <summary>
        /// Builds the layout of the web part
        /// </summary>
        private void BuildControlTree()
        {
            // Each AddParsedSubObject call appends one child in order. The literals and controls
            // interleave to produce nested divs whose ids and classes the stylesheet targets.
            IParserAccessor parser = this;

            parser.AddParsedSubObject(new LiteralControl("\r\n<div id=\"groupMembersWebPartWrapper\">\r\n    <div id=\"groupMembersButtonsWrapper\">\r\n        <div class=\"groupMembersButtons groupMembersExpandAll\">\r\n            "));
            parser.AddParsedSubObject(BuildExpandAllButton());
            parser.AddParsedSubObject(new LiteralControl("\r\n        </div>\r\n        <div class=\"groupMembersButtons groupMembersCollapseAll\">\r\n            "));
            parser.AddParsedSubObject(BuildCollapseAllButton());
            parser.AddParsedSubObject(new LiteralControl("\r\n        </div>\r\n    </div>\r\n    <div id=\"groupMembersTreeViewWrapper\">\r\n        "));
            // The out parameter stores the new label in the matching field, so Page_Load can set
            // its text later.
            parser.AddParsedSubObject(BuildLabel(out lblExecTime, "lblExecTime"));
            parser.AddParsedSubObject(new LiteralControl("<br />\r\n        "));
            parser.AddParsedSubObject(BuildLabel(out lblNumberOfObjects, "lblNumberOfObjects"));
            parser.AddParsedSubObject(new LiteralControl("\r\n        "));
            parser.AddParsedSubObject(BuildTreeView());
            parser.AddParsedSubObject(new LiteralControl("\r\n        "));
            parser.AddParsedSubObject(BuildLabel(out lblErrors, "lblErrors"));
            parser.AddParsedSubObject(new LiteralControl("\r\n    </div>\r\n</div>\r\n\r\n"));
        }

        /// <summary>
        /// Stores the button in its field and attaches the click handler before the button is added
        /// to the control tree.
        /// </summary>
        private Button BuildExpandAllButton()
        {
            Button button = new Button();
            groupMembersButtonExpandAll = button;
            button.ApplyStyleSheetSkin(this.Page);
            button.Text = "Expand All";
            button.ID = "groupMembersButtonExpandAll";
            button.Click += new EventHandler(groupMembersButtonExpandAll_OnClick);
            return button;
        }

        /// <summary>
        /// Built the same way as the Expand All button, but wired to the collapse handler.
        /// </summary>
        private Button BuildCollapseAllButton()
        {
            Button button = new Button();
            groupMembersButtonCollapseAll = button;
            button.ApplyStyleSheetSkin(this.Page);
            button.Text = "Collapse All";
            button.ID = "groupMembersButtonCollapseAll";
            button.Click += new EventHandler(groupMembersButtonCollapseAll_OnClick);
            return button;
        }

        /// <summary>
        /// Creates a label, assigns it to the caller's field through the out parameter, and gives
        /// it a fixed ID.
        /// </summary>
        private Label BuildLabel(out Label field, string id)
        {
            Label label = new Label();
            field = label;
            label.ApplyStyleSheetSkin(this.Page);
            label.ID = id;
            return label;
        }

        private TreeView BuildTreeView()
        {
            TreeView treeView = new TreeView();
            TreeView1 = treeView;
            treeView.ApplyStyleSheetSkin(this.Page);
            treeView.ID = "TreeView1";
            // With ExpandDepth 0, root nodes render collapsed. A node's children are fetched only
            // when the node is expanded, through TreeNodePopulate.
            treeView.ExpandDepth = 0;
            treeView.TreeNodePopulate += new TreeNodeEventHandler(TreeView1_OnTreeNodePopulate);
            return treeView;
        }

        /// <summary>
        /// On page load
        /// </summary>
        /// <param name="sender">Refference to the object that raised the event</param>
        /// <param name="e">Event arguments</param>
        private void Page_Load(object sender, EventArgs e)
        {
            // Root nodes are built only on the first request. On postbacks the TreeView restores
            // its nodes from view state, and only populate events add to them.
            if (!this.Page.IsPostBack)
            {
                // Client script and client population are switched off whenever presence markup is
                // shown. Expanding a node then goes through a full postback instead of a client
                // callback.
                TreeView1.EnableClientScript = !DisplayLyncStatus;
                TreeView1.PopulateNodesFromClient = !DisplayLyncStatus;

                // Partial-page async postbacks skip the directory load.
                if (!ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
                {
                    _errors = "";

                    // "Display site users" lists the current web's SharePoint groups and users,
                    // and resolves presence values against the LdapQuery domain.
                    if (Opcije == "Display site users")
                    {
                        // The directory context that DisplaySiteUsers opens throws when the domain
                        // can't be reached.
                        try
                        {
                            // Exceptions are caught here, so a directory failure adds a message to
                            // the error label instead of failing the page.
                            DisplaySiteUsers(TreeView1, LdapQuery);
                        }
                        catch (Exception exception)
                        {
                            Logger.ToLog(exception);
                            _errors = _errors + "Error querying Active Directory. Check your ldap filter. " + exception.Message;

                            Logger.ToLogEvent(exception, "Error");
                        }
                    }
                    else if (Opcije == "Display users and groups from specific OU")
                    {
                        // An empty Ou means the searches in DisplayGroupsFromOu cover the whole
                        // domain named by LdapQuery.
                        if (!string.IsNullOrEmpty(Ou))
                        {

                            try
                            {

                                // Directory queries run under the application pool identity rather
                                // than the signed-in user.
                                // The Ou value is passed as the container, so the searches in
                                // DisplayGroupsFromOu are limited to that unit and below.
                                using (HostingEnvironment.Impersonate())
                                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, LdapQuery, Ou))
                                {
                                    // Enabled users under the unit become root nodes first, and
                                    // security groups under it follow.
                                    DisplayGroupsFromOu(principalContext, TreeView1, LdapQuery);
                                }
                                                                          
                                
                            }
                            catch (Exception exception)
                            {
                                Logger.ToLog(exception);
                                _errors = _errors + "Error querying Active Directory. Check your ldap filter. " + exception.Message;

                                Logger.ToLogEvent(exception, "Error");
                            }
                        }
                        else
                        {
                            try
                            {
                                using (HostingEnvironment.Impersonate())
                                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, LdapQuery))
                                {
                                    // Same listing as the OU branch, but the context has no
                                    // container, so every enabled user and security group in the
                                    // domain becomes a root node.
                                    DisplayGroupsFromOu(principalContext, TreeView1, LdapQuery);
                                }
                                

                            }
                            catch (Exception exception)
                            {
                                Logger.ToLog(exception);
                                _errors = _errors + "Error querying Active Directory. Check your ldap filter. " + exception.Message;

                                Logger.ToLogEvent(exception, "Error");
                            }
                        }
                    }
                }

                // The label gets text only when errors were collected and ShowErrors is on.
                // Otherwise it renders empty.
                if (!string.IsNullOrEmpty(_errors) && ShowErrors)
                {
                    // The collected messages are HTML-encoded before they are placed inside the
                    // strong tag.
                    lblErrors.Text = string.Format("There were some errors displaying users and groups: <strong>{0}</strong>", HttpUtility.HtmlEncode(_errors));
                }
            }
        }

        /// <summary>
        /// Displays users and groups from SharePoint associated with web part
        /// </summary>
        /// <param name="treeView">TreeView control</param>
        /// <param name="ldapQuery">LDAP.Domain.com</param>
        private void DisplaySiteUsers(TreeView treeView, string ldapQuery)
        {
            // Reads the groups and users of the current web, and builds user links to the display
            // form of the root web's user information list.
            SPWeb web = SPContext.Current.Web;
            SPSite site = SPContext.Current.Site;
            string siteUrl = site.Url;
            SPList siteUserInfoList = site.RootWeb.SiteUserInfoList;
            Guid siteUserInfoListId = siteUserInfoList.ID;
            

            SPGroupCollection siteGroups = web.Groups;


            SPUserCollection siteUsers = web.Users;

            PrincipalContext principalContext;

            // Search domain user accounts for Lync Status

            using (HostingEnvironment.Impersonate())
            {
                // The directory context is opened under the app pool identity. It is used only for
                // the presence lookups of the users below.
                principalContext = new PrincipalContext(ContextType.Domain, ldapQuery);
                
                // SharePoint group nodes are added at the root before any user nodes. Their Value
                // is a new GUID followed by ";SpGroup", which the populate handler uses to
                // identify them.
                foreach (SPGroup item in siteGroups)
                {
                    // The group node links to its user display page only if the current user may
                    // view its membership. Otherwise both the URL and the target are empty.
                    CreateNewTreeNode(HttpUtility.HtmlEncode(item.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/group.png", item.CanCurrentUserViewMembership ? web.Url + "/_layouts/userdisp.aspx?id=" + item.ID : "", true, Guid.NewGuid() + ";SpGroup", true, null, item.CanCurrentUserViewMembership ? "_blank" : "", treeView);
                }

                foreach (SPUser user in siteUsers)
                {
                    // Each user has its own try block, so one failing user is logged and skipped
                    // while the loop continues.
                    try
                    {
                        if (!user.IsDomainGroup)
                        {
                            // Builds the display-form URL from the user information list ID and
                            // the user's ID in that list.
                            string userUrlInList = siteUrl + "/_layouts/listform.aspx?PageType=4&ListId=" + siteUserInfoListId + "&ID=" + user.ID;


                            // The Value ends with ";user;" plus the login name. The populate
                            // handler splits on ';' and takes that last part to look up email and
                            // phone.
                            CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.LoginName, user.Name, userUrlInList), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", userUrlInList, DisplayUserDetails, Guid.NewGuid() + ";user;" + user.LoginName, DisplayUserDetails, null, "_blank", treeView);
                        }

                        if (user.IsDomainGroup)
                        {
                            // Domain groups added to the site become expandable "SecurityGroup"
                            // nodes. Expanding one later resolves its members in Active Directory.
                            CreateNewTreeNode(HttpUtility.HtmlEncode(user.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/Domaingroup.png", siteUrl + "/_layouts/listform.aspx?PageType=4&ListId=" + siteUserInfoListId + "&ID=" + user.ID, true, Guid.NewGuid() + ";SecurityGroup", true, null, "_blank", treeView);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.ToLog(exception);
                        _errors += exception.Message;
                        Logger.ToLogEvent(exception, "Error");
                    }
                }

                // Disposed after every user has been processed, because
                // GetLyncStatusAttributeValue uses the context throughout the loop.
                principalContext.Dispose();
            }
        }


        /// <summary>
        /// Returns Lync status attribute to display behind users name
        /// </summary>
        /// <param name="principalContext">PrincipalContext object</param>
        /// <param name="userSamAccountName">Users login name</param>
        /// <param name="userName">Users name to be displayed</param>
        /// <param name="userInfoUrl">Users info page</param>
        /// <returns>Returns users display name with span and span image for Lync status</returns>
        private string GetLyncStatusAttributeValue(PrincipalContext principalContext, string userSamAccountName, string userName, string userInfoUrl)
        {
            // Returns either the plain HTML-encoded name or the presence markup around it. Every
            // path returns encoded text for the name.
            string userNameWithLyncSpanImage = "";

            if (DisplayLyncStatus)
            {

                try
                {
                    // Looks up the directory user by the given login as a SAM account name. A null
                    // result still produces the markup, but with an empty sip value.
                    UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userSamAccountName);

                    string displayLyncValue = "";

                    // Display lync status next to a display name
                    #region DisplayLync

                    switch (DisplayLyncStatusAttribute)
                    {
                        case ("UPN"):
                            if (userPrincipal != null) displayLyncValue = userPrincipal.UserPrincipalName;
                            break;
                        case ("mail"):
                            if (userPrincipal != null) displayLyncValue = userPrincipal.EmailAddress;
                            break;
                        case ("proxyAddress"):
                            if (userPrincipal != null)
                            {
                                PropertyCollection props = ((DirectoryEntry)userPrincipal.GetUnderlyingObject()).Properties;
                                // Walks the user's proxyAddresses and keeps the last entry that
                                // starts with lowercase "sip:". Example: with "SMTP:a@x" and
                                // "sip:a@x", the value becomes "sip:a@x". With no match, it stays
                                // empty.
                                foreach (Object address in props["proxyAddresses"])
                                {
                                    if (address.ToString().StartsWith("sip:"))
                                    {
                                        displayLyncValue = address.ToString();
                                    }
                                }
                            }

                            break;
                    }

                    // The markup starts with a closing anchor tag and ends with a new anchor to
                    // the user's info page, or "#" when there is none. A new GUID gives each
                    // presence image a distinct id.
                    userNameWithLyncSpanImage = string.Format("</a><span class='ms-imnSpan'>\r\n                                                            <a href='#' onclick='IMNImageOnClick(event);return false;' class='ms-imnlink ms-spimn-presenceLink' >\r\n                                                                <span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'>\r\n                                                                    <img name='imnmark' title='' showofflinepawn='1' class='ms-spimn-img ms-spimn-presence-disconnected-10x10x32' src='/_layouts/15/images/spimn.png?rev=23' alt='User Presence' sip='{0}' id='imn_{1},type=smtp' />\r\n                                                                </span>\r\n                                                            </a>\r\n                                                    </span><a href='{2}'>{3}</a>",
                        HttpUtility.HtmlEncode(displayLyncValue), Guid.NewGuid(), string.IsNullOrEmpty(userInfoUrl) ? "#" : HttpUtility.HtmlEncode(userInfoUrl), HttpUtility.HtmlEncode(userName));

                    #endregion

                }
                catch (Exception exception)
                {
                    // Any lookup failure falls back to the encoded plain name, so the node is
                    // still created.
                    Logger.ToLog(exception);
                    _errors += exception.Message;
                    userNameWithLyncSpanImage = HttpUtility.HtmlEncode(userName);
                }
            }
            else
            {
                // With presence turned off, no directory lookup is made and only the encoded name
                // is returned.
                userNameWithLyncSpanImage = HttpUtility.HtmlEncode(userName);
            }

            return userNameWithLyncSpanImage;
        }

        /// <summary>
        /// Tree view populat on demand event handler
        /// <remarks>
        /// Invokes functions depending on the node values
        /// Displays SharePoint groups
        /// Displays SharePoint users
        /// Displays security groups
        /// Displays additional information about user (email and phone)
        /// </remarks>
        /// </summary>
        /// <param name="sender">Reference to the object that raised the event</param>
        /// <param name="e">Event arguments</param>
        protected void TreeView1_OnTreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            // The whole handler runs under the app pool identity, so the SharePoint and directory
            // reads below use that account.
            using (HostingEnvironment.Impersonate())
            {

                // Get site and web information
                SPSite site = SPContext.Current.Site;
                string siteUrl = site.Url;
                SPWeb web = SPContext.Current.Web;
                Guid siteUserInfoListID = site.RootWeb.SiteUserInfoList.ID;

                // e.Node is the node being expanded. Children added to it here appear under it in
                // the tree.
                TreeNode treeNode = e.Node;

                // The suffix of Value, written when the node was created, decides which kind of
                // lookup fills the node.
                if (treeNode.Value.EndsWith("SpGroup"))
                {
                    try
                    {
                        // HtmlDecode reverses the HtmlEncode applied to the group name when the
                        // node was built, which gives back the name used to look the group up.
                        GetMembersOfSharePointGroup(HttpUtility.HtmlDecode(treeNode.Text), web, treeNode, siteUserInfoListID);
                    }
                    catch (Exception exception)
                    {
                        Logger.ToLog(exception);
                    }
                }
                else if (treeNode.Value.EndsWith("SecurityGroup"))
                {
                    try
                    {
                        // Uses the configured domain. An exception here, or one that escapes the
                        // inner blocks, is only logged, and the node gets no children.
                        PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, LdapQuery);

                        // The choice follows the same option that built the root nodes. For the OU
                        // option, members are listed without SharePoint info links.
                        if (Opcije != "Display users and groups from specific OU")
                        {
                            try
                            {
                                GetMembersOfAdGroup(HttpUtility.HtmlDecode(treeNode.Text), principalContext, treeNode, siteUrl, web, siteUserInfoListID);

                            }
                            catch (Exception exception)
                            {
                                Logger.ToLog(exception);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Passes the site URL only for image paths. This lookup opens its
                                // own directory context.
                                GetGroupMembersFromSpecificOu(HttpUtility.HtmlDecode(treeNode.Text), treeNode, web.Site.Url, LdapQuery);

                            }
                            catch (Exception exception)
                            {
                                Logger.ToLog(exception);
                            }
                        }
                        principalContext.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Logger.ToLog(exception);
                    }
                }
                else if (DisplayUserDetails && treeNode.Value.Contains(";user;"))
                {
                    // This context names no domain, so it uses the domain the process belongs to
                    // rather than LdapQuery.
                    PrincipalContext principalContext = new PrincipalContext(ContextType.Domain);

                    try
                    {
                        // Example: Value "guid;user;jdoe" splits into three parts, and Last()
                        // gives "jdoe" as the SAM account name to look up.
                        string[] userValues = treeNode.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userValues.Last());

                        if (userPrincipal != null)
                        {
                            // Email and phone become leaf nodes with no URL, no value and no
                            // populate-on-demand.
                            CreateNewTreeNode(string.Format("Email: <a href='mailto:{0}'>{0}</a>", HttpUtility.HtmlEncode(userPrincipal.EmailAddress)), "", "", false, "", false, treeNode, "", null);
                            CreateNewTreeNode(string.Format("Phone: {0}", HttpUtility.HtmlEncode(userPrincipal.VoiceTelephoneNumber)), "", "", false, "", false, treeNode, "", null);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.ToLog(exception);
                    }

                    principalContext.Dispose();
                }
            }
        }

        /// <summary>
        /// Get members of SharePoint group and creates nodes
        /// </summary>
        /// <param name="groupName">Name of SharePoint group</param>
        /// <param name="web">Object representing SPWeb object</param>
        /// <param name="treeNode">Tree node that was recived from event that displayed group (usually "groups")</param>
        /// <param name="userListId">GUID of System Users list</param>
        private void GetMembersOfSharePointGroup(string groupName, SPWeb web, TreeNode treeNode, Guid userListId)
        {
            // Get instance of SharePoint group
            SPGroup spGroup = web.SiteGroups[groupName];

            // A group that resolves to null adds no children and no error.
            if (spGroup != null)
            {
                string siteUrl = web.Site.Url;

                // If the current user can't view the group's membership, the expanded node stays
                // empty.
                if (spGroup.CanCurrentUserViewMembership)
                {
                    // One try block covers the whole member loop, so the first failure stops the
                    // listing and records the message with a trailing newline.
                    try
                    {
                        // Go through all users of a Group that was passed
                        foreach (SPUser user in spGroup.Users)
                        {
                            if (!user.IsDomainGroup)
                            {
                                // A new default-domain context is opened and disposed for each
                                // user, only for that user's presence lookup.
                                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
                                {

                                    string userInfoUrl = siteUrl + "/_layouts/listform.aspx?PageType=4&ListId=" + userListId + "&ID=" + user.ID;

                                    CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.LoginName, user.Name, userInfoUrl), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", userInfoUrl,
                                        DisplayUserDetails, Guid.NewGuid() + ";user;" + user.LoginName, DisplayUserDetails, treeNode, "_blank", null);

                                }

                            }


                            // Domain groups inside a SharePoint group become expandable
                            // SecurityGroup nodes, so they can be opened in turn.
                            if (user.IsDomainGroup)
                            {
                                CreateNewTreeNode(HttpUtility.HtmlEncode(user.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/Domaingroup.png",
                                        siteUrl + "/_layouts/listform.aspx?PageType=4&ListId=" + userListId + "&ID=" + user.ID,
                                        true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "_blank", null);
                            }
                                
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.ToLog(exception);

                        _errors = _errors + exception.Message + Environment.NewLine;

                        Logger.ToLogEvent(exception, "Error");
                    }
                }
            }
        }

        /// <summary>
        /// Get members of Active Directory Security group and creates nodes
        /// </summary>
        /// <param name="groupName">Name of Security Group</param>
        /// <param name="principalContext">PrincipalContext object</param>
        /// <param name="treeNode">Tree node that was recived from event that displayed group (usually "groups")</param>
        /// <param name="siteUrl">Url to a SharePoint site</param>
        /// <param name="web">Object representing SPWeb object</param>
        /// <param name="userListId">GUID of System Users list</param>
        private void GetMembersOfAdGroup(string groupName, PrincipalContext principalContext, TreeNode treeNode, string siteUrl, SPWeb web, Guid userListId)
        {
            // SharePoint users, to check if user exists
            var spUsers = web.AllUsers;

            // Look at group
            GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, IdentityType.Name, groupName);
            // If no group with that name is found, the node stays empty.
            if (groupPrincipal != null)
            {
                try
                {
                    // Group member filter defines what kind of members will be returned
                    // false means that nested members of a group won't be returned
                    PrincipalSearchResult<Principal> principalSearchResult = groupPrincipal.GetMembers(false);



                    foreach (Principal principal in principalSearchResult)
                    {
                        // Only principals whose structural class is "user", compared without case,
                        // are treated as people. Every other member becomes an expandable
                        // SecurityGroup node.
                        if (principal.StructuralObjectClass.ToLower() == "user")
                        {
                            try
                            {
                                // UserPrincipal object represents a User object from AD
                                UserPrincipal
                                    userPrincipal = UserPrincipal.FindByIdentity(principalContext,
                                        principal.SamAccountName);

                                if (userPrincipal != null)
                                {
                                    // Construct user info URL
                                    string userInfoUrl = "";

                                    try
                                    {
                                        try
                                        {
                                            // A user with no email gets no info URL, and the node
                                            // is shown without a link.
                                            if (!string.IsNullOrEmpty(userPrincipal.EmailAddress))
                                            {
                                                string userEmail = userPrincipal.EmailAddress;

                                                // So as not to invoke User Info Page for user that doesnt exist in sharepoint
                                                if (spUsers.Cast<SPUser>().FirstOrDefault(u => string.Equals(u.Email, userEmail, StringComparison.CurrentCultureIgnoreCase)) != null)
                                                {
                                                    userInfoUrl = string.Format("{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}", siteUrl, userListId, spUsers.GetByEmail(userEmail).ID);
                                                }
                                                
                                                

                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.ToLog(exception);
                                            // Clears any partly built URL, so the node in the
                                            // finally block is created without a link.
                                            userInfoUrl = "";

                                            _errors = _errors + exception.Message + " " + userPrincipal.Name + " " + Environment.NewLine;
                                        }
                                    }
                                    finally
                                    {

                                        // The finally block adds the node whether or not the URL
                                        // lookup succeeded. The display name is used when present,
                                        // otherwise Name, and the target is "_blank" only when
                                        // there is a URL.
                                        CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, userPrincipal.SamAccountName, (string.IsNullOrEmpty(userPrincipal.DisplayName) ? userPrincipal.Name : userPrincipal.DisplayName), userInfoUrl), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", userInfoUrl,
                                               DisplayUserDetails, Guid.NewGuid() + ";user;" + userPrincipal.SamAccountName, DisplayUserDetails, treeNode, (userInfoUrl != "" ? "_blank" : ""), null);

                                        userPrincipal.Dispose();
                                    }
                                }


                            }
                            catch (Exception exception)
                            {
                                Logger.ToLog(exception);
                                _errors += exception.Message;

                                // If resolving the user fails, the node is still built from the
                                // member returned by GetMembers, without a link.
                                CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, principal.SamAccountName, (string.IsNullOrEmpty(principal.DisplayName) ? principal.Name : principal.DisplayName), ""), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", "",
                                               DisplayUserDetails, Guid.NewGuid() + ";user;" + principal.SamAccountName, DisplayUserDetails, treeNode, "", null);
                            }
                        }
                        else
                        {
                            // Non-user members are added as SecurityGroup nodes with no link.
                            // Expanding one calls this method again for that group, so nesting is
                            // walked one level at a time.
                            CreateNewTreeNode(HttpUtility.HtmlEncode(principal.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/Domaingroup.png", "",
                                        true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "", null);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.ToLog(exception);

                    _errors = _errors + exception.Message;

                    Logger.ToLogEvent(exception, "Error");
                }

                // Disposed only when the group was found. Members are read before this point.
                groupPrincipal.Dispose();
            }
        }

        /// <summary>
        /// Generic function for creating new tree node
        /// </summary>
        /// <param name="name">Name of a tree node</param>
        /// <param name="imageUrl">Url of an image</param>
        /// <param name="navigateUrl">Url to page</param>
        /// <param name="populateOnDemand">Populate node on demand (postback to server)</param>
        /// <param name="value">Node value</param>
        /// <param name="expand">Expand node</param>
        /// <param name="parentTreeNode">Parent TreeNode object</param>
        /// <param name="target">Node link target</param>
        /// <param name="treeView">Tree view control</param>
        private void CreateNewTreeNode(string name, string imageUrl, string navigateUrl, bool populateOnDemand, string value, bool expand, TreeNode parentTreeNode, string target, TreeView treeView)
        {
            // The text is used as given. Callers pass either encoded names or the presence markup.
            TreeNode treeNode = new TreeNode(name);
            treeNode.ImageUrl = imageUrl;
            treeNode.NavigateUrl = navigateUrl;
            treeNode.Target = target;
            treeNode.PopulateOnDemand = populateOnDemand;
            // Callers put a new GUID before each suffix, which keeps values distinct even when two
            // nodes show the same name.
            treeNode.Value = value;

            if (expand)
            {
                // When expand is set, clicking the node text expands it instead of selecting it.
                treeNode.SelectAction = TreeNodeSelectAction.Expand;
            }

            // A null parent adds the node at the root of treeView. Otherwise treeView is not used,
            // and callers pass null for it.
            if (parentTreeNode == null)
            {
                
                treeView.Nodes.Add(treeNode);
            }
            else
            {
                parentTreeNode.ChildNodes.Add(treeNode);
            }
        }

        /// <summary>
        /// Displays Security Groups and users from specific OU
        /// </summary>
        /// <param name="principalContext">PrincipalContext object</param>
        /// <param name="treeView">Tree view control</param>
        /// <param name="ldapQuery">Ldap query string (Ldapserver.Domainname.com)</param>
        private void DisplayGroupsFromOu(PrincipalContext principalContext, TreeView treeView, string ldapQuery)
        {
            // Runs two query-by-example searches in the given context. The filter objects carry
            // only the properties set on them.
            SPSite site = SPContext.Current.Site;
            string siteUrl = site.Url;

            // Where to search
            UserPrincipal userPrincipal = new UserPrincipal(principalContext);
            // Setting Enabled to true makes the search return only enabled accounts. Disabled
            // users are left out.
            userPrincipal.Enabled = true;
            PrincipalSearcher principalSearcher = new PrincipalSearcher(userPrincipal);

            // Get matches
            PrincipalSearchResult<Principal> userPrincipalSearchResult = principalSearcher.FindAll();


            if (userPrincipalSearchResult != null)
            {
                foreach (UserPrincipal user in userPrincipalSearchResult)
                {
                    // These user nodes have no SharePoint link, because the search doesn't connect
                    // them to site users.
                    CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, user.SamAccountName, (string.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName), ""), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", "",
                                               DisplayUserDetails, Guid.NewGuid() + ";user;" + user.SamAccountName, DisplayUserDetails, null, "", treeView);
                }
            }

            // The first searcher and its filter are disposed before the variable is reused for the
            // group search.
            principalSearcher.Dispose();
            userPrincipal.Dispose();

            GroupPrincipal groupPrincipal = new GroupPrincipal(principalContext);
            // Restricts the second search to security groups. Distribution groups are not listed.
            groupPrincipal.IsSecurityGroup = true;
            principalSearcher = new PrincipalSearcher(groupPrincipal);

            // Get matches
            var principalSearchResult = principalSearcher.FindAll();

            if (principalSearchResult != null)
            {
                foreach (GroupPrincipal item in principalSearchResult)
                {
                    // Each group becomes an expandable SecurityGroup root node with no link, after
                    // all the user nodes.
                    CreateNewTreeNode(HttpUtility.HtmlEncode(item.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/Domaingroup.png", "",
                                true, Guid.NewGuid() + ";SecurityGroup", true, null, "", treeView);

                }
            }

            principalSearcher.Dispose();
            groupPrincipal.Dispose();
        }

        /// <summary>
        /// Get members of Active Directory Security group and creates nodes
        /// </summary>
        /// <param name="groupName">Name of Security Group</param>
        /// <param name="treeNode">Tree node that was recived from event that displayed group (usually "groups")</param>
        /// <param name="siteUrl">Url to a SharePoint site</param>
        /// <param name="ldapQuery">Ldap query string (Ldapserver.Domainname.com)</param>
        private void GetGroupMembersFromSpecificOu(string groupName, TreeNode treeNode, string siteUrl, string ldapQuery)
        {
            // Opens a context for the whole LdapQuery domain without the configured Ou. The group
            // is found by name anywhere in the domain, and its members are not limited to the
            // unit.
            using (HostingEnvironment.Impersonate())
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, ldapQuery))
            {
                // Look at group
                GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, IdentityType.Name, groupName);

                if (groupPrincipal != null)
                {
                    // Group member filter defines what kind of members will be returned
                    // false means that nested members of a group won't be returned
                    PrincipalSearchResult<Principal> principalSearchResult = groupPrincipal.GetMembers(false);

                    // Walks only the direct members, the same way GetMembersOfAdGroup does, but
                    // without info links or a per-member try block.
                    foreach (Principal principal in principalSearchResult)
                    {
                        if (principal.StructuralObjectClass.ToLower() == "user")
                        {
                            UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, principal.SamAccountName);

                            // A member that can't be resolved again by SAM account name is
                            // skipped, and no node is added for it.
                            if (userPrincipal != null)
                            {
                                CreateNewTreeNode(GetLyncStatusAttributeValue(principalContext, userPrincipal.SamAccountName, (string.IsNullOrEmpty(userPrincipal.DisplayName) ? userPrincipal.Name : userPrincipal.DisplayName), ""), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/user.png", "",
                                               DisplayUserDetails, Guid.NewGuid() + ";user;" + principal.SamAccountName, DisplayUserDetails, treeNode, "", null);

                                userPrincipal.Dispose();
                            }

                        }
                        else
                        {
                            // Nested groups become expandable nodes, and expanding one runs this
                            // method again for that group.
                            CreateNewTreeNode(HttpUtility.HtmlEncode(principal.Name), siteUrl + "/_layouts/15/images/ADGroupMembersWebPart/Domaingroup.png", "",
                                        true, Guid.NewGuid() + ";SecurityGroup", true, treeNode, "", null);
                        }
                    }

                    groupPrincipal.Dispose();
                }
            }

        }

        protected void groupMembersButtonCollapseAll_OnClick(object sender, EventArgs e)
        {
            // Acts on the nodes already in the tree, which were restored from view state on this
            // postback.
            TreeView1.CollapseAll();
        }

        protected void groupMembersButtonExpandAll_OnClick(object sender, EventArgs e)
        {
            // Expands the nodes already in the tree on this postback.
            TreeView1.ExpandAll();
        }

        #region IWebEditable Members

        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            List<EditorPart> editors = new List<EditorPart>();
            // The editor part's ID is built from this web part's ID, so it stays unique when
            // several instances are on the page.
            EditorPart editorPart = new SkupineEditor();
            editorPart.ID = ID + "_editorPart";
            editors.Add(editorPart);
            return new EditorPartCollection(editors);
        }

        object IWebEditable.WebBrowsableObject
        {
            // Returning this means the editor part reads and writes the personalizable properties
            // of this instance.
            get { return this; }
        }

        #endregion
    }
}
