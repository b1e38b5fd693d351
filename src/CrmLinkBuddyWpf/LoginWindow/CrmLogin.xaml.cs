/*
 * Code-behind of the login window. On click it requires an absolute URL and connects a new
 * ConnectionManager to it. It stores the manager in CrmConnectionMgr before raising
 * ConnectionToCrmCompleted, so handlers can read the property. An invalid URL only shows a
 * message: the property keeps its old value and no event is raised.
 */
using Microsoft.Xrm.Tooling.CrmConnectControl;
using System;
using System.Windows;

namespace CrmLinkBuddyWpf.LoginWindow {
    /// <summary>
    /// Login window: connects to the CRM organization at the URL entered.
    /// </summary>
    public partial class CrmLogin {
        public event EventHandler ConnectionToCrmCompleted;

        public ConnectionManager CrmConnectionMgr { get; private set; }

        public CrmLogin() {
            InitializeComponent();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e) {
            Uri orgUri;
            if (!Uri.TryCreate(txtOrgUrl.Text.Trim(), UriKind.Absolute, out orgUri)) {
                MessageBox.Show("Please enter the absolute URL of the CRM organization.");
                return;
            }
            var connectionManager = new ConnectionManager();
            connectionManager.Connect(orgUri);
            CrmConnectionMgr = connectionManager;
            ConnectionToCrmCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
