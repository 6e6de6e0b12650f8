/*
 * Keeps the chain of nodes from a root down to a selected node, fetched through a ConnectionBase,
 * along with the node list GetNodes returns for the selected id. The constructor builds the chain
 * by walking ParentId upward, and Select then trims or extends it as the selection moves.
 */
using DrareNo;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DrareNo.Base
{
    public class Breadcrumb : List<DrareNo.Node>
    {
        private readonly ConnectionBase _connection;

        public List<DrareNo.Node> Nodes { get; private set; }

        /// <summary>
        /// Joins the names of the chain, skipping nodes whose Id is null, empty, "root" or "sroot";
        /// a chain root, A, B gives "/A/B".
        /// </summary>
        public string Path
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (DrareNo.Node node in this)
                {
                    if (node.Id != null && node.Id != "" && node.Id != "root" && node.Id != "sroot")
                    {
                        builder.Append("/" + node.Name);
                    }
                }
                return builder.ToString();
            }
        }
        public DrareNo.Node Node { get; private set; }

        public Breadcrumb(ConnectionBase connection, string id)
        {
            _connection = connection;

            if (id == null || id.Length <= 0)
            {
                id = "";
            }

            DrareNo.Node node = Node = _connection.GetNode(id);

            if (node?.Id != null)
            {
                Insert(0, node);

                // Inserting at index 0 keeps the chain ordered from the root down to the selected
                // node.
                while (!node.IsRoot)
                {
                    DrareNo.Node parent = _connection.GetNode(node.ParentId);
                    // A failed lookup gives a node with no Id, which ends the walk.
                    if (parent?.Id == null)
                    {
                        break;
                    }
                    Insert(0, parent);
                    node = parent;
                    if (parent.IsRoot)
                    {
                        break;
                    }
                }
            }
            Nodes = _connection.GetNodes(id);
        }

        /// <summary>
        /// A node already in the chain, matched by Id, cuts off everything after it: in [R, A, B,
        /// C], selecting A removes two items and leaves [R, A], while selecting C removes nothing.
        /// Any other node is appended.
        /// </summary>
        public void Select(DrareNo.Node node)
        {
            int count = Count;
            int index = 1;
            if (this.Any(n => n.Id == node.Id))
            {
                foreach (DrareNo.Node n in this)
                {
                    if (n.Id == node.Id && index < count)
                    {
                        RemoveRange(index, count - index);
                        // The break leaves the foreach before the shortened list is enumerated
                        // again, which would throw.
                        break;
                    }
                    if (index < count)
                    {
                        index++;
                    }
                }
            }
            else
            {
                Add(node);
            }
            Node = node;
            Nodes = _connection.GetNodes(node.Id);
        }
    }
}
