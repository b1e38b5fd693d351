using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace CrmLinkBuddyWpf {
    /// <summary>
    /// Finds the CRM record that has an id, trying the most common entities first.
    /// </summary>
    public class CrmRecordFinder {
        private readonly IOrganizationService _service;
        private readonly CrmMetadataRetriever _metadataRetriever;
        private readonly List<string> _entityLogicalNames;

        public CrmRecordFinder(IOrganizationService service, CrmMetadataRetriever metadataRetriever, List<string> mostCommonEntityLogicalNames) {
            _service = service;
            _metadataRetriever = metadataRetriever;
            _entityLogicalNames = mostCommonEntityLogicalNames.Concat(metadataRetriever.EntityLogicalNames)
                .Distinct().Where(metadataRetriever.HasEntity).ToList();
        }

        public RetrievedEntityRecord RetrieveRecordById(Guid id) {
            foreach (string logicalName in _entityLogicalNames) {
                string primaryNameAttribute = _metadataRetriever.GetPrimaryNameAttribute(logicalName);
                try {
                    Entity record = _service.Retrieve(logicalName, id, new ColumnSet(primaryNameAttribute));
                    return new RetrievedEntityRecord {
                        EntityLogicalName = logicalName,
                        RecordPrimaryNameValue = record.GetAttributeValue<string>(primaryNameAttribute)
                    };
                } catch (FaultException<OrganizationServiceFault>) {
                    // no record of this entity has the id, try the next entity
                }
            }
            return new RetrievedEntityRecord();
        }

        /// <summary>
        /// The entity and primary name of a found record; EntityLogicalName is null when none was found.
        /// </summary>
        public class RetrievedEntityRecord {
            public string EntityLogicalName { get; set; }
            public string RecordPrimaryNameValue { get; set; }
        }
    }
}
