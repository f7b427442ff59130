// Stand-in for the SharePoint host's object model: the members that the web part calls. It holds
// the site that the host hands it (the example host fills it from its site data file) and computes
// nothing of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        /// <summary>
        /// This stub's Current is settable and holds a single site for the whole process.
        /// SharePoint's SPContext.Current has no setter and gives the current request's context.
        /// </summary>
        public static SPContext Current { get; set; }
        public SPSite Site { get; set; }
        public SPWeb Web { get; set; }
    }

    public class SPSite
    {
        public string Url { get; set; }
        public SPWeb RootWeb { get; set; }
    }

    public class SPWeb
    {
        public string Url { get; set; }
        public SPSite Site { get; set; }
        public SPList SiteUserInfoList { get; set; }
        public SPGroupCollection Groups { get; set; }
        public SPGroupCollection SiteGroups { get; set; }
        public SPUserCollection Users { get; set; }
        public SPUserCollection AllUsers { get; set; }
    }

    public class SPList
    {
        public Guid ID { get; set; }
    }

    public class SPGroup
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool CanCurrentUserViewMembership { get; set; }
        public SPUserCollection Users { get; set; }
    }

    public class SPUser
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
        public bool IsDomainGroup { get; set; }
    }

    public class SPGroupCollection : List<SPGroup>
    {
        public SPGroup this[string name]
        {
            get { return this.First(group => group.Name == name); }
        }
    }

    public class SPUserCollection : List<SPUser>
    {
        public SPUser GetByEmail(string emailAddress)
        {
            return this.First(user => string.Equals(user.Email, emailAddress, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Links a stylesheet into the page.
    /// </summary>
    public class CssRegistration : Control
    {
        public string Name { get; set; }
        public string After { get; set; }

        /// <summary>
        /// This stub writes the link where the control stands and ignores After. SharePoint's
        /// CssRegistration instead registers the sheet for its CssLink control to write in the page
        /// head, ordered by After.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Name);
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }
}
