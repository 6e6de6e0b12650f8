using System;
using System.Collections.Generic;

namespace ECMConnectors
{
    /// <summary>
    /// Folder of the destination's tree, with its sub-folders.
    /// </summary>
    public class PathNode
    {
        public String Name { get; }
        public String ID { get; }
        /// <summary>A field, because the tree is built by passing it by reference.</summary>
        public List<PathNode> Children = new List<PathNode>();

        public PathNode(String name, String id)
        {
            Name = name;
            ID = id;
        }
    }
}
