/*
 * Signs the user in to a CRM organization through a modal login dialog, then scans pasted text for
 * record GUIDs and turns each one found in CRM into a hyperlink in an HTML file that is opened in
 * Internet Explorer. The sign-in click stores the connection and org name that the background
 * worker later reads. The generate click converts the text to HTML and hands it to a
 * BackgroundWorker. The worker looks up each identifier, reporting progress to the UI thread
 * through the Dispatcher, and finally writes the rank and HTML files. The completion handler
 * re-enables the button and reports any error.
 */
using CrmLinkBuddyWpf.LoginWindow;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CrmLinkBuddyWpf {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow {
        /// <summary>
        /// Logger named after the declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog _log =
            LogManager.GetLogger(MethodBase
                .GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A new worker is created on each generate click, replacing the previous reference.
        /// </summary>
        private BackgroundWorker _worker;
        private CrmLogin _crmLoginControl = null;
        private string _orgUniqueName = null;

        /// <summary>
        /// Created on the first run and reused by later runs, so entity metadata is fetched from
        /// CRM once per window.
        /// </summary>
        private CrmMetadataRetriever _crmMetadataRetriever = null;

        public MainWindow() {
            InitializeComponent();
            _log.Debug("Application started");
        }

        private void btnSignIn_Click(object sender, System.Windows.RoutedEventArgs e) {
            // A fresh dialog is built on every click; its connection manager is what the worker
            // reads later.
            _crmLoginControl = new CrmLogin();
            _crmLoginControl.ConnectionToCrmCompleted += new EventHandler(ctrl_ConnectionToCrmCompleted);
            UpdateCrmConnectionStatus("Initiating connection to CRM...");
            // ShowDialog blocks until the dialog closes, either by the user or by
            // ctrl_ConnectionToCrmCompleted, so the readiness check below sees the final
            // connection state.
            _crmLoginControl.ShowDialog();

            // Every link in the chain is checked because a cancelled or failed login can leave the
            // manager or service null or not ready; in that case nothing changes and sign-in stays
            // available.
            if (_crmLoginControl.CrmConnectionMgr != null && _crmLoginControl.CrmConnectionMgr.CrmSvc != null && _crmLoginControl.CrmConnectionMgr.CrmSvc.IsReady) {
                _orgUniqueName = _crmLoginControl.CrmConnectionMgr.CrmSvc.ConnectedOrgUniqueName;
                string connectMsg = String.Format("Connected to CRM org {0} ({1})",
                        _crmLoginControl.CrmConnectionMgr.ConnectedOrgFriendlyName,
                        _orgUniqueName);
                _log.Debug(connectMsg);
                UpdateCrmConnectionStatus(connectMsg);
                // After a successful sign-in, signing in again is blocked and link generation
                // becomes possible.
                btnSignIn.IsEnabled = false;
                btnGenerateHyperlinks.IsEnabled = true;
                txtText.Focus();
            }
        }

        private void btnGenerateHyperlinks_Click(object sender, System.Windows.RoutedEventArgs e) {
            _log.Debug("btnGenerateHyperlinks_Click begin");
            string inputText = txtText.Text;
            // Whitespace-only input is rejected the same as empty input.
            if (string.IsNullOrEmpty(inputText) || string.IsNullOrEmpty(inputText.Trim())) {
                System.Windows.MessageBox.Show("Please provide a string containing one or more CRM record GUIDs.");
                txtText.Text = null;
                // request that focus be set onto text box
                txtText.Focus();
                return;
            }

            // Disabled until _worker_RunWorkerCompleted runs, so only one run proceeds at a time.
            btnGenerateHyperlinks.IsEnabled = false;
            string outputHtml = CrmLinkHtmlBuilder.ConvertTextToHtml(inputText);
            _worker = new BackgroundWorker();
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            LinkGenerationData linkGenerationData = new LinkGenerationData {
                InputText = outputHtml
            };

            // The maximum is the input line count plus one; for "a\nb" Split gives 2 pieces, so
            // the maximum is 3.
            SetProgressBarMaxValue(inputText.Split('\n').Length + 1);
            _worker.RunWorkerAsync(linkGenerationData);
            _log.Debug("btnGenerateHyperlinks_Click end");
        }

        /// <summary>
        /// Runs on a background thread and relies on a connected _crmLoginControl. UI updates go
        /// through UpdateProgressBar. An exception thrown here surfaces in e.Error of the
        /// completion handler.
        /// </summary>
        private void _worker_DoWork(object sender, DoWorkEventArgs e) {
            _log.Debug("_worker_DoWork begin");
            LinkGenerationData linkGenerationData = (LinkGenerationData)e.Argument;

            string outputHtml = linkGenerationData.InputText;
            // Shows some progress at once, before the possibly slow metadata retrieval.
            UpdateProgressBar(1);

            // create CrmMetadataRetriever and retrieve entity metadata
            if (_crmMetadataRetriever == null) {
                // The local is assigned to the field only after RetrieveEntityMetadata returns, so
                // a failed retrieval leaves the field null and the next run tries again.
                var crmMetadataRetriever = new CrmMetadataRetriever(_crmLoginControl.CrmConnectionMgr.CrmSvc.OrganizationServiceProxy);
                _log.Debug("RetrieveEntityMetadata");
                crmMetadataRetriever.RetrieveEntityMetadata();
                _crmMetadataRetriever = crmMetadataRetriever;
            }

            // Found records are cached by GUID so a repeated identifier is queried only once per
            // run.
            var recordsFoundDictionary = new Dictionary<Guid, CrmRecordFinder.RetrievedEntityRecord>();
            var crmRecordIdsNotFound = new List<Guid>();
            var crmLinkBuilder = new CrmLinkHtmlBuilder(_crmLoginControl.CrmConnectionMgr.CrmSvc.CrmConnectOrgUriActual.AbsoluteUri);
            
            // Ranks are keyed by the org unique name stored at sign-in.
            var entityRankManager = new CrmEntityRankManager(_orgUniqueName, _crmMetadataRetriever);
            _log.Debug("GetEntityNamesByMostOftenFound");
            List<string> mostCommonEntityLogicalNames = entityRankManager.GetEntityNamesByMostOftenFound();
            var crmRecordFinder = new CrmRecordFinder(_crmLoginControl.CrmConnectionMgr.CrmSvc.OrganizationServiceProxy, _crmMetadataRetriever, mostCommonEntityLogicalNames);

            // Matches the 8-4-4-4-12 hex pattern in either case and needs no braces.
            var regex = new Regex(@"(?i)[A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12}");
            // Starts at 1 and is raised before each line is handled, so the first line reports 2.
            // The final null read also raises it, reaching the line count plus two.
            int inputFileLineCount = 1;
            using (var reader = new StringReader(outputHtml)) {
                string inputFileLine;
                // The loop ends only after the ReadLine that returns null; that pass does no
                // matching but still updates the progress bar.
                do {
                    inputFileLine = reader.ReadLine();
                    inputFileLineCount++;
                    // Empty lines produce no output at all.
                    if (!string.IsNullOrEmpty(inputFileLine)) {
                        MatchCollection crmRecordIdMatches = regex.Matches(inputFileLine);

                        if (crmRecordIdMatches.Count == 0) {
                            crmLinkBuilder.OutputPlainTextLine(inputFileLine);
                            UpdateProgressBar(inputFileLineCount);
                            // Inside the do-while, continue jumps to the null check and skips the
                            // progress update below, which was already made on the previous line.
                            continue; // no CRM record IDs found on this line, proceed to next line
                        }

                        // enumerate line matches
                        foreach (Match crmRecordIdMatch in crmRecordIdMatches) {
                            // retrieve guid matched
                            string crmRecordIdMatched = crmRecordIdMatch.ToString();
                            // The all-zero Guid is written as plain text without a CRM query.
                            if (crmRecordIdMatched == Guid.Empty.ToString()) {
                                crmLinkBuilder.OutputPlainTextLine(inputFileLine);
                                continue;
                            }
                    
                            Guid guid = new Guid(crmRecordIdMatched.Replace("{", "").Replace("}", ""));
                            // Identifiers already missed are not queried again within this run;
                            // their line is still written as plain text.
                            if (crmRecordIdsNotFound.Contains(guid)) {
                                crmLinkBuilder.OutputPlainTextLine(inputFileLine);
                                continue;
                            }

                            var retrievedEntityRecord = new CrmRecordFinder.RetrievedEntityRecord();
                            // A cached hit is reused without a query and without raising the
                            // entity rank again.
                            if (recordsFoundDictionary.ContainsKey(guid)) {
                                // fetch from dictionary, already found
                                retrievedEntityRecord = recordsFoundDictionary[guid];
                            } else {
                                // retrieve logicalName and primaryAttributeValue 
                                retrievedEntityRecord = crmRecordFinder.RetrieveRecordById(guid);
                                // A null logical name from RetrieveRecordById is treated as "not
                                // found".
                                if (retrievedEntityRecord.EntityLogicalName != null) {
                                    // add to dictionary
                                    recordsFoundDictionary.Add(guid, retrievedEntityRecord);

                                    _log.DebugFormat("Found GUID {0}. Entity type = {1}",
                                            guid.ToString(),
                                            retrievedEntityRecord.EntityLogicalName);
                                    // keep track of entity frequency found so that
                                    // we can speed up finding records on subsequent searches
                                    entityRankManager.IncreaseEntityRank(retrievedEntityRecord.EntityLogicalName);
                                } else {
                                    _log.DebugFormat("GUID not found {0}", guid.ToString());
                                    crmRecordIdsNotFound.Add(guid);
                                }
                            }
                            
                            // Holds for both cached and newly found records; the link text uses
                            // the matched string as it appeared in the input.
                            if (retrievedEntityRecord.EntityLogicalName != null) {
                                crmLinkBuilder.OutputLinkTextLine(
                                    inputFileLine,
                                    retrievedEntityRecord.EntityLogicalName,
                                    crmRecordIdMatch.ToString(),
                                    retrievedEntityRecord.RecordPrimaryNameValue);
                            } else {
                                crmLinkBuilder.OutputPlainTextLine(inputFileLine);
                            }
                        } // end match loop
                    }
                    
                    UpdateProgressBar(inputFileLineCount);
                } while (inputFileLine != null);

                _log.Debug("WriteEntityRankToFile");
                // These steps run only if the whole input was processed; an exception earlier
                // skips the rank file, the HTML file and the browser launch.
                entityRankManager.WriteEntityRankToFile();
                _log.Debug("WriteToHtmlFile");
                crmLinkBuilder.WriteToHtmlFile();
                _log.Debug("ShowHtmlFileInIE");
                // Launch Internet Explorer with linked output HTML file
                ShowHtmlFileInIE(crmLinkBuilder.HtmlFilePath);
            }
            
            _log.Debug("_worker_DoWork end");
        }

        /// <summary>
        /// Runs after DoWork returns or throws; the button is re-enabled in both cases.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            btnGenerateHyperlinks.IsEnabled = true;
            if (e.Error != null) {
                System.Windows.MessageBox.Show("Generating hyperlinks failed: " + e.Error.Message);
            }
        }

        private void btnExit_Click(object sender, System.Windows.RoutedEventArgs e) {
            _log.Debug("Exit application");
            Close();
        }

        private void UpdateCrmConnectionStatus(string updateText) {
            lblCrmConnectionStatus.Content = updateText;
        }

        /// <summary>
        /// Called from the click handler on the UI thread before the worker starts.
        /// </summary>
        private void SetProgressBarMaxValue(int maxValue) {
            // Invoke blocks until the UI thread applies the value.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    pbProgress.Maximum = maxValue;
                })
            );
        }

        /// <summary>
        /// Called from the worker thread. Invoke makes the worker wait until the UI thread has set
        /// the value.
        /// </summary>
        private void UpdateProgressBar(int value) {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => pbProgress.Value = value)
            );
        }

        /// <summary>
        /// Closes the dialog through this window's Dispatcher, so the close runs on the UI thread
        /// whichever thread raises the event. This ends ShowDialog in btnSignIn_Click.
        /// </summary>
        private void ctrl_ConnectionToCrmCompleted(object sender, EventArgs e) {
            if (sender is CrmLogin) {
                this.Dispatcher.Invoke(() => {
                    ((CrmLogin)sender).Close();
                });
            }
        }

        private void ShowHtmlFileInIE(string htmlFile) {
            Process.Start("IExplore.exe", "file://" + htmlFile);
        }

        /// <summary>
        /// Carries the converted HTML to the worker through RunWorkerAsync and
        /// DoWorkEventArgs.Argument.
        /// </summary>
        private class LinkGenerationData {
            public string InputText;
        }
    }
}
