// Stand-in for the IRIS Next client library (see Types.cs): the services, which act on the
// repository of LowLevel.cs and refuse what a server would refuse.
using System.Collections.Generic;
using System.Linq;
using IRISNext.FiniteStateMachines;
using IRISNext.Messages;
using IRISNext.Services;
using IRISNext.Types;

namespace IRISNext.LowLevel
{
    internal class RepositoryServices : IDCObjectService, IDCObjectTypeService, IIndexModelService, IAccessControlListService,
        IRetentionDefinitionService, IAuthorityListService, IImportService, IImportBatchService, IStandardImportBatchService
    {
        private readonly Repository _r;

        public RepositoryServices(Repository repository)
        {
            _r = repository;
        }

        // Objects

        public MCode GetRoot()
        {
            return new MCode(_r.Root);
        }

        private static MDCObjectInfo Info(StoredObject o, bool versions)
        {
            return new MDCObjectInfo
            {
                Code = new MCode(o.Code),
                Properties = new MDCObjectBaseProperties { ObjectType = new MCode(o.Type), Labels = o.Labels.ToList() },
                RootVersion = versions && o.VersionCode != null ? new MDCObjectVersionInfo { Code = new MCode(o.VersionCode) } : null
            };
        }

        MDCObjectInfo IDCObjectService.Load(MCode code)
        {
            var o = _r.Objects.FirstOrDefault(i => i.Code == code?.Code);
            return o == null ? null : Info(o, true);
        }

        private IEnumerable<StoredObject> Select(MDCObjectUnifiedSearchCriteria criteria)
        {
            var found = _r.Objects.Where(o => (criteria.Id == null || o.Code == criteria.Id.Code) && (criteria.Filter == null || criteria.Filter.Matches(o, _r)));
            return criteria.SortField == null ? found : found.OrderBy(o => o.FieldValues(criteria.SortField.Code).FirstOrDefault());
        }

        public MSearchResult<MDCObjectInfo> Search(MDCObjectUnifiedSearchCriteria criteria)
        {
            return new MSearchResult<MDCObjectInfo> { Results = Select(criteria).Select(o => Info(o, true)).ToList() };
        }

        public MSearchResult<MDCObjectInfo> SearchShortInfo(MDCObjectUnifiedSearchCriteria criteria)
        {
            return new MSearchResult<MDCObjectInfo> { Results = Select(criteria).Select(o => Info(o, false)).ToList() };
        }

        public MSearchIdResult SearchId(MDCObjectUnifiedSearchCriteria criteria)
        {
            return new MSearchIdResult { Size = Select(criteria).Count() };
        }

        // A root type has no position; any other type goes under an object whose type may hold it
        public MCode Create(MDCObjectCreateData data)
        {
            var type = _r.Type(data.Properties?.ObjectType?.Code);
            if (type.State.Value == IndexModelFSM.STATE_RESERVED)
                throw new IRISNextRestApiException("Object type " + type.Code + " is reserved");
            var o = new StoredObject { Code = _r.NewCode(), Type = type.Code.Code, Labels = data.Properties.Labels.ToList() };
            if (!type.IsRoot)
            {
                var parent = _r.Find(data.Position?.Reference);
                if (!_r.Type(parent.Type).ChildObjectTypes.Contains(type.Code))
                    throw new IRISNextRestApiException("An object of type " + parent.Type + " cannot hold one of type " + type.Code);
                o.Parent = parent.Code;
            }
            Apply(o, type, data.SecurityData, data.RetentionData, data.IndexCard, data.BinaryContent?.Data);
            if (type.IndexModel != null)
                foreach (var field in _r.IndexModels.First(m => m.Code.Equals(type.IndexModel)).Groups.SelectMany(g => g.Fields).Where(f => f.Required))
                    if (!o.FieldValues(field.Code.Code).Any(v => !string.IsNullOrEmpty(v)))
                        throw new IRISNextRestApiException("The index field " + field.Code + " is required");
            _r.Objects.Add(o);
            return new MCode(o.Code);
        }

        public void Update(MCode code, MDCObjectUpdateData data)
        {
            var o = _r.Find(code);
            var version = data.VersionsData?.VersionToUpdateData;
            if (version != null && version.VersionToUpdate?.Code != o.VersionCode)
                throw new IRISNextRestApiException("Version " + version.VersionToUpdate + " not found");
            if (data.Properties != null)
                o.Labels = data.Properties.Labels.ToList();
            Apply(o, _r.Type(o.Type), data.SecurityData, data.RetentionData, data.IndexCard, version?.Data);
        }

        private void Apply(StoredObject o, MDCObjectTypeInfo type, MDCObjectSecurityData security, MDCObjectRetentionData retention, MIndexCard card, MBinaryContentCreateData binary)
        {
            if (security?.AclInstanceData != null)
                o.Acl = _r.Acls.FirstOrDefault(a => a.Code.Equals(security.AclInstanceData.Acl))?.Code.Code ?? throw new IRISNextRestApiException("ACL " + security.AclInstanceData.Acl + " not found");
            if (retention != null)
                o.Rtd = _r.RetentionDefinitions.FirstOrDefault(a => a.Code.Equals(retention.RetentionDefinition))?.Code.Code ?? throw new IRISNextRestApiException("Retention definition " + retention.RetentionDefinition + " not found");
            if (card != null)
            {
                var model = _r.IndexModels.FirstOrDefault(m => m.Code.Equals(type.IndexModel)) ?? throw new IRISNextRestApiException("Object type " + type.Code + " has no index model");
                foreach (var group in card.Groups)
                    foreach (var field in group.Fields)
                    {
                        var info = model.Groups.FirstOrDefault(g => g.Code.Equals(group.Code))?.Fields.FirstOrDefault(f => f.Code.Equals(field.Code)) ?? throw new IRISNextRestApiException("Index field " + group.Code + "." + field.Code + " not found");
                        if (info.AuthorityList != null && !_r.AuthorityLists.First(l => l.Code.Equals(info.AuthorityList)).Entries.Any(e => e.Code.Code == field.Value))
                            throw new IRISNextRestApiException(field.Value + " is not an entry of " + info.AuthorityList);
                    }
                o.IndexCard = card;
            }
            if (binary != null)
            {
                if (type.VersionOptions == null)
                    throw new IRISNextRestApiException("Object type " + type.Code + " holds no binary");
                o.VersionCode = o.VersionCode ?? _r.NewCode();
                o.Content = binary.DataAsRawBinary.Bytes;
                o.OriginalFileName = binary.BaseInfo.OriginalFileName;
                o.MimeType = binary.BaseInfo.MimeType;
            }
        }

        // Deletes the object and all it holds
        public void Delete(MCode code)
        {
            var o = _r.Find(code);
            foreach (var child in _r.Objects.Where(c => c.Parent == o.Code).ToList())
                Delete(new MCode(child.Code));
            _r.Objects.Remove(o);
        }

        // Object types and index models

        public List<MDCObjectTypeInfo> SearchInfo(MDCObjectTypeSearchCriteria criteria)
        {
            return _r.Types.Where(t => (!criteria.IsRoot || t.IsRoot) && (criteria.Id == null || t.Code.Equals(criteria.Id))
                && (criteria.CodeContaining == null || t.Code.Code.Contains(criteria.CodeContaining))).ToList();
        }

        public List<MCode> SearchCode(MDCObjectTypeSearchCriteria criteria)
        {
            return SearchInfo(criteria).Select(t => t.Code).ToList();
        }

        MDCObjectTypeInfo IDCObjectTypeService.Load(MCode code)
        {
            return _r.Types.FirstOrDefault(t => t.Code.Equals(code));
        }

        MIndexModelInfo IIndexModelService.Load(MCode code)
        {
            return _r.IndexModels.FirstOrDefault(m => m.Code.Equals(code));
        }

        // Lists

        public List<MReferenceInfo> Search(MAccessControlListSearchCriteria criteria)
        {
            return _r.Acls;
        }

        public List<MReferenceInfo> Search(MRetentionDefinitionSearchCriteria criteria)
        {
            return _r.RetentionDefinitions;
        }

        public List<MAuthorityListInfo> Search(MAuthorityListSearchCriteria criteria)
        {
            return _r.AuthorityLists.Where(l => criteria.Id == null || l.Code.Equals(criteria.Id)).ToList();
        }

        MAuthorityListInfo IAuthorityListService.Load(MCode code)
        {
            return _r.AuthorityLists.FirstOrDefault(l => l.Code.Equals(code));
        }

        // Import jobs and their batches

        public List<MImportJobInfo> SearchJobs(MImportJobSearchCriteria criteria)
        {
            return _r.ImportJobs;
        }

        private MImportJobInfo Job(MCode code, string source)
        {
            return _r.ImportJobs.FirstOrDefault(j => j.Code.Equals(code) && j.Details.ImportDataSource.Type == source && j.State.Value != ImportFSM.STATE_INACTIVE)
                ?? throw new IRISNextRestApiException("No active " + source + " import job " + code);
        }

        public List<MImportBatchInfo> Search(MImportBatchSearchCriteria criteria)
        {
            return _r.ImportBatches.Select(b => new MImportBatchInfo { Code = new MCode(b.Code), Path = b.Path }).ToList();
        }

        public MCode StartCreate(MImportBatchCreateData data)
        {
            Job(data.Job, "STD");
            if (string.IsNullOrEmpty(data.Path) || _r.ImportBatches.Any(b => b.Path == data.Path))
                throw new IRISNextRestApiException("Invalid or existing batch path \"" + data.Path + "\"");
            var batch = new ImportBatch { Code = _r.NewCode(), Job = data.Job.Code, Path = data.Path, Variables = Repository.Variables(data.Variables) };
            _r.ImportBatches.Add(batch);
            return new MCode(batch.Code);
        }

        // A batch being created, which takes documents until it is committed or rolled back
        private ImportBatch Creating(MCode code)
        {
            return _r.ImportBatches.FirstOrDefault(b => b.Code == code?.Code && !b.Committed) ?? throw new IRISNextRestApiException("No batch " + code + " in creation");
        }

        public void AddDocument(MCode batch, MImportBatchDocumentCreateData data)
        {
            Creating(batch).Documents.Add(new ImportDocument { Filename = data.Filename, Variables = Repository.Variables(data.Variables), Content = data.Binary.Bytes });
        }

        public void CommitCreate(MCode batch)
        {
            Creating(batch).Committed = true;
        }

        public void RollbackCreate(MCode batch)
        {
            _r.ImportBatches.Remove(Creating(batch));
        }

        // Standard import batches: batch, units, documents and pages

        public MCode StartCreateBatch(MSIBatchCreateData data)
        {
            var batch = new BatchItem { Code = _r.NewCode(), Job = Job(data.Job, "SIB").Code.Code, Variables = Repository.Variables(data.Variables) };
            _r.StandardImportBatches.Add(batch);
            return new MCode(batch.Code);
        }

        private BatchItem Item(MCode batch, params MCode[] path)
        {
            var item = _r.StandardImportBatches.FirstOrDefault(b => b.Code == batch?.Code && !b.Committed) ?? throw new IRISNextRestApiException("No batch " + batch + " in creation");
            foreach (var code in path)
                item = item.Items.FirstOrDefault(i => i.Code == code?.Code) ?? throw new IRISNextRestApiException("Item " + code + " not found in batch " + batch);
            return item;
        }

        private MCode Add(BatchItem parent, Newtonsoft.Json.Linq.JRaw variables, string originalFilename)
        {
            var item = new BatchItem { Code = _r.NewCode(), Variables = Repository.Variables(variables), OriginalFilename = originalFilename };
            parent.Items.Add(item);
            return new MCode(item.Code);
        }

        public MCode AddUnit(MCode batch, MSIUnitCreateData data)
        {
            return Add(Item(batch), data.Variables, null);
        }

        public MCode AddDocument(MCode batch, MCode unit, MSIDocumentCreateData data)
        {
            return Add(Item(batch, unit), data.Variables, data.OriginalFilename);
        }

        public void UploadDocument(MCode batch, MCode unit, MCode document, BinaryData data)
        {
            Item(batch, unit, document).Content = data.Bytes ?? throw new IRISNextRestApiException("No data");
        }

        public MCode AddPage(MCode batch, MCode unit, MCode document, MSIPageCreateData data)
        {
            return Add(Item(batch, unit, document), data.Variables, data.OriginalFilename);
        }

        public void UploadPage(MCode batch, MCode unit, MCode document, MCode page, BinaryData data)
        {
            Item(batch, unit, document, page).Content = data.Bytes ?? throw new IRISNextRestApiException("No data");
        }

        public void CommitBatch(MCode batch)
        {
            Item(batch).Committed = true;
        }

        public void RollbackBatch(MCode batch)
        {
            _r.StandardImportBatches.Remove(Item(batch));
        }
    }
}
