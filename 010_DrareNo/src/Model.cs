namespace DrareNo
{
    /// <summary>
    /// An item of a destination's tree, e.g. a folder or a document.
    /// </summary>
    public class Node
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public string Icon { get; set; }
        public bool Selectable { get; set; }
        public bool IsRoot { get; set; }

        // Lists show a node by its name
        public override string ToString()
        {
            return Name;
        }
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class IndexField
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string List { get; set; }
        public string Link { get; set; }
        public string Value { get; set; }
        public bool External { get; set; }
        public bool Required { get; set; }
        public bool Multiple { get; set; }
        public bool Dependent { get; set; }
        public bool Multiline { get; set; }
        public bool Forbidden { get; set; }
        public bool Unique { get; set; }
        public bool Hidden { get; set; }
        public string Language { get; set; }
    }

    public class ObjectType
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Model { get; set; }
        public string Content { get; set; }
        public bool IsRoot { get; set; }
        public bool CanChangeAcl { get; set; }
        public bool CanChangeRtd { get; set; }
    }

    public class ObjectClass
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Model { get; set; }
    }

    public class Database
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class DataSource
    {
    }
}
