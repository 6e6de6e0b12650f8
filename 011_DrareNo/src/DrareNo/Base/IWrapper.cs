using System.Collections.Generic;
using System.IO;

namespace DrareNo.Base
{
    /// <summary>
    /// Members take the implicit values 0 to 5 in declaration order, and Connection (0) is what an
    /// unassigned NodeType field holds. Add new members at the end, because inserting or reordering
    /// renumbers the rest and changes the meaning of any value already stored or compared as an
    /// integer.
    /// </summary>
    public enum NodeType { Connection, RuleSet, Rule, Field, Type, Fragment };

    /// <summary>
    /// Contract every connector implements, so adding a member here breaks each implementing class
    /// until it supplies that member. Authorize both returns a bool and passes a bool to its
    /// callback. GetObjectTypes and GetObjectClasses are overloaded: the parameterless form lists
    /// all entries, and the id form still returns a list, so a lookup by id may give zero or
    /// several entries. Upload and Download each have a file-path form and a Stream form. AddObject
    /// limits its type argument to RuleSetBase, while AddSignal accepts any type.
    /// </summary>
    public interface IWrapper : IParameterizable
    {

        /// <summary>
        /// Get IRIS path from its ID.
        /// </summary>
        /// <param name="id">IRIS ID</param>
        /// <returns>The path</returns>
        string GetPath(string id);

        /// <summary>
        /// Authorize the link between Collect. and IRIS.
        /// </summary>
        bool Authorize(System.Action<bool> callback);

        /// <summary>
        /// Abort the authorization process.
        /// </summary>
        bool AbortAuthorization(string userId);

        /// <summary>
        /// Is the authentication valid?
        /// </summary>
        /// <returns>The state</returns>
        bool IsValid();

        /// <summary>
        /// Is the user logged?
        /// </summary>
        /// <returns>The state</returns>
        bool IsAuthorized();

        /// <summary>
        /// Is the user logged in?
        /// </summary>
        /// <returns>The state</returns>
        bool IsLogged();

        /// <summary>
        /// Is the wrapper initialized?
        /// </summary>
        /// <returns>The state</returns>
        bool IsInitialized();

        /// <summary>
        /// Connect to IRIS.
        /// </summary>
        /// <returns>The state</returns>
        bool Connect();

        /// <summary>
        /// Is the connection open?
        /// </summary>
        /// <returns>The state</returns>
        bool IsConnected();

        /// <summary>
        /// Disconnect from IRIS.
        /// </summary>
        /// <returns>The state</returns>
        bool Disconnect();

        /// <summary>
        /// List evailable mime types.
        /// </summary>
        /// <returns>The list of mime types</returns>
        List<string> GetMimeTypes();

        /// <summary>
        /// List connections or rule sets.
        /// </summary>
        /// <param name="id">The parent ID</param>
        /// <returns>The list of paths</returns>
        List<string> GetList(string id);

        /// <summary>
        /// Get the node corresponding to a path.
        /// </summary>
        /// <param name="id">The path's ID</param>
        /// <returns>The node</returns>
        DrareNo.Node GetNode(string id);

        /// <summary>
        /// List children nodes from the parent ID.
        /// </summary>
        /// <param name="id">The parent ID</param>
        /// <returns>The list of children nodes</returns>
        List<DrareNo.Node> GetNodes(string id);

        /// <summary>
        /// Get differences between nodes in database and in cloud for a given connection ID.
        /// </summary>
        /// <param name="id">Connection ID</param>
        /// <returns>A list of nodes</returns>
        List<DrareNo.Node> Diff(string id);

        /// <summary>
        /// Login list
        /// </summary>
        /// <returns>The list of available logins</returns>
        List<string> GetLogins();

        /// <summary>
        /// Current user.
        /// </summary>
        User GetUser();

        /// <summary>
        /// Get list of database.
        /// </summary>
        List<Database> GetDatabases();

        /// <summary>
        /// Get index fields for an object.
        /// </summary>
        /// <param name="id">Object ID</param>
        List<IndexField> GetIndexFields(string id);

        /// <summary>
        /// Set index fields for an object.
        /// </summary>
        /// <param name="id">Object ID</param>
        List<IndexField> SetIndexFields(string id, string label, string value);

        /// <summary>
        /// List existing object types.
        /// </summary>
        /// <returns>The list of object types</returns>
        List<ObjectType> GetObjectTypes();

        /// <summary>
        /// Get an object type from its Id.
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>The list of object types</returns>
        List<ObjectType> GetObjectTypes(string id);

        /// <summary>
        /// List existing object classes.
        /// </summary>
        /// <returns>The list of object classes</returns>
        List<ObjectClass> GetObjectClasses();

        /// <summary>
        /// Get an object class from its Id.
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>The object class</returns>
        List<ObjectClass> GetObjectClasses(string id);

        /// <summary>
        /// List existing data.
        /// </summary>
        /// <returns>The list of links</returns>
        List<string> GetData(string id);

        /// <summary>
        /// Upload data from a file.
        /// </summary>
        /// <returns>The state</returns>
        bool Upload(string id, string name, string type, string path);

        /// <summary>
        /// Upload data from a stream.
        /// </summary>
        /// <returns>The state</returns>
        bool Upload(string id, string name, Stream stream);

        /// <summary>
        /// Get data from path.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="path">path</param>
        bool Download(string id, string path);

        /// <summary>
        /// Get data into a stream.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="stream">stream</param>
        bool Download(string id, Stream stream);

        /// <summary>
        /// Delete instance from id.
        /// </summary>
        /// <param name="id">id</param>
        bool Delete(string id);

        /// <summary>
        /// Get the authorization URL
        /// </summary>
        string GetAuthorizationUrl();

        /// <summary>
        /// Get the access token from a response
        /// </summary>
        /// <param name="request">http(s) response</param>
        /// <returns>access token</returns>
        string GetAccessToken(string request);

        /// <summary>
        /// Add a signal to IRIS
        /// </summary>
        /// <returns>The state</returns>
        bool AddSignal<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields);

        /// <summary>
        /// Add an object to IRIS
        /// </summary>
        /// <returns>The state</returns>
        bool AddObject<T>(T ruleSet, Evaluator evaluator, Dictionary<string, string> fields, IEnumerable<string> files)
            where T : RuleSetBase;
    };
}
