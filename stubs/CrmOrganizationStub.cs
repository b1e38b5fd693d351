// Stand-in for a CRM server's organization service, which can't be had here: answers
// RetrieveAllEntitiesRequest and Retrieve from records read from a data file (crm-records.csv).
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Microsoft.Xrm.Tooling.Connector {
    /// <summary>
    /// Stand-in CRM organization: one record a line of the data file, as entity logical name,
    /// primary name attribute, record id, primary name value.
    /// </summary>
    public class CrmOrganizationStub : IOrganizationService {
        private readonly string[][] _records;

        public CrmOrganizationStub(string dataFile) {
            _records = File.ReadAllLines(dataFile).Where(l => l.Trim().Length > 0)
                .Select(l => l.Split(new[] { ',' }, 4)).ToArray();
        }

        public OrganizationResponse Execute(OrganizationRequest request) {
            if (!(request is RetrieveAllEntitiesRequest)) { throw new NotSupportedException(request.RequestName); }
            var response = new RetrieveAllEntitiesResponse();
            response.Results["EntityMetadata"] = _records.GroupBy(r => r[0]).Select(g => {
                var metadata = new EntityMetadata { LogicalName = g.Key };
                // The setter is internal: the server fills it in.
                typeof(EntityMetadata).GetProperty("PrimaryNameAttribute").SetValue(metadata, g.First()[1]);
                return metadata;
            }).ToArray();
            return response;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) {
            string[] record = _records.FirstOrDefault(r => r[0] == entityName && new Guid(r[2]) == id);
            if (record == null) {
                string message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id);
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
            }
            var entity = new Entity(entityName, id);
            entity[record[1]] = record[3];
            return entity;
        }

        public Guid Create(Entity entity) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public EntityCollection RetrieveMultiple(QueryBase query) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
