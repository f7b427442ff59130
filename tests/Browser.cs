using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AdGroupMembersWebPart.Tests
{
    /// <summary>
    /// What a browser does with the page: reads it, keeps its form's fields and posts them back.
    /// </summary>
    internal sealed class Browser
    {
        public static readonly HttpClient Http = new HttpClient();

        private string _url;
        private Dictionary<string, string> _fields;

        public Browser(string url)
        {
            Load(Http.GetAsync(url));
        }

        public string Html { get; private set; }

        /// <summary>
        /// The tree's nodes in page order: their text, and their link where it is not a postback.
        /// </summary>
        public IList<(string Text, string Link)> Nodes
        {
            get
            {
                return Regex.Matches(Html, "white-space:nowrap;\"><a href=\"([^\"]*)\"[^>]*>(.*?)</a></td>", RegexOptions.Singleline)
                    .Select(node => (node.Groups[2].Value, node.Groups[1].Value.StartsWith("javascript:") ? null : WebUtility.HtmlDecode(node.Groups[1].Value)))
                    .ToList();
            }
        }

        /// <summary>
        /// The value that the form would post for this field; null when it posts none.
        /// </summary>
        public string Field(string name)
        {
            return _fields.TryGetValue(name, out string value) ? value : null;
        }

        public string Input(string name)
        {
            return Regex.Match(Html, "<input[^>]* name=\"" + Regex.Escape(name) + "\"[^>]*>").Value;
        }

        public Browser Set(string name, string value)
        {
            if (value == null)
            {
                _fields.Remove(name);
            }
            else
            {
                _fields[name] = value;
            }
            return this;
        }

        /// <summary>
        /// Changes a field that posts the form back when changed, as a click on it does.
        /// </summary>
        public Browser Change(string name, string value)
        {
            return Set(name, value).PostBack(name, "");
        }

        public Browser PostBack(string target, string argument)
        {
            return Post(new Dictionary<string, string>(_fields) { ["__EVENTTARGET"] = target, ["__EVENTARGUMENT"] = argument });
        }

        public Browser Click(string button, string text)
        {
            return Post(new Dictionary<string, string>(_fields) { [button] = text });
        }

        /// <summary>
        /// Expands the first tree node with this text, as a click on its expander does.
        /// </summary>
        public Browser Expand(string text)
        {
            Match expander = Regex.Match(Html, "&#39;(ec\\|[0-9_]+)&#39;\\)\"><img alt=\"Expand " + Regex.Escape(text) + "\"");
            Assert.True(expander.Success, "No expander for " + text);
            return PostBack("WebPart$TreeView1", expander.Groups[1].Value);
        }

        private Browser Post(Dictionary<string, string> fields)
        {
            Load(Http.PostAsync(_url, new FormUrlEncodedContent(fields)));
            return this;
        }

        private void Load(Task<HttpResponseMessage> request)
        {
            HttpResponseMessage response = request.Result;
            _url = response.RequestMessage.RequestUri.ToString();
            Html = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, Html);

            _fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input ([^>]*)>"))
            {
                Dictionary<string, string> attributes = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"")
                    .ToDictionary(attribute => attribute.Groups[1].Value, attribute => WebUtility.HtmlDecode(attribute.Groups[2].Value));
                string type = attributes.GetValueOrDefault("type", "text");
                bool checkable = type == "checkbox" || type == "radio";
                if (attributes.ContainsKey("name") && !attributes.ContainsKey("disabled") && type != "submit" && (!checkable || attributes.ContainsKey("checked")))
                {
                    _fields[attributes["name"]] = attributes.GetValueOrDefault("value", checkable ? "on" : "");
                }
            }
        }
    }
}
