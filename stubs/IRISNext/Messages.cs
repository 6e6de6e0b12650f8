// Stand-in for the IRIS Next client library (see Types.cs): search criteria and filters, which
// the repository of LowLevel.cs applies to its objects.
using System.Collections.Generic;
using System.Linq;
using IRISNext.LowLevel;
using IRISNext.Types;

namespace IRISNext.Messages
{
    public class MDCObjectUnifiedSearchCriteria
    {
        public bool ShowDefaultCriteria { get; set; }
        public bool PrepareDatabaseStatement { get; set; }
        public bool FilterVersionsAndRenditions { get; set; }
        public string LtaObjects { get; set; }
        public string ReplacedObjects { get; set; }
        public int DeletedObjects { get; set; }
        public MDCObjectSearchFilter Filter { get; set; }
        public MCode Id { get; set; }
        // Set by SavedQueryTools.InitializeSorting: results come sorted by this field
        public MCode SortField { get; set; }
    }

    public class MDCObjectTypeSearchCriteria
    {
        public bool IsRoot { get; set; }
        public MCode Id { get; set; }
        public string CodeContaining { get; set; }
    }

    public class MAccessControlListSearchCriteria { }

    public class MRetentionDefinitionSearchCriteria { }

    public class MAuthorityListSearchCriteria
    {
        public MCode Id { get; set; }
    }

    public class MImportJobSearchCriteria { }

    public class MImportBatchSearchCriteria { }

    public abstract class MDCObjectSearchFilter
    {
        internal abstract bool Matches(StoredObject item, Repository repository);
    }

    public class MDCObjectSearchFilterGroup : MDCObjectSearchFilter
    {
        public const int OPERATOR_AND = 1;
        public const int OPERATOR_OR = 2;
        public int Operator { get; set; }
        public List<MDCObjectSearchFilter> Filters { get; } = new List<MDCObjectSearchFilter>();

        internal override bool Matches(StoredObject item, Repository repository)
        {
            return Operator == OPERATOR_OR ? Filters.Any(f => f.Matches(item, repository)) : Filters.All(f => f.Matches(item, repository));
        }
    }

    // The conditions on the object's type; the type code is the field RESERVED_OBJECTTYPE_FIELD_CODE
    public class MDCObjectSearchFilterOnObjectType : MDCObjectSearchFilterGroup
    {
    }

    public class MDCObjectSearchFilterOnField : MDCObjectSearchFilter
    {
        public const int OPERATOR_EQUALS = 1;
        public MCode Field { get; set; }
        public int Operator { get; set; }
        public List<string> Values { get; set; } = new List<string>();

        internal override bool Matches(StoredObject item, Repository repository)
        {
            return item.FieldValues(Field.Code).Any(v => Values.Contains(v));
        }
    }

    public class MDCObjectSearchFilterOnParent : MDCObjectSearchFilter
    {
        public MCode Parent { get; set; }

        internal override bool Matches(StoredObject item, Repository repository)
        {
            return item.Parent == Parent?.Code;
        }
    }

    // Matches the parent of the given child
    public class MDCObjectSearchFilterOnChild : MDCObjectSearchFilter
    {
        public MCode Child { get; set; }

        internal override bool Matches(StoredObject item, Repository repository)
        {
            return repository.Objects.Any(o => o.Code == Child?.Code && o.Parent == item.Code);
        }
    }
}

namespace IRISNext.FiniteStateMachines
{
    public static class ImportFSM
    {
        public const string STATE_ACTIVE = "Active";
        public const string STATE_INACTIVE = "Inactive";
    }

    public static class IndexModelFSM
    {
        public const string STATE_ACTIVE = "Active";
        public const string STATE_RESERVED = "Reserved";
    }
}

namespace IRISNext.Tools
{
    using IRISNext.Messages;

    public static class SavedQueryTools
    {
        // The children of an object are listed by their description
        public static void InitializeSorting(MDCObjectUnifiedSearchCriteria criteria, MDCObjectTypeInfo type)
        {
            criteria.SortField = ReservedObjects.RESERVED_OBJECT_FIELD_DESCRIPTION;
        }
    }
}
