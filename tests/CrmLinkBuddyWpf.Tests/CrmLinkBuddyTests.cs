/*
 * xUnit tests that run the hyperlink flow end to end over the organization read from
 * crm-records.csv beside the test binaries. They also fix its parts: web-root derivation, the
 * finder's lookup order, and the saving of entity ranks. The finder-order test writes its own temp
 * data file. The rank test uses GUID organization names, so no earlier rank file affects it.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.CrmConnectControl;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CrmLinkBuddyWpf.Tests {
    /// <summary>
    /// Tests of the Generate Hyperlinks job and the rules it rests on, over the stand-in CRM organization.
    /// </summary>
    public class CrmLinkBuddyTests {
        /// <summary>
        /// crm-records.csv must hold this id as an account named Fabrikam &amp; Sons. The
        /// upper-case text must match the id written in the page text, because the replacement is
        /// case-sensitive.
        /// </summary>
        private const string FabrikamId = "B8D0AB48-AA19-4726-A9EA-4358FA61909A";
        /// <summary>
        /// Present only in the temp data file of the finder-order test.
        /// </summary>
        private static readonly Guid JaneId = new Guid("099e2280-8921-42df-96f9-309407740a3a");

        private static CrmMetadataRetriever RetrieveMetadata(IOrganizationService service) {
            var metadataRetriever = new CrmMetadataRetriever(service);
            metadataRetriever.RetrieveEntityMetadata();
            return metadataRetriever;
        }

        /// <summary>
        /// The page text is just the id, so the result holds one link built from the given URL.
        /// </summary>
        private static string WriteLinkPage(string crmOrgUri) {
            var builder = new CrmLinkHtmlBuilder(crmOrgUri);
            builder.OutputLinkTextLine(FabrikamId, "account", FabrikamId, "Fabrikam");
            builder.WriteToHtmlFile();
            return File.ReadAllText(builder.HtmlFilePath);
        }

        [Fact]
        public void GenerateHyperlinksLinksTheRecordsFoundInTheSignedInOrganization() {
            var connectionManager = new ConnectionManager();
            // The first path segment gives the organization unique name contoso. IsReady also
            // needs crm-records.csv in the base folder.
            connectionManager.Connect(new Uri("http://localhost/contoso/"));
            CrmServiceClient crmSvc = connectionManager.CrmSvc;
            Assert.True(crmSvc.IsReady);
            Assert.Equal("contoso", crmSvc.ConnectedOrgUniqueName);

            CrmMetadataRetriever metadataRetriever = RetrieveMetadata(crmSvc.OrganizationServiceProxy);
            // Reads contoso.entityrank.txt if it exists. Without it the list is empty and the
            // finder uses metadata order alone.
            List<string> mostCommon = new CrmEntityRankManager(crmSvc.ConnectedOrgUniqueName, metadataRetriever).GetEntityNamesByMostOftenFound();
            var finder = new CrmRecordFinder(crmSvc.OrganizationServiceProxy, metadataRetriever, mostCommon);
            CrmRecordFinder.RetrievedEntityRecord found = finder.RetrieveRecordById(new Guid(FabrikamId));
            // A random id matches no record, so every Retrieve faults and the finder returns a
            // record whose entity name is null.
            Assert.Null(finder.RetrieveRecordById(Guid.NewGuid()).EntityLogicalName);

            // Encoding before the split keeps the newline. HtmlEncode leaves the id's hex digits
            // and dashes unchanged, so Replace still finds it.
            string[] lines = CrmLinkHtmlBuilder.ConvertTextToHtml("Tom & <Jerry>\nSee " + FabrikamId + " now").Split('\n');
            var builder = new CrmLinkHtmlBuilder(crmSvc.CrmConnectOrgUriActual.AbsoluteUri);
            builder.OutputPlainTextLine(lines[0]);
            builder.OutputLinkTextLine(lines[1], found.EntityLogicalName, FabrikamId, found.RecordPrimaryNameValue);
            builder.WriteToHtmlFile();
            string page = File.ReadAllText(builder.HtmlFilePath);
            Assert.Contains("Tom &amp; &lt;Jerry&gt;", page);
            Assert.Contains("\"http://localhost/contoso/main.aspx?etn=account&pagetype=entityrecord&id=%7B" + FabrikamId + "%7D\"", page);
            // The primary name is encoded inside OutputLinkTextLine, turning & into &amp;.
            Assert.Contains("Fabrikam &amp; Sons", page);
        }

        [Fact]
        public void LinksPointAtTheWebRootOfOnlineAndOnPremisesOrganizations() {
            Assert.Contains("\"https://contoso.crm.dynamics.com/main.aspx?", WriteLinkPage("https://contoso.crm.dynamics.com/XRMServices/2011/Organization.svc"));
            // Lower-case xrmservices matches too. On-premises, the organization path segment stays
            // part of the root.
            Assert.Contains("\"http://crmserver/contoso/main.aspx?", WriteLinkPage("http://crmserver/contoso/xrmservices/2011/Organization.svc"));
        }

        [Fact]
        public void RecordFinderTriesMostCommonEntitiesFirstThenTheRest() {
            Guid sharedId = Guid.NewGuid();
            string dataFile = Path.GetTempFileName();
            File.WriteAllLines(dataFile, new[] {
                "account,name," + sharedId + ",Shared Account",
                "contact,fullname," + sharedId + ",Shared Contact",
                "contact,fullname," + JaneId + ",Jane Doe" });
            var service = new CrmOrganizationStub(dataFile);
            CrmMetadataRetriever metadataRetriever = RetrieveMetadata(service);

            // Only account is listed, but the constructor appends the other metadata names. Jane,
            // held only by contact, is found on the second try.
            var finder = new CrmRecordFinder(service, metadataRetriever, new List<string> { "account" });
            CrmRecordFinder.RetrievedEntityRecord jane = finder.RetrieveRecordById(JaneId);
            Assert.Equal("contact", jane.EntityLogicalName);
            Assert.Equal("Jane Doe", jane.RecordPrimaryNameValue);
            Assert.Null(finder.RetrieveRecordById(Guid.NewGuid()).EntityLogicalName);

            // a name the metadata lacks is skipped
            finder = new CrmRecordFinder(service, metadataRetriever, new List<string> { "retired", "contact" });
            // With contact listed first, the shared id resolves to the contact although an account
            // has the same id.
            Assert.Equal("Shared Contact", finder.RetrieveRecordById(sharedId).RecordPrimaryNameValue);
        }

        [Fact]
        public void EntityRanksAreKeptPerOrganizationMostOftenFoundFirst() {
            CrmMetadataRetriever metadataRetriever = RetrieveMetadata(new CrmOrganizationStub(Path.Combine(AppContext.BaseDirectory, "crm-records.csv")));
            string orgUniqueName = Guid.NewGuid().ToString();
            var rankManager = new CrmEntityRankManager(orgUniqueName, metadataRetriever);
            // retired is counted even though the metadata lacks it.
            foreach (string logicalName in new[] { "account", "retired", "contact", "contact" }) {
                rankManager.IncreaseEntityRank(logicalName);
            }
            // Without this write, the second manager below would read no file.
            rankManager.WriteEntityRankToFile();

            // contact, with 2, comes before account, with 1. retired is in the file but filtered
            // out.
            Assert.Equal(new[] { "contact", "account" }, new CrmEntityRankManager(orgUniqueName, metadataRetriever).GetEntityNamesByMostOftenFound());
            // A new organization name has no file, so nothing is ranked.
            Assert.Empty(new CrmEntityRankManager(Guid.NewGuid().ToString(), metadataRetriever).GetEntityNamesByMostOftenFound());
        }
    }
}
