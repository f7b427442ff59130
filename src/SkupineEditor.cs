/*
 * Builds the tool-pane editor for the AD group members web part, with inputs for the domain FQDN,
 * the display option and OU, a custom CSS link, user details, Lync status and error display.
 * SyncChanges copies the web part's stored properties into these controls, and ApplyChanges copies
 * them back only when the page's validators pass. Three auto-postback controls have change
 * handlers that enable, disable and clear their dependent inputs. Two custom validators tie the
 * CSS URL and the Lync attribute to their checkboxes. Each method that reads the controls calls
 * EnsureChildControls first, so the fields are set before use.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace AdGroupMembersWebPart.WebParts.AdGroupMembersWebPart
{
    /// <summary>
    /// EditorPart for an AdGroupMembersWp. The fields keep the controls so the handlers, validators
    /// and sync methods can reach them after CreateChildControls.
    /// </summary>
    class SkupineEditor: EditorPart
    {
        TextBox ldap;

        RadioButtonList opcije;

        TextBox ou;

        CheckBox errors;

        CheckBox cssLinkCheckBox;

        TextBox cssLinkUrl;

        CheckBox displayUserDataInWebPart;

        CheckBox displayLyncStatus;

        RadioButtonList displayLyncStatusRadioButtonList;

        protected override void CreateChildControls()
        {
            Title = "Web part settings";

            // Label text is written out without encoding, so this header renders as HTML markup.
            Controls.Add(new Label
            {
                Text = "<div style='float:left;'><img src='/_layouts/15/images/ADGroupMembersWebPart/xnet-feature-logo.png' /></div><div><h3 style='text-align:center'>Xnet Display AD Group Members</h3></div><hr/>"
            });

            
            ldap = new TextBox { ID = "ldapID" };
            Controls.Add(new Label { Text = "<br/>Enter FQDN of your domain<br/>", AssociatedControlID = ldap.ID });
            Controls.Add(ldap);

            opcije = new RadioButtonList { ID = "opcijeId" };
            ListItem item = new ListItem("Display site users");
            opcije.Items.Add(item);
            item = new ListItem("Display users and groups from specific OU");
            opcije.Items.Add(item);
            // AutoPostBack posts the page as soon as the choice changes, so
            // opcije_SelectedIndexChanged can toggle the OU box before the settings are saved.
            opcije.AutoPostBack = true;
            opcije.SelectedIndexChanged += opcije_SelectedIndexChanged;
            Controls.Add(new Label { Text = "<br/>Choose an option for displaying users and groups<br/>", AssociatedControlID = opcije.ID });
            Controls.Add(opcije);

     
            ou = new TextBox { ID = "ouId" };
            // Right after the items are added nothing is selected, so SelectedIndex is -1 here and
            // the box starts disabled; SyncChanges and the change handler set its real state.
            if (opcije.SelectedIndex == 1)
            {
                ou.Enabled = true;
            }
            else
            {
                ou.Enabled = false;
            }

            Controls.Add(new Label { Text = "<br/>Enter OU where you want to display users and groups from<br/>" +
                "<span style='font-style:Italic'>If you select this option, site users and groups will not be displayed</span><br/>", AssociatedControlID = ou.ID });

            Controls.Add(ou);

            Controls.Add(new Label { Text = "<br/><span style='font-style:Italic'>Enter OU filter in following format: <strong>OU=Employees,DC=xnetdev,dc=si</strong></span><br/>" +
                "If you leave OU filter blank, you will query whole domain<br/>" +
                "<hr/>" });

            cssLinkCheckBox = new CheckBox { ID = "cssLinkCheckBoxId" };
            cssLinkCheckBox.AutoPostBack = true;
            cssLinkCheckBox.CheckedChanged += cssLinkCheckBox_CheckedChanged;
            Controls.Add(cssLinkCheckBox);

            cssLinkUrl = new TextBox { ID = "cssLinkUrlId" };
            // A newly created checkbox is unchecked, so the URL box starts disabled until
            // SyncChanges applies the stored flag.
            cssLinkUrl.Enabled = cssLinkCheckBox.Checked;
            cssLinkUrl.CausesValidation = true;
            Controls.Add(new Label { Text = "Use custom CSS file for web part branding<br/>", AssociatedControlID = cssLinkUrl.ID });
            Controls.Add(cssLinkUrl);

            CustomValidator cssLinkUrlValidator = new CustomValidator();
            // ValidateEmptyText makes the server check run even when the box is empty, which is
            // how a checked box with no URL gets rejected.
            cssLinkUrlValidator.ValidateEmptyText = true;
            cssLinkUrlValidator.ServerValidate += cssLinkUrlValidator_ServerValidate;
            cssLinkUrlValidator.ControlToValidate = cssLinkUrl.ID;
            cssLinkUrlValidator.Text = "Please enter valid url to custom CSS file";
            cssLinkUrlValidator.ForeColor = Color.Red;
            Controls.Add(cssLinkUrlValidator);

            Controls.Add(new Label { Text = "<hr/>" });

            displayUserDataInWebPart = new CheckBox { ID = "displayUserDatainWebPartId" };
            Controls.Add(displayUserDataInWebPart);
            Controls.Add(new Label { Text = "Display user data in web part (email and phone)<br/>", AssociatedControlID = displayUserDataInWebPart.ID });

            displayLyncStatus = new CheckBox { ID = "dispalyLyncStatusCheckBoxId" };
            displayLyncStatus.AutoPostBack = true;
            displayLyncStatus.CheckedChanged += displayLyncStatus_CheckedChanged;
            Controls.Add(displayLyncStatus);
            Controls.Add(new Label { Text = "Display Lync status for users", AssociatedControlID = displayLyncStatus.ID });

            displayLyncStatusRadioButtonList = new RadioButtonList { ID = "dispalyLyncStatusRadioButtonListId" };
            displayLyncStatusRadioButtonList.Enabled = displayLyncStatus.Checked;
            displayLyncStatusRadioButtonList.Items.Add(new ListItem("Use UPN to display status", "UPN"));
            displayLyncStatusRadioButtonList.Items.Add(new ListItem("Use mail attribute to display status", "mail"));
            displayLyncStatusRadioButtonList.Items.Add(new ListItem("Use proxyAdresses attribute to display status", "proxyAddress"));
            displayLyncStatusRadioButtonList.CausesValidation = true;
            Controls.Add(displayLyncStatusRadioButtonList);
            // No ControlToValidate is set, so this check is not tied to one input's value and its
            // handler reads both Lync controls directly.
            CustomValidator displayLyncStatusRadioButtonListValidator = new CustomValidator();
            displayLyncStatusRadioButtonListValidator.ServerValidate += displayLyncStatusRadioButtonListValidator_ServerValidate;
            displayLyncStatusRadioButtonListValidator.Text = "If display Lync status is selected, you must chose attribute";
            displayLyncStatusRadioButtonListValidator.ForeColor = Color.Red;
            Controls.Add(displayLyncStatusRadioButtonListValidator);
            
            errors = new CheckBox { ID = "errorsId" };
            Controls.Add(errors);
            Controls.Add(new Label { Text = "Display errors (debug mode)<br/>", AssociatedControlID = errors.ID });

            // Called after all children are added; setting ChildControlsCreated afterwards keeps
            // EnsureChildControls from building the controls a second time.
            base.CreateChildControls();

            ChildControlsCreated = true;
        }

        /// <summary>
        /// Fails only when Lync status is checked and no attribute is selected; with the box
        /// unchecked any selection, or none, passes.
        /// </summary>
        void displayLyncStatusRadioButtonListValidator_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (displayLyncStatus.Checked && displayLyncStatusRadioButtonList.SelectedIndex == -1)
            {
                args.IsValid = false;
                return;
            }
            else
            {
                args.IsValid = true;
            }
        }

        /// <summary>
        /// Unchecking clears the attribute choice, so SelectedValue becomes empty and ApplyChanges
        /// stores an empty attribute; checking only enables the list.
        /// </summary>
        void displayLyncStatus_CheckedChanged(object sender, EventArgs e)
        {
            if (!displayLyncStatus.Checked)
            {
                displayLyncStatusRadioButtonList.SelectedIndex = -1;
            }
            displayLyncStatusRadioButtonList.Enabled = displayLyncStatus.Checked;
        }


        /// <summary>
        /// Passes whenever the CSS checkbox is off, whatever the box holds. When it is on, the
        /// value must be non-empty and end in .css: /Style Library/brand.css passes, while an empty
        /// box or /brand.txt fails and shows the red message.
        /// </summary>
        void cssLinkUrlValidator_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (cssLinkCheckBox.Checked)
            {
                if (!string.IsNullOrEmpty(args.Value) && args.Value.EndsWith(".css"))
                {
                    args.IsValid = true;
                    return;
                }
                else
                {
                    args.IsValid = false;
                    return;
                }
            }
            args.IsValid = true;
        }

        /// <summary>
        /// Unchecking also empties the URL, so ApplyChanges saves a blank CustomCssFileUrl
        /// alongside the cleared flag.
        /// </summary>
        void cssLinkCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (cssLinkCheckBox.Checked)
            {
                cssLinkUrl.Enabled = true;
            }
            else
            {
                cssLinkUrl.Enabled = false;
                cssLinkUrl.Text = "";
            }
        }

        /// <summary>
        /// Enables the OU box only for the OU option and empties it otherwise, so switching back to
        /// site users saves an empty Ou.
        /// </summary>
        void opcije_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The items were added without a value, so each value equals its text. This comparison
            // must match the second item's text exactly, or the OU box stays disabled.
            if (opcije.SelectedValue == "Display users and groups from specific OU")
            {
                ou.Enabled = true;
            }
            else
            {
                ou.Enabled = false;
                ou.Text = "";
            }
        }


       


        /// <summary>
        /// Loads the web part's stored settings into the controls; when WebPartToEdit is not an
        /// AdGroupMembersWp, the controls keep their current state.
        /// </summary>
        public override void SyncChanges()
        {
            // The fields stay null until CreateChildControls has run, so the controls are built
            // here if needed.
            EnsureChildControls();

            AdGroupMembersWp webPart = WebPartToEdit as AdGroupMembersWp;

            if (webPart != null)
            {
                ldap.Text = webPart.LdapQuery;
                // The item values are the item texts; a stored value that matches none, such as the
                // empty one saved with no option chosen, clears the choice.
                opcije.SelectedIndex = opcije.Items.IndexOf(opcije.Items.FindByValue(webPart.Opcije));
                // Setting the selection in code raises no SelectedIndexChanged event, so the OU box's
                // Enabled is copied here by hand, as for the CSS box below.
                ou.Enabled = webPart.Opcije == "Display users and groups from specific OU";
                ou.Text = webPart.Ou;
                errors.Checked = webPart.ShowErrors;
                cssLinkCheckBox.Checked = webPart.UseCustomCssFile;
                cssLinkUrl.Enabled = webPart.UseCustomCssFile;
                cssLinkUrl.Text = webPart.CustomCssFileUrl;
                displayUserDataInWebPart.Checked = webPart.DisplayUserDetails;
                displayLyncStatus.Checked = webPart.DisplayLyncStatus;
                displayLyncStatusRadioButtonList.Enabled = webPart.DisplayLyncStatus;
                // The item values are "UPN", "mail" and "proxyAddress"; the empty attribute saved with
                // Lync status off matches none and clears the choice.
                displayLyncStatusRadioButtonList.SelectedIndex = displayLyncStatusRadioButtonList.Items.IndexOf(displayLyncStatusRadioButtonList.Items.FindByValue(webPart.DisplayLyncStatusAttribute));
            }

        }

        /// <summary>
        /// Writes the controls back to the web part only when every validator on the page passed,
        /// and returns that outcome; a failed check leaves the stored settings untouched and
        /// returns false.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();

            AdGroupMembersWp webPart = WebPartToEdit as AdGroupMembersWp;

            // Both custom validators feed Page.IsValid, so a checked CSS box without a .css URL,
            // or Lync status without an attribute, blocks the whole save.
            if (Page.IsValid)
            {
                // If the edited part is not an AdGroupMembersWp, nothing is written, but true is
                // still returned.
                if (webPart != null)
                {
                    webPart.LdapQuery = ldap.Text;
                    // With no option chosen, SelectedValue is empty, and that empty string is what
                    // gets stored.
                    webPart.Opcije = opcije.SelectedValue;
                    webPart.Ou = ou.Text;
                    webPart.ShowErrors = errors.Checked;
                    webPart.UseCustomCssFile = cssLinkCheckBox.Checked;
                    webPart.CustomCssFileUrl = cssLinkUrl.Text;
                    webPart.DisplayUserDetails = displayUserDataInWebPart.Checked;
                    webPart.DisplayLyncStatus = displayLyncStatus.Checked;
                    // Stores the item value, such as "mail" for the mail-attribute choice, not the
                    // visible text.
                    webPart.DisplayLyncStatusAttribute = displayLyncStatusRadioButtonList.SelectedValue;
                }
                return true;
            }
            else
            {
                return false;
            }

        }

    }
}
