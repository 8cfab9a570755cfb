/*
 * Represents a list of child PNodes whose values are enumerated one child after another. Its size
 * is the sum of the child sizes. AddNode sets each child's list parent and position and merges the
 * child's property map, and Copy rebuilds the list through AddNode.
 */
using System.Collections.Generic;

namespace BelneLia.Adb.CsLayer
{
    public class PNodeList : PNode
    {
        public List<PNode> Nodes = new List<PNode>();

        public PNodeList()
        {
            NodeType = PNodeType.NodeList;
        }

        public override int SizeInDset
        {
            get
            {
                // For example, children of size 2 and 3 give 5, and an empty list gives 0.
                int result = 0;
                foreach (PNode n in Nodes) { result += n.SizeInDset; }
                return result;
            }
        }

        public void AddNode(PNode newNode)
        {
            newNode.ListParent = this;
            newNode.Location = Nodes.Count;
            Nodes.Add(newNode);
            foreach (KeyValuePair<int, PropertyNode> kv in newNode.PropertyMap)
            {
                PropertyMap.Add(kv);
            }
        }
        
        public override PNode Copy()
        {
            PNodeList result = new PNodeList();
            foreach (PNode n in Nodes) { result.AddNode(n.Copy()); }
            return result;
        }

        public override IEnumerable<LSetValue> LSetValues(LSetValue current)
        {
            foreach (PNode nodeChild in Nodes)
            {
                foreach (LSetValue nodeSol in nodeChild.LSetValues(current))
                {
                    yield return nodeSol;
                }
            }
        }
    }
}
