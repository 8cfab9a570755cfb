/*
 * Parses IDSET records, which name lists of ids or property descriptors, into PNode trees that
 * LSETs refer to by name. Finish reads the name and registers the set in the reader's static
 * IdSetMap. The tokens are parsed only the first time Node is read. A record holds either one
 * header group or several comma-separated headers. One group gives a property list, a fixed or
 * numbered id list, or a variable list; several headers give crossed rows of one item per header.
 * SumIdList stores the ids and maps local positions through parent lists back to base positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelneLia.Adb.CsLayer
{
    [ComVisible(false)]
    public class IdSets : Dictionary<string, IdSet>
    {
        /// <summary>
        /// Uses the indexer, so a second set with the same name replaces the first instead of
        /// throwing.
        /// </summary>
        public void Add(IdSet idset)
        {
            this[idset.Name] = idset;
        }
    }

    public class IdList
    {

    }

    [ComVisible(false)]
    public class IdSet : SummarySet
    {
        public string Name { get; protected set; }

        public IdSet(AdbSummaryFileReader rdr, string line)
            :base(rdr, line)
        {
        }

        public override void Finish()
        {
            base.Finish();
            this.Name = FindSimpleHeader();
            AdbSummaryFileReader.IdSetMap.Add(this);
        }

        /// <summary>
        /// Parsing is attempted only once: the flag is set before ParseIdSet runs, so if it throws,
        /// _parsed stays false and Node keeps returning null.
        /// </summary>
        protected bool _triedToParse;
        protected bool Parsed
        {
            get
            {
                if (!_triedToParse)
                {
                    _triedToParse = true;
                    ParseIdSet();
                }
                return _parsed;
            }
        }

        protected PNode _pNode;
        protected bool _parsed;
        /// <summary>
        /// Returns a fresh copy on each read, so callers never receive the cached parsed node
        /// itself. Returns null when parsing failed.
        /// </summary>
        public PNode Node
        {
            get
            {
                PNode ret = null;
                if (this.Parsed && _pNode != null)
                {
                    ret = _pNode.Copy();
                }
                return ret;
            }
        }

        /// <summary>
        /// Reads one property starting at curloc: its number, a *-prefixed type token and an
        /// optional &lt;n&gt; unit row, leaving curloc on the next token. E.g. 7 *2 &lt;3&gt; gives
        /// PropNum 7, Double and UnitRow 3, and advances curloc by three. 7 *1 gives Int and
        /// UnitRow 0, and advances by two. Any other type token, or a missing one, throws.
        /// </summary>
        private PropertyNode ReadProperty(string[] tokens, ref int curloc)
        {
            PropertyNode prop = new PropertyNode();
            prop.PropNum = int.Parse(tokens[curloc]);
            curloc++;
            if (tokens[curloc].StartsWith("*"))
            {
                if (tokens[curloc].Equals("*1"))
                {
                    prop.DataType = PropDataType.Int;
                }
                else if(tokens[curloc].Equals("*2"))
                {
                    prop.DataType = PropDataType.Double;
                }
                else if(tokens[curloc].Equals("*6") || tokens[curloc].Equals("*5"))
                {
                    prop.DataType = PropDataType.String;
                }
                else
                {
                    throw new Exception("Idset unknown property type");
                }
                curloc++;
                if (tokens[curloc].StartsWith("<"))
                {
                    // Drops the first and last characters, the angle brackets.
                    prop.UnitRow = int.Parse(tokens[curloc].Substring(1, tokens[curloc].Length - 2));
                    curloc++;
                }
                else
                {
                    prop.UnitRow = 0;
                }
            }
            else
            {
                throw new Exception("No dataType in Properties IDSET");
            }
            return prop;
        }

        private void ParseIdSet()
        {
            _parsed = false;
            var tokens = Tokenizer.MySplit(this.SetAsString).ToArray();
            // Single-group form: tokens 2, 4 and 5 are (, ) and (, the header name is at 3, and
            // entries begin at 6.
            if (tokens[2].Equals("(") &&                                    //No crosses
                 tokens[4].Equals(")") && tokens[5].Equals("(")) //No List (Lists imply there are crosses
            {
                if (tokens[3].Equals("PROPERTIES"))
                {
                    //list of single properties
                    PNodeList tlist = new PNodeList();
                    // Each entry is one property, and each also lists itself in its own
                    // PropertyMap.
                    int loc = 6;
                    while (!tokens[loc].Equals(")"))
                    {
                        var prop = ReadProperty(tokens, ref loc);
                        prop.PropertyMap.Add(new KeyValuePair<int, PropertyNode>(prop.PropNum, prop));
                        tlist.AddNode(prop);
                    }
                    _pNode = tlist;
                }
                else
                {
                    SumIdList list = new SumIdList();
                    list.Collab = tokens[3];
                    // A ? after the first entry marks a list whose length comes from a dataset;
                    // the first entry is still stored.
                    if (tokens[7].Equals("?"))
                    {
                        //list where length is determined from a dataset
                        list.Add(tokens[6]);
                        list.IsVariable = true;
                    }
                    else if (tokens[6].StartsWith("#"))
                    {
                        //our summary lists can contain an arbitrary number of same named blocks
                        list.IntArray = int.Parse(tokens[6].Substring(1));
                        if (tokens.Length != 8)
                        {
                            throw new Exception("Numeric IDSET with extra stuff");
                        }
                    }
                    else
                    {
                        for (int loc = 6; !tokens[loc].Equals(")"); loc++)
                        {
                            list.Add(tokens[loc]);
                        }
                    }
                    // A variable list makes Length throw inside this constructor, so such an IDSET
                    // ends with Parsed false and Node null.
                    PNodeIdList pni = new PNodeIdList(list);
                    _pNode = pni;
                }
            }
            else
            {
                // Crossed form: the headers form a comma-separated list. E.g. ( A , PROPERTIES ) (
                // gives headers A and PROPERTIES, with entries starting after the second (.
                PNodeList tlist = new PNodeList();
                List<string> headers = new List<string>();
                headers.Add(tokens[3]);
                int loc = 4;
                while (tokens[loc].Equals(","))
                {
                    headers.Add(tokens[loc + 1]);
                    loc += 2;
                }
                if (!tokens[loc].Equals(")") || !tokens[loc + 1].Equals("("))
                {
                    throw new Exception("Bad IDSET format");
                }
                loc += 2;
                // Each pass builds one crossed row, reading one item per header in header order. A
                // PROPERTIES header reads a property through ReadProperty; any other header wraps
                // a single id token in its own one-entry id list. An optional comma may follow
                // each item.
                while (!tokens[loc].Equals(")"))
                {
                    PCrossSet cross = new PCrossSet();
                    foreach (var header in headers)
                    {
                        PNode p = null;
                        if (header.Equals("PROPERTIES"))
                        {
                            var prop = ReadProperty(tokens, ref loc);
                            p = prop;
                            // Properties are also recorded in the row's PropertyMap.
                            cross.PropertyMap.Add(new KeyValuePair<int, PropertyNode>(prop.PropNum, prop));
                        }
                        else
                        {
                            SumIdList list = new SumIdList();
                            list.Collab = header;
                            list.Add(tokens[loc]);
                            p = new PNodeIdList(list);
                            loc++;
                        }
                        cross.AddNode(p);
                        if (tokens[loc].Equals(","))
                        {
                            loc++;
                        }
                    }
                    tlist.AddNode(cross);
                }
                _pNode = tlist;
            }
            _parsed = true;
        }
    }

    public class SumIdList
    {
        /// <summary>
        /// Yields the stored ids, or, when IntArray is set, the strings 1 through IntArray; e.g.
        /// IntArray 3 yields 1, 2, 3.
        /// </summary>
        public IEnumerable<string> Ids
        {
            get
            {
                if (this.IntArray == -1)
                {
                    foreach (var id in this._ids)
                    {
                        yield return id;
                    }
                }
                else
                {
                    for (int i = 1; i <= IntArray; i++)
                    {
                        yield return i.ToString();
                    }
                }
            }
        }
        public string Collab;
        public SumIdList Parent;
        /// <summary>
        /// Maps a position in this list to a position in the outermost parent by following
        /// IndexInParent up the Parent chain. E.g. IndexInParent {2, 5} turns local 1 into parent
        /// position 5, which the parent maps in turn. Without a parent the index is returned
        /// unchanged.
        /// </summary>
        public int IndexInBase(int localIndex)
        {
            int realPos = localIndex;
            if (Parent != null)
            {
                realPos = Parent.IndexInBase(this.IndexInParent[realPos]);
            }
            return realPos;
        }
        public List<string> _ids = new List<string>();

        public bool IsVariable;
        /* for entries that exist in a property that didn;t exist at the level of the parent */
        public int[] IndexInParent;
        /// <summary>
        /// -1 means the ids come from _ids; any value from 0 up means that many numbered ids.
        /// </summary>
        public int IntArray = -1;
        /// <summary>
        /// Throws for variable lists, whose length is not known here.
        /// </summary>
        public int Length
        {
            get
            {
                int Length = 0;
                if (this.IsVariable)
                {
                    throw new Exception("Trying to use variable length IdSet");
                }
                else if (this.IntArray >= 0)
                {
                    Length = this.IntArray;
                }
                else
                {
                    Length = this._ids.Count;
                }
                return Length;
            }
        }
        public void Add(string id)
        {
            this._ids.Add(id);
        }
    }
}
