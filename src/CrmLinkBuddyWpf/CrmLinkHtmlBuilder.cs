/*
 * Collects page lines in memory and writes them as one UTF-8 HTML page to a temp file with a GUID
 * in its name. Callers encode text with ConvertTextToHtml before passing it in. OutputLinkTextLine
 * then swaps a record id for an anchor into the CRM web client. The client's root comes from the
 * organization URL given to the constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CrmLinkBuddyWpf {
    /// <summary>
    /// Builds the output HTML page, in which found record ids link to their CRM records.
    /// </summary>
    public class CrmLinkHtmlBuilder {
        private readonly string _webRoot;
        private readonly StringBuilder _body = new StringBuilder();

        public CrmLinkHtmlBuilder(string crmOrgUri) {
            int servicesIndex = crmOrgUri.IndexOf("XRMServices/", StringComparison.OrdinalIgnoreCase);
            _webRoot = servicesIndex >= 0 ? crmOrgUri.Substring(0, servicesIndex) : crmOrgUri.TrimEnd('/') + "/";
            HtmlFilePath = Path.Combine(Path.GetTempPath(), "CrmLinkBuddy-" + Guid.NewGuid() + ".html");
        }

        public string HtmlFilePath { get; private set; }

        public static string ConvertTextToHtml(string text) {
            return WebUtility.HtmlEncode(text);
        }

        public void OutputPlainTextLine(string line) {
            // The line is appended as is, so it must already be HTML-encoded.
            _body.Append(line).Append("<br/>\n");
        }

        public void OutputLinkTextLine(string line, string entityLogicalName, string recordId, string primaryNameValue) {
            string link = string.Format("<a href=\"{0}main.aspx?etn={1}&pagetype=entityrecord&id=%7B{2}%7D\">{2}</a> ({1}: {3})",
                _webRoot, entityLogicalName, recordId, WebUtility.HtmlEncode(primaryNameValue));
            // Replaces every occurrence of recordId. The match is case-sensitive, so the id must
            // appear in the line in the same letter case.
            OutputPlainTextLine(line.Replace(recordId, link));
        }

        public void WriteToHtmlFile() {
            File.WriteAllText(HtmlFilePath, "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>CRM Link Buddy</title></head><body>\n"
                + _body + "</body></html>\n");
        }
    }
}
