/*
 * Fetches entity-level metadata for all entities in one RetrieveAllEntitiesRequest and indexes it
 * by logical name. Other classes then test whether an entity exists and read its primary name
 * attribute. RetrieveEntityMetadata must run first; until then HasEntity is false for every name.
 * GetPrimaryNameAttribute throws KeyNotFoundException for an unknown name, so callers check
 * HasEntity first.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Collections.Generic;

namespace CrmLinkBuddyWpf {
    /// <summary>
    /// Retrieves the entity metadata of a CRM organization and keeps it by logical name.
    /// </summary>
    public class CrmMetadataRetriever {
        private readonly IOrganizationService _service;
        private readonly Dictionary<string, EntityMetadata> _entityMetadata = new Dictionary<string, EntityMetadata>();

        public CrmMetadataRetriever(IOrganizationService service) {
            _service = service;
        }

        public IEnumerable<string> EntityLogicalNames => _entityMetadata.Keys;

        public void RetrieveEntityMetadata() {
            var response = (RetrieveAllEntitiesResponse)_service.Execute(
                new RetrieveAllEntitiesRequest { EntityFilters = EntityFilters.Entity });
            foreach (EntityMetadata metadata in response.EntityMetadata) {
                // Assigning through the indexer means a repeated call refreshes entries instead of
                // throwing on duplicates.
                _entityMetadata[metadata.LogicalName] = metadata;
            }
        }

        public bool HasEntity(string entityLogicalName) {
            return _entityMetadata.ContainsKey(entityLogicalName);
        }

        public string GetPrimaryNameAttribute(string entityLogicalName) {
            return _entityMetadata[entityLogicalName].PrimaryNameAttribute;
        }
    }
}
