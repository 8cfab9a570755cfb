/*
 * Represents a cross product of child PNodes. Its size is the product of the child sizes, and
 * enumerating its values walks every combination of the children's values depth-first. AddNode
 * links a child back to this set, records the child's position and merges the child's property map
 * into this set's map. Copy rebuilds the set through AddNode from a copy of each child.
 */
using System.Collections.Generic;

namespace BelneLia.Adb.CsLayer
{
    public class PCrossSet : PNode
    {
        public List<PNode> Nodes = new List<PNode>();

        public PCrossSet()
        {
            NodeType = PNodeType.CrossSet;
        }

        public override int SizeInDset
        {
            get
            {
                // Starts at 1, so an empty set has size 1. For example, children of size 2 and 3
                // give 6, and any child of size 0 makes the product 0.
                int set_size = 1;
                foreach (PNode n in Nodes) { set_size *= n.SizeInDset; }
                return set_size;
            }
        }

        public void AddNode(PNode newNode)
        {
            newNode.CrossParent = this;
            newNode.Location = Nodes.Count;
            Nodes.Add(newNode);
            // This copies only the entries the child has at the moment it is added, so properties
            // added to the child later are not seen here.
            foreach (KeyValuePair<int, PropertyNode> kv in newNode.PropertyMap)
            {
                PropertyMap.Add(kv);
            }
        }

        public override void GetIdLists(List<PNodeIdList> lists, PNode requester)
        {
            base.GetIdLists(lists, requester);

            foreach (PNode child in Nodes)
            {
                // Skips the child that made the request, so a request coming up from a child does
                // not go back down into it.
                if (child != requester)
                    child.GetIdLists(lists, this);
            }
        }

        public override PNode Copy()
        {
            PCrossSet result = new PCrossSet();
            foreach (PNode n in Nodes) { result.AddNode(n.Copy()); }
            return result;
        }

        /// <summary>
        /// Recurses from the last child down to index 0. For each value the child at this level
        /// produces, it enumerates all combinations of the lower levels and yields current once the
        /// level drops below 0. The same current object is yielded every time, so consumers see it
        /// change between yields. For IdList children, an id spec is pushed before that child's
        /// values and popped after them.
        /// </summary>
        protected IEnumerable<LSetValue> LSetValuesAtOneLevel(LSetValue current, int level)
        {
            if (level >= 0)
            {
                PNode child = Nodes[level];

                if (child.NodeType == PNodeType.IdList)
                {
                    current.Ids.Push(new LSetValueIdSpec());
                }

                foreach (LSetValue nodeSol in child.LSetValues(current))
                {
                    foreach (LSetValue sol in LSetValuesAtOneLevel(current, level - 1))
                    {
                        yield return sol;
                    }
                }

                if (child.NodeType == PNodeType.IdList)
                {
                    current.Ids.Pop();
                }
            }
            else
            {
                yield return current;
            }
        }

        public override IEnumerable<LSetValue> LSetValues(LSetValue current)
        {
            foreach (LSetValue sol in LSetValuesAtOneLevel(current, Nodes.Count - 1))
            {
                yield return sol;
            }
        }

    }
}
