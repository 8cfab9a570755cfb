/*
 * Parses LSET records into trees of PNodes. IDSETs are looked up by %name, grouped with
 * parentheses, crossed with & and listed by placing operands next to each other. Finish records
 * the name and adds the set to the static LSetMap; parsing happens on the first read of Node.
 * PropertyNode leaves carry a property number, data type and unit row, and PNodeIdList leaves
 * carry a SumIdList. LSetValues on a node yields LSetValue entries that pair id positions with a
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelneLia.Adb.CsLayer
{
    [ComVisible(false)]
    public class LSets : Dictionary<string, LSet>
    {
        /// <summary>
        /// Duplicate names replace the earlier set.
        /// </summary>
        public void Add(LSet lset)
        {
            this[lset.Name] = lset;
        }
    }

    [ComVisible(false)]
    public class LSet : SummarySet
    {
        public string Name { get; protected set; }
        public Dictionary<int, PropertyNode> PropertyMap = new Dictionary<int, PropertyNode>();
        public LSet(AdbSummaryFileReader rdr, string line)
            : base(rdr, line)
        {
        }

        public override void Finish()
        {
            base.Finish();
            this.Name = FindSimpleHeader();
            AdbSummaryFileReader.LSetMap.Add(this);
        }

        /// <summary>
        /// Same one-time parse as IdSet: a failed parse leaves Node null for good.
        /// </summary>
        protected bool _triedToParse;
        protected bool Parsed
        {
            get
            {
                if (!_triedToParse)
                {
                    _triedToParse = true;
                    ParseLSet();
                }
                return _parsed;
            }
        }

        protected PNode _pNode;
        protected bool _parsed;
        /// <summary>
        /// Unlike IdSet.Node, this returns the cached tree itself rather than a copy.
        /// </summary>
        public PNode Node
        {
            get
            {
                PNode ret = null;
                if (this.Parsed)
                {
                    ret = _pNode;
                }
                return ret;
            }
        }

        /// <summary>
        /// Expression parsing begins at token 3 and runs to its closing ).
        /// </summary>
        protected void ParseLSet()
        {
            _parsed = false;
            var tokens = Tokenizer.MySplit(this.SetAsString).ToArray();
            int curloc = 3;
            _pNode = ParseExpression(tokens, ref curloc);
            _parsed = true;
        }

        /// <summary>
        /// Reads one operand: a parenthesised subexpression, or a %name IDSET reference, whose Node
        /// is a copy of that IDSET's tree. Returns null without moving when curloc is on ). Throws
        /// for an unknown or unparseable IDSET or any other token.
        /// </summary>
        protected PNode ParseNextNode(string[] tokens, ref int curloc)
        {
            PNode current = null;
            if (!tokens[curloc].Equals(")"))
            {
                if (tokens[curloc].Equals("("))
                {
                    curloc++;
                    current = ParseExpression(tokens, ref curloc);
                }
                else if (tokens[curloc].StartsWith("%"))
                {
                    string idsetname = tokens[curloc].Substring(1);
                    IdSet idset;
                    if (!AdbSummaryFileReader.IdSetMap.TryGetValue(idsetname, out idset))
                    {
                        throw new Exception("Unrecognized IDSET name");
                    }
                    current = idset.Node;
                    curloc++;
                    if (current == null)
                    {
                        throw new Exception("Cannot parse IDSET");
                    }
                }
                else
                {
                    throw new Exception("Bad LSET format");
                }
            }
            return current;
        }

        /// <summary>
        /// Parses operands up to the matching ) and steps past it. &amp; joins the previous operand
        /// and the next into a cross, extending the same cross while &amp; repeats; any other token
        /// starts a new operand appended to a list. E.g. %A &amp; %B %C ) gives a list of cross(A,
        /// B) and C, while %A %B &amp; %C ) gives a list of A and cross(B, C). A lone operand is
        /// returned as itself, not wrapped.
        /// </summary>
        protected PNode ParseExpression(string[] tokens, ref int curloc)
        {
            PNode ret = null;
            PNodeList list = null;
            PCrossSet cross = null;
            PNode current = ParseNextNode(tokens, ref curloc);
            while (!tokens[curloc].Equals(")"))
            {
                if (tokens[curloc].Equals("&"))
                {
                    curloc++;
                    if (cross == null)
                    {
                        cross = new PCrossSet();
                        cross.AddNode(current);
                        current = cross;
                    }
                    PNode nd2 = ParseNextNode(tokens, ref curloc);
                    if (nd2 == null)
                    {
                        throw new Exception("Bad LSET crossing format");
                    }
                    // An operand joins the list only once it is known not to be crossed with what
                    // follows. The cross object is added here and may still grow after this.
                    if (list != null && !tokens[curloc].Equals("&"))
                    {
                        list.AddNode(current);
                    }
                    cross.AddNode(nd2);
                }
                else
                {
                    if (cross != null)
                    {
                        cross = null;
                    }
                    if (list == null)
                    {
                        list = new PNodeList();
                        list.AddNode(current);
                    }
                    current = ParseNextNode(tokens, ref curloc);
                    // If & follows, the operand is held back, since it becomes the first member of
                    // a new cross.
                    if (!tokens[curloc].Equals("&"))
                    {
                        list.AddNode(current);
                    }
                }
            }
            curloc++;
            if (list != null)
            {
                ret = list;
            }
            else
            {
                ret = current;
            }
            return ret;
        }

        public IEnumerable<LSetValue> Values
        {
            get
            {
                LSetValue current = new LSetValue();
                PNode firstNode = this.Node;
                while (firstNode != null)
                {
                    switch (firstNode.NodeType)
                    {
                    }
                }
                yield return null;
            }
        }
    }

    public class LSetValueIdSpec
    {
        public string Collab { get; set; }
        public int LabelIndex { get; set; }
    }

    public class LSetValue
    {
        public LSetValue()
        {
            Ids = new Stack<LSetValueIdSpec>();
        }
        public Stack<LSetValueIdSpec> Ids { get; set; }
        public PropertyNode Property { get; set; }
    }

    /// <summary>
    /// Base of the parsed tree. CrossParent and ListParent link a node to the cross or list holding
    /// it. PropertyMap pairs property numbers with their nodes and is what ProcessSummary iterates
    /// to match properties.
    /// </summary>
    public abstract class PNode
    {
        protected PNode()
        {
        }
        public PNodeType NodeType;
        public PNode CrossParent;
        public PNode ListParent;
        public int Location;
        public abstract int SizeInDset { get; }
        public abstract PNode Copy();
        public List<KeyValuePair<int, PropertyNode>> PropertyMap = new List<KeyValuePair<int, PropertyNode>>();
        public abstract IEnumerable<LSetValue> LSetValues(LSetValue current);
        /// <summary>
        /// The base lookup passes the request up to CrossParent and then ListParent with this node
        /// as requester. PNodeIdList overrides it to add itself, so the lists collected depend on
        /// the parent types.
        /// </summary>
        public virtual void GetIdLists(List<PNodeIdList> lists, PNode requester)
        {
            if (CrossParent != null)
            {
                CrossParent.GetIdLists(lists, this);
            }
            if (ListParent != null)
            {
                ListParent.GetIdLists(lists, this);
            }
        }
    }

    public class PNodeIdList : PNode
    {
        private int _sizeInDset;
        /// <summary>
        /// Size is read from the list once, here, so SizeInDset does not follow later changes to
        /// the list.
        /// </summary>
        public PNodeIdList(SumIdList list)
        {
            this.IdList = list;
            this.NodeType = PNodeType.IdList;
            _sizeInDset = list.Length;
        }
        public override int SizeInDset
        {
            get { return _sizeInDset; }
        }
        public SumIdList IdList;
        public override void GetIdLists(List<PNodeIdList> lists, PNode requester)
        {
            lists.Add(this);
        }
        /// <summary>
        /// The copy shares the same SumIdList.
        /// </summary>
        public override PNode Copy()
        {
            return new PNodeIdList(this.IdList);
        }
        /// <summary>
        /// Needs at least one entry on current.Ids; it overwrites the top entry's collab once, then
        /// its LabelIndex for each position mapped to its base index. The same LSetValue object is
        /// yielded each time, so callers must use it before asking for the next.
        /// </summary>
        public override IEnumerable<LSetValue> LSetValues(LSetValue current)
        {
            current.Ids.Peek().Collab = this.IdList.Collab;
            for (int i = 0; i < this.IdList.Length; i++)
            {
                current.Ids.Peek().LabelIndex = this.IdList.IndexInBase(i);
                yield return current;
            }
        }
    }

    public class PropertyNode : PNode
    {
        public PropertyNode()
        {
            this.NodeType = PNodeType.Property;
        }
        public int PropNum;
        public PropDataType DataType;
        public int UnitRow;
        public override int SizeInDset
        {
            get { return 1; }
        }
        public override PNode Copy()
        {
            PropertyNode pn = new PropertyNode();
            pn.PropNum = this.PropNum;
            pn.DataType = this.DataType;
            pn.UnitRow = this.UnitRow;
            // The copy lists itself in its own PropertyMap, as single-property IDSET entries do,
            // so lookups through the map reach the copy.
            pn.PropertyMap.Add(new KeyValuePair<int, PropertyNode>(this.PropNum, pn));
            return pn;
        }
        /// <summary>
        /// Sets the property on the shared current value and yields it once.
        /// </summary>
        public override IEnumerable<LSetValue> LSetValues(LSetValue current)
        {
            current.Property = this;
            yield return current;
        }
    }
}
