// Stand-in for the XRM Tooling login control's ConnectionManager, whose package is not served:
// connects a stand-in CrmServiceClient to the organization URL entered at login.
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.IO;

namespace Microsoft.Xrm.Tooling.CrmConnectControl {
    /// <summary>
    /// Stand-in connection manager over the sample data file next to the program.
    /// </summary>
    public class ConnectionManager {
        public CrmServiceClient CrmSvc { get; private set; }
        public string ConnectedOrgFriendlyName => CrmSvc.ConnectedOrgUniqueName;

        public void Connect(Uri orgUri) {
            CrmSvc = new CrmServiceClient(orgUri, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crm-records.csv"));
        }
    }
}
