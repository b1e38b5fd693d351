// Stand-in for the XRM Tooling connector's CrmServiceClient, which works only against a live
// CRM server: connects to the stand-in organization of CrmOrganizationStub.cs.
using Microsoft.Xrm.Sdk;
using System;
using System.IO;

namespace Microsoft.Xrm.Tooling.Connector {
    /// <summary>
    /// Stand-in connection to a CRM organization; ready when its data file exists.
    /// </summary>
    public class CrmServiceClient {
        public CrmServiceClient(Uri orgUri, string dataFile) {
            CrmConnectOrgUriActual = orgUri;
            // The org is the first path segment (http://localhost/contoso/), else the host's first label.
            string path = orgUri.AbsolutePath.Trim('/');
            ConnectedOrgUniqueName = path.Length > 0 ? path.Split('/')[0] : orgUri.Host.Split('.')[0];
            if (File.Exists(dataFile)) {
                OrganizationServiceProxy = new CrmOrganizationStub(dataFile);
            }
        }

        public bool IsReady => OrganizationServiceProxy != null;
        public string ConnectedOrgUniqueName { get; private set; }
        public Uri CrmConnectOrgUriActual { get; private set; }
        public IOrganizationService OrganizationServiceProxy { get; private set; }
    }
}
