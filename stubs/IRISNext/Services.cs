// Stand-in for the IRIS Next client library (see Types.cs): the login and the services. The
// repository is read from the data file that the environment variable DRARENO_IRISNEXT_DATA
// names, by default irisnext.json beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using IRISNext.Cache;
using IRISNext.LowLevel;
using IRISNext.Messages;
using IRISNext.Types;

namespace IRISNext.Services
{
    public interface IService { }

    public class MSession
    {
        private readonly MDatabaseInfo _database;
        internal MSession(MDatabaseInfo database) { _database = database; }
        public MDatabaseInfo getDatabaseInfo() { return _database; }
    }

    public interface IServiceFactory
    {
        bool IsConnected { get; }
        MSession Session { get; }
        void Disconnect();
        T GetCacheService<T>() where T : IService;
    }

    public class ConnectionInformations
    {
        public string Server { get; }
        public string Database { get; }
        public string User { get; }
        public string Password { get; }
        public object Proxy { get; }
        public bool KeepAlive { get; }
        public string Language { get; }
        public bool Trace { get; }

        public ConnectionInformations(string server, string database, string user, string password, object proxy, bool keepAlive, string language, bool trace)
        {
            Server = server;
            Database = database;
            User = user;
            Password = password;
            Proxy = proxy;
            KeepAlive = keepAlive;
            Language = language;
            Trace = trace;
        }
    }

    public static class APIFactory
    {
        public const string DataSetting = "DRARENO_IRISNEXT_DATA";

        // Logs in: the database, the user and the password must be those of the data file
        public static IServiceFactory CreateFactoryFactory(ConnectionInformations informations, bool trace)
        {
            var data = Environment.GetEnvironmentVariable(DataSetting);
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Path.GetDirectoryName(new Uri(typeof(APIFactory).Assembly.CodeBase).LocalPath), "irisnext.json");
            var repository = Repository.Open(data);
            return new ServiceCache(repository, repository.Login(informations.Database, informations.User, informations.Password));
        }
    }

    public interface IDCObjectService : IService
    {
        MCode GetRoot();
        MDCObjectInfo Load(MCode code);
        MSearchResult<MDCObjectInfo> Search(MDCObjectUnifiedSearchCriteria criteria);
        MSearchResult<MDCObjectInfo> SearchShortInfo(MDCObjectUnifiedSearchCriteria criteria);
        MSearchIdResult SearchId(MDCObjectUnifiedSearchCriteria criteria);
        MCode Create(MDCObjectCreateData data);
        void Update(MCode code, MDCObjectUpdateData data);
        void Delete(MCode code);
    }

    public interface IDCObjectTypeService : IService
    {
        List<MDCObjectTypeInfo> SearchInfo(MDCObjectTypeSearchCriteria criteria);
        List<MCode> SearchCode(MDCObjectTypeSearchCriteria criteria);
        MDCObjectTypeInfo Load(MCode code);
    }

    public interface IIndexModelService : IService
    {
        MIndexModelInfo Load(MCode code);
    }

    public interface IAccessControlListService : IService
    {
        List<MReferenceInfo> Search(MAccessControlListSearchCriteria criteria);
    }

    public interface IRetentionDefinitionService : IService
    {
        List<MReferenceInfo> Search(MRetentionDefinitionSearchCriteria criteria);
    }

    public interface IAuthorityListService : IService
    {
        List<MAuthorityListInfo> Search(MAuthorityListSearchCriteria criteria);
        MAuthorityListInfo Load(MCode code);
    }

    public interface IImportService : IService
    {
        List<MImportJobInfo> SearchJobs(MImportJobSearchCriteria criteria);
    }

    public interface IImportBatchService : IService
    {
        List<MImportBatchInfo> Search(MImportBatchSearchCriteria criteria);
        MCode StartCreate(MImportBatchCreateData data);
        void AddDocument(MCode batch, MImportBatchDocumentCreateData data);
        void CommitCreate(MCode batch);
        void RollbackCreate(MCode batch);
    }

    public interface IStandardImportBatchService : IService
    {
        MCode StartCreateBatch(MSIBatchCreateData data);
        MCode AddUnit(MCode batch, MSIUnitCreateData data);
        MCode AddDocument(MCode batch, MCode unit, MSIDocumentCreateData data);
        void UploadDocument(MCode batch, MCode unit, MCode document, BinaryData data);
        MCode AddPage(MCode batch, MCode unit, MCode document, MSIPageCreateData data);
        void UploadPage(MCode batch, MCode unit, MCode document, MCode page, BinaryData data);
        void CommitBatch(MCode batch);
        void RollbackBatch(MCode batch);
    }
}

namespace IRISNext.Cache
{
    using IRISNext.Services;

    // The services of one session; after Disconnect there are none
    internal class ServiceCache : IServiceFactory
    {
        private readonly RepositoryServices _services;
        public MSession Session { get; }
        public bool IsConnected { get; private set; } = true;

        public ServiceCache(Repository repository, MDatabaseInfo database)
        {
            _services = new RepositoryServices(repository);
            Session = new MSession(database);
        }

        public void Disconnect() { IsConnected = false; }

        public T GetCacheService<T>() where T : IService
        {
            return IsConnected && _services is T service ? service : default(T);
        }
    }
}
