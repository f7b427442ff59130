/*
 * Drives the web part over HTTP through the example host with Browser, checking the page it
 * returns. Configure fills every editor field in the order that the editor's postbacks allow, then
 * clicks OK, which makes the host keep the settings in a static dictionary for the server's life.
 * Because those settings carry over from one test to the next, each test calls Configure before
 * its checks, so the order in which tests run does not matter. Expected links are built from Site
 * and UserItem.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AdGroupMembersWebPart.Tests
{
    /// <summary>
    /// The web part's jobs, through the example host as tests/run starts it. Each test first sets the
    /// settings it needs through the editor, as a user does.
    /// </summary>
    public class WebPartTests
    {
        /// <summary>
        /// Links that the web part renders are absolute, so the expected hrefs below start with
        /// this address.
        /// </summary>
        private const string Site = "http://127.0.0.1:8680";
        private const string Page = Site + "/Default.aspx";
        /// <summary>
        /// Posted names of the editor part's controls start with this prefix, and Browser keys its
        /// fields by these names.
        /// </summary>
        private const string Editor = "WebPart_editorPart$";
        private const string SiteUsers = "Display site users";
        private const string FromOu = "Display users and groups from specific OU";
        private const string Employees = "ou=Employees,dc=example,dc=local";
        /// <summary>
        /// The tests expect a Connect Error from every search through this server, unlike the
        /// default ldap in Configure.
        /// </summary>
        private const string NoDirectory = "127.0.0.1:3898";

        private static string UserItem(int id)
        {
            // Expected link to a user's item in the site's user list, chosen by the item's ID.
            return Site + "/_layouts/listform.aspx?PageType=4&ListId=5f2a6c1e-3b7d-4e8a-9c0f-1d2e3f4a5b6c&ID=" + id;
        }

        /// <summary>
        /// Opens the editor, sets every setting, clicks OK and returns the page that follows.
        /// </summary>
        /// <param name="lync">The presence attribute; "" turns presence on with none chosen, null off</param>
        private static Browser Configure(string option = SiteUsers, string ou = "", string ldap = "127.0.0.1:3899", bool details = true,
            string lync = null, string cssUrl = null, bool errors = false)
        {
            // The ldap box needs no postback, so Set is enough for it, and the page echoes it back
            // after each postback. Each Change with null drops the box from the form and posts
            // back, which unchecks it. The presence radio is set only after its checkbox posts
            // back, because a disabled input is not posted and Browser drops it.
            Browser editor = new Browser(Page + "?edit=1")
                .Set(Editor + "ldapID", ldap)
                .Change(Editor + "opcijeId", option)
                .Change(Editor + "cssLinkCheckBoxId", cssUrl == null ? null : "on")
                .Change(Editor + "dispalyLyncStatusCheckBoxId", lync == null ? null : "on")
                .Set(Editor + "dispalyLyncStatusRadioButtonListId", string.IsNullOrEmpty(lync) ? null : lync)
                .Set(Editor + "displayUserDatainWebPartId", details ? "on" : null)
                .Set(Editor + "errorsId", errors ? "on" : null);
            // The OU box is disabled, and so is not posted, until the option postback selects From
            // OU.
            if (option == FromOu)
            {
                editor.Set(Editor + "ouId", ou);
            }
            // The URL box is likewise enabled only by the checkbox postback above.
            if (cssUrl != null)
            {
                editor.Set(Editor + "cssLinkUrlId", cssUrl);
            }
            // On success the host redirects to the page without edit=1, so the returned Browser
            // holds the plain page. If a validator fails, there is no redirect, and the editor
            // comes back with its message.
            return editor.Click("OK", "OK");
        }

        [Fact]
        public void EditorOpensWithTheSettingsAndItsChoicesEnableOrClearTheirBoxes()
        {
            Configure(option: FromOu, ou: Employees, cssUrl: "/branding.css", lync: "mail");
            // On a fresh GET the editor parts call SyncChanges, so the fields show the settings
            // that Configure kept.
            Browser editor = new Browser(Page + "?edit=1");
            Assert.Equal(FromOu, editor.Field(Editor + "opcijeId"));
            Assert.Equal(Employees, editor.Field(Editor + "ouId"));
            Assert.Equal("/branding.css", editor.Field(Editor + "cssLinkUrlId"));
            Assert.Equal("mail", editor.Field(Editor + "dispalyLyncStatusRadioButtonListId"));

            // Leaving From OU disables the OU box and clears it. Choosing it again shows the box
            // empty rather than restoring Employees.
            editor.Change(Editor + "opcijeId", SiteUsers);
            Assert.Equal("<input type=\"text\" name=\"WebPart_editorPart$ouId\" disabled=\"disabled\" id=\"WebPart_editorPart_ouId\" />", editor.Input(Editor + "ouId"));
            Assert.Equal("", editor.Change(Editor + "opcijeId", FromOu).Field(Editor + "ouId"));

            editor.Change(Editor + "cssLinkCheckBoxId", null);
            Assert.Equal("<input type=\"text\" name=\"WebPart_editorPart$cssLinkUrlId\" disabled=\"disabled\" id=\"WebPart_editorPart_cssLinkUrlId\" />", editor.Input(Editor + "cssLinkUrlId"));
            Assert.Equal("", editor.Change(Editor + "cssLinkCheckBoxId", "on").Field(Editor + "cssLinkUrlId"));

            editor.Change(Editor + "dispalyLyncStatusCheckBoxId", null);
            Assert.Contains("disabled", editor.Input(Editor + "dispalyLyncStatusRadioButtonListId"));
            editor.Change(Editor + "dispalyLyncStatusCheckBoxId", "on");
            Assert.DoesNotContain("disabled", editor.Input(Editor + "dispalyLyncStatusRadioButtonListId"));
            // Once the checkbox is back on, the radio list has nothing chosen, so it posts no
            // value.
            Assert.Null(editor.Field(Editor + "dispalyLyncStatusRadioButtonListId"));

            // Cancel leaves edit mode and keeps nothing.
            Assert.DoesNotContain("WebPart_editorPart", editor.Click("Cancel", "Cancel").Html);
            // The earlier Cancel applied nothing, so the kept OU from Configure is still there.
            Assert.Equal(Employees, new Browser(Page + "?edit=1").Field(Editor + "ouId"));
        }

        [Fact]
        public void ValidatorsRejectABadCssUrlOrPresenceWithoutAttributeAndNothingIsKept()
        {
            // Resetting to defaults first gives the two rejected configurations a known state to
            // be compared against.
            Configure();
            Assert.Contains("Please enter valid url to custom CSS file", Configure(cssUrl: "/branding.CSS").Html);
            Assert.Contains("If display Lync status is selected, you must chose attribute", Configure(lync: "").Html);

            // The plain page still shows the defaults: the bundled stylesheet and no presence
            // markup. Neither rejected configuration was kept.
            string page = new Browser(Page).Html;
            Assert.Contains("href=\"" + Site + "/Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css\"", page);
            Assert.DoesNotContain("ms-imnSpan", page);
        }

        [Fact]
        public void SiteUsersShowTheSiteGroupsUsersAndDomainGroups()
        {
            // SharePoint groups come first, then site users. A null link is a postback node; Site
            // Owners has one, while Site Members links to its userdisp page.
            Assert.Equal(new[]
            {
                ("Site Members", Site + "/_layouts/userdisp.aspx?id=3"),
                ("Site Owners", null),
                ("Ana Novak", UserItem(11)),
                ("Bor Kranjc", UserItem(12)),
                ("Erik Zunanji", UserItem(13)),
                ("Developers", UserItem(14))
            }, Configure().Nodes);
        }

        [Fact]
        public void OuModeShowsEnabledUsersAndSecurityGroupsUnderTheOuOrTheWholeDomain()
        {
            Assert.Equal(new[] { "Ana Novak", "Bor Kranjc", "Dana Vidmar", "Testers", "Developers" },
                Configure(option: FromOu, ou: Employees).Nodes.Select(node => node.Text));
            // With an empty OU the search runs from the whole domain, which adds Erik Zunanji to
            // the list.
            Assert.Equal(new[] { "Ana Novak", "Bor Kranjc", "Dana Vidmar", "Erik Zunanji", "Testers", "Developers" },
                Configure(option: FromOu, ou: "").Nodes.Select(node => node.Text));
        }

        [Fact]
        public void SharePointGroupsExpandIntoUsersAndDomainGroupsWhereMembershipMayBeViewed()
        {
            Browser page = Configure().Expand("Site Members").Expand("Site Owners");
            // Each expanded group's members follow it, so the first five nodes are two groups with
            // their members.
            Assert.Equal(new[] { "Site Members", "Bor Kranjc", "Developers", "Site Owners", "Ana Novak" },
                page.Nodes.Take(5).Select(node => node.Text));
            Assert.DoesNotContain("alt=\"Expand Site Owners\"", page.Html);
        }

        [Fact]
        public void SecurityGroupsExpandIntoDirectMembersAndNestedGroups()
        {
            Browser page = Configure().Expand("Developers");
            // Skip(6) passes the six top nodes from the site-users mode. Ana Novak is a site user
            // and gets an item link; Dana Vidmar is not a site user and gets none.
            Assert.Equal(new[] { ("Ana Novak", UserItem(11)), ("Dana Vidmar", null), ("Testers", null) }, page.Nodes.Skip(6));
            Assert.Equal(("Bor Kranjc", UserItem(12)), page.Expand("Testers").Nodes.Last());

            page = Configure(option: FromOu, ou: Employees).Expand("Developers");
            // In OU mode no node gets an item link. Skip(5) passes the five top nodes.
            Assert.Equal(new (string, string)[] { ("Ana Novak", null), ("Dana Vidmar", null), ("Testers", null) }, page.Nodes.Skip(5));
            // Testers' account name (QA-Testers) differs from the name that its node shows.
            Assert.Equal(("Bor Kranjc", null), page.Expand("Testers").Nodes[4]);
        }

        [Fact]
        public void UsersExpandIntoEmailAndPhoneOnlyWithUserData()
        {
            string page = Configure().Expand("Ana Novak").Html;
            Assert.Contains("Email: <a href='mailto:ana.novak@example.local'>ana.novak@example.local</a>", page);
            Assert.Contains("Phone: +386 1 200 0001", page);
            // With user data off, users have no expander at all.
            Assert.DoesNotContain("alt=\"Expand Ana Novak\"", Configure(details: false).Html);
        }

        [Fact]
        public void PresenceShowsTheSipAddressFromTheChosenAttribute()
        {
            Assert.Contains("sip='anovak@example.local'", Configure(lync: "UPN").Html);
            Assert.Contains("sip='ana.novak@example.local'", Configure(lync: "mail").Html);
            // The proxyAddress value keeps its sip: prefix, while UPN and mail are used as they
            // are.
            Assert.Contains("sip='sip:ana.sip@example.local'", Configure(lync: "proxyAddress").Html);
        }

        [Fact]
        public void CollapseAllAndExpandAllActOnExpandedNodes()
        {
            Browser page = Configure().Expand("Developers");
            // Dana Vidmar appears only as a member of Developers, so her presence shows whether
            // that node is expanded.
            Assert.DoesNotContain("Dana Vidmar", page.Click("WebPart$groupMembersButtonCollapseAll", "Collapse All").Html);
            Assert.Contains("Dana Vidmar", page.Click("WebPart$groupMembersButtonExpandAll", "Expand All").Html);
        }

        [Fact]
        public void DirectoryErrorsShowOnlyWithDisplayErrorsAndReachTheEventLog()
        {
            Assert.Contains("<strong>Error querying Active Directory. Check your ldap filter. Connect Error</strong>",
                Configure(option: FromOu, ldap: NoDirectory, errors: true).Html);
            // The event log that example/start begins empty.
            string eventLog = Path.Combine(System.AppContext.BaseDirectory, "../../../../run/eventlog/Application");
            Assert.Contains(Directory.GetFiles(eventLog), entry => File.ReadAllText(entry).Contains("Connect Error"));
            // Without Display errors the label stays empty, although the search failed the same
            // way.
            Assert.Contains("<span id=\"WebPart_lblErrors\"></span>", Configure(option: FromOu, ldap: NoDirectory).Html);
            // The site-users mode also queries the directory, so the error shows there too.
            Assert.Contains("Check your ldap filter. Connect Error", Configure(ldap: NoDirectory, errors: true).Html);
        }

        [Fact]
        public void PageLinksTheBundledStylesheetOrTheCustomOne()
        {
            string bundled = Site + "/Style library/AdGroupMembersWebPart/AdGroupWebPartStyling.css";
            Assert.Contains("href=\"" + bundled + "\"", Configure().Html);
            // Fetching the bundled sheet checks that the host serves the file the link names.
            Assert.Contains("#groupMembersWebPartWrapper", Browser.Http.GetStringAsync(bundled).Result);
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/branding.css\" />", Configure(cssUrl: "/branding.css").Html);
        }
    }
}
