using System;

namespace ECMConnectors
{
    /// <summary>
    /// Index field of an export: the host fills Value before Run.
    /// </summary>
    public class IndexField
    {
        public String ID { get; }
        public String Name { get; }
        public String Value { get; set; }
        /// <summary>Values the field takes, or null when it is free text.</summary>
        public String[] List { get; }
        public Boolean MultiSelect { get; }
        public Boolean IsFile { get; }

        public IndexField(String id, String name, String value, String[] list, Boolean multiSelect, Boolean isFile)
        {
            ID = id;
            Name = name;
            Value = value;
            List = list;
            MultiSelect = multiSelect;
            IsFile = isFile;
        }

        public IndexField(String id, String name, String value, Boolean isFile)
            : this(id, name, value, null, false, isFile)
        {
        }
    }
}
