/*
 * Loads the values of a group of DSETs of the same kind into a data converter. ProcessSummary
 * finds the supported type matching the first DSET header and gets a Request built from the
 * converter's variable XML. It matches each DSET by full or prefix name, then each property of its
 * LSET by number and id-list count. Matched DSETs go into a DSetToProcessList and their id lists
 * into a CollabCollector, which then creates the argument object. A second pass walks each matched
 * LSET tree, reading wanted values into scalar or matrix arguments and skipping the rest, before
 * PutDataLocal stores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AdsDataMap;
using BelneLia.Adb.Interfaces;
using AdbConfigOptions = Belnelia.Adb.AdbConfigOptions;

namespace BelneLia.Adb.CsLayer
{
    [ComVisible(false)]
    public class SimilarDSets : List<DSet>
    {
        AdbSummaryFileReader _reader;
        public SimilarDSets(AdbSummaryFileReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Compares with the first DSET's header only, so an empty group is never similar.
        /// </summary>
        public bool isSimilar(DSetHeader newDset)
        {
            bool isIt = false;
            if (this.Any())
            {
                isIt = this[0].Header.isSimilar(newDset);
            }
            return isIt;
        }

        /// <summary>
        /// Filter and counters for tracing one property. propnum must match, the DSET name must
        /// start with dsetname ignoring case, and an idcount of -1 matches any id count. argnum and
        /// valcount are reset at the start of each ProcessSummary run.
        /// </summary>
        public class DebugPropInfo
        {
            public int propnum;
            public string dsetname;
            public int idcount;
            public int argnum;
            public int valcount;

            public bool Matches(int pnum, string dset, int ids)
            {
                bool match = false;
                if (pnum == this.propnum && dset.ToLower().StartsWith(this.dsetname.ToLower()))
                {
                    if (this.idcount == -1 || ids == this.idcount)
                    {
                        match = true;
                    }
                }
                return match;
            }
        }

        private static bool _propinit = false;
        private static DebugPropInfo _debugProp = null;
        /// <summary>
        /// Built once, the first time it is read, and only if the debug log is writing at that
        /// moment. It stays null unless the dsetdbg option has a propnum that parses as an integer.
        /// An idcount that does not parse falls back to -1.
        /// </summary>
        public static DebugPropInfo DebugProp
        {
            get
            {
                if (!_propinit)
                {
                    _propinit = true;
                    if (AdbConfigOptions.DebugLog.ShouldWrite)
                    {
                        var opt = AdbConfigOptions.AdbOptions.GetOption("dsetdbg");
                        if (opt != null)
                        {
                            var temp = new DebugPropInfo() { idcount = -1 };
                            string s = opt.SubOption("propnum");
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                if (int.TryParse(s, out temp.propnum))
                                {
                                    temp.dsetname = opt.SubOption("dset");
                                    s = opt.SubOption("idcount");
                                    if (!string.IsNullOrWhiteSpace(s))
                                    {
                                        if (!int.TryParse(s, out temp.idcount))
                                        {
                                            temp.idcount = -1;
                                        }
                                    }
                                    _debugProp = temp;
                                }
                            }
                        }
                    }
                }
                return _debugProp;
            }
        }

        CollabCollector _argCollabs;
        /// <summary>
        /// Returns true once any supported type has matched and its data was stored. Any exception
        /// is rethrown as AdbException, prefixed with the display name of the first DSET.
        /// </summary>
        public bool ProcessSummary()
        {
            bool saved = false;
            try
            {
                if (DebugProp != null)
                {
                    DebugProp.argnum = -1;
                    DebugProp.valcount = 0;
                }
                foreach (var supported in SupportedTypes.Supported)
                {
                    if (supported.Match.isSameType(this.First().Header))
                    {
                        var dm = supported.GetObj.Invoke(_reader, this.First().Header.path);
                        var xfr = dm.GetConverterByName("ApCxs", supported.ObjectName);
                        Request req;
                        // The Request is built from the converter's variable XML once per
                        // supported type and cached on it for later groups.
                        if (supported.StructuredRequest == null)
                        {
                            string xml = xfr.GetVariables();
                            supported.StructuredRequest = new Request(xml);
                        }
                        req = supported.StructuredRequest;
                        // Collects, per argument index, the id lists of every matched property.
                        _argCollabs = new CollabCollector(req.NumArgs);
                        var dsetsToProcess = new DSetToProcessList();
                        foreach (var dset in this)
                        {
                            var requested = new List<RequestDset>();
                            RequestDset rd;

                            // A DSET can match one full-name request and any number of prefix
                            // requests; each is handled separately.
                            if (req.FullNames.TryGetValue(dset.Header.dsetName, out rd))
                            {
                                requested.Add(rd);
                            }
                            foreach (var pr in req.PartialNames)
                            {
                                if (dset.Header.dsetName.StartsWith(pr.Name))
                                {
                                    requested.Add(pr);
                                }
                            }
                            foreach (var r in requested)
                            {
                                LSet ls;
                                if (AdbSummaryFileReader.LSetMap.TryGetValue(dset.Header.lsetName, out ls))
                                {
                                    PNode node = ls.Node;
                                    if (node != null)
                                    {
                                        // One DSetToProcess is made per request, and it joins the
                                        // list only on its first matched property.
                                        var prod = new DSetToProcess(dset, ls);
                                        bool added = false;
                                        foreach (var pnode in node.PropertyMap)
                                        {
                                            List<Tuple<int, RequestProperty>> reqprop;
                                            RequestProperty prop;
                                            if (r.Properties.TryGetValue(pnode.Key, out reqprop))
                                            {
                                                //match properties and idlists
                                                List<PNodeIdList> idlists = new List<PNodeIdList>();
                                                pnode.Value.GetIdLists(idlists, pnode.Value);
                                                // A property number's request list holds one entry
                                                // per id count. The entry used is the one whose
                                                // count equals the number of id lists found for this
                                                // LSET property. E.g. a property crossed with two id
                                                // lists matches an entry built from a path with two
                                                // id pairs.
                                                var rp = reqprop.Find(
                                                    (p) => { return p.Item1 == idlists.Count; });
                                                if (rp != null)
                                                {
                                                    prop = rp.Item2;
                                                    //mark the relevant DSETs & the LSETs that use them, and link them to arguments
                                                    if (!added)
                                                    {
                                                        added = true;
                                                        dsetsToProcess.Add(prod);
                                                    }
                                                    prod.AddProperty(pnode.Value, prop);
                                                    foreach (var il in idlists)
                                                    {
                                                        _argCollabs.Add(prop.ArgumentIndex, il.IdList);
                                                    }
                                                    if (DebugProp != null && DebugProp.Matches(prop.PropNum, dset.Header.dsetName, prop.Ids.Length))
                                                    {
                                                        DebugProp.argnum = prop.ArgumentIndex;
                                                        AdbConfigOptions.DebugLog.WriteDebug("PropMatch " + prop.PropNum.ToString() + " Dset " + dset.Header.path + " " + dset.Header.dsetName +
                                                            " Ids " + prop.Ids.Length + "            ArgNumber: " + prop.ArgumentIndex);
                                                    }
                                                    // numDsets counts, per argument, how many matched
                                                    // properties carried id lists.
                                                    if (idlists.Any())
                                                        _argCollabs.CollabsForArguments[prop.ArgumentIndex].numDsets++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        AdbConfigOptions.DebugLog.WriteDebug("   Summary file for " + this.First().Header.DispName + " Dset count: " + dsetsToProcess._toProcess.Count);
                        _argCollabs.MergeCollabs();
                        var arg = _argCollabs.CreateArgs(req, this.First().Header);
                        // Second pass: pos tracks the token position in the DSET while the LSET
                        // tree is walked. Each tree value must consume exactly one DSET value
                        // through NextValue or SkipValue, or later values would be read from the
                        // wrong tokens.
                        foreach (var toprocess in dsetsToProcess._toProcess)
                        {
                            PNode n = toprocess.Lset.Node;
                            LSetValue current = new LSetValue();
                            int[] idval = new int[0];
                            int dsetidlength = 0;
                            int pos = 0;
                            foreach (var lvalue in n.LSetValues(current))
                            {
                                KeyValuePair<PropertyNode, RequestProperty> propnode;
                                if (toprocess.Properties.TryGetValue(lvalue.Property.PropNum, out propnode))
                                {
                                    // Array DSETs put their index among same-named DSETs in slot
                                    // 0. E.g. DsetIsArray with two ids gives an idval of length
                                    // three: slot 0 holds the DSET index and slots 1 and 2 the
                                    // label indexes. The array is reallocated only when this
                                    // length changes.
                                    int offset = propnode.Value.DsetIsArray ? 1 : 0;
                                    int newlen = lvalue.Ids.Count + offset;
                                    if (newlen != dsetidlength)
                                    {
                                        dsetidlength = newlen;
                                        idval = new int[dsetidlength];
                                    }
                                    if (offset == 1)
                                    {
                                        idval[0] = toprocess.Index;
                                    }
                                    foreach (var ids in lvalue.Ids)
                                    {
                                        // Each id goes to the slot of the requested id with the
                                        // same collab name; an id with no matching name is not
                                        // placed.
                                        for (int i = 0; i < propnode.Value.Ids.Length; i++)
                                        {
                                            if (ids.Collab.Equals(propnode.Value.Ids[i].collabName))
                                            {
                                                idval[offset + i] = ids.LabelIndex;
                                                break;
                                            }
                                        }
                                    }
                                    //just read the value instead of skipping
                                    IArgumentData id = toprocess.Dset.NextValue(ref pos, propnode);
                                    if (id != null)
                                    {
                                        if (DebugProp != null && DebugProp.argnum == propnode.Value.ArgumentIndex)
                                            DebugProp.valcount++;
                                        if (idval.Length == 0)
                                        {
                                            // With no ids the value is stored as a scalar
                                            // argument. Otherwise it goes into the matrix at
                                            // idval, and is dropped when the argument is not an
                                            // ArgumentMatrixData.
                                            arg.SetValue(propnode.Value.ArgumentIndex, id);
                                        }
                                        else
                                        {
                                            var m = arg.ValueAt(propnode.Value.ArgumentIndex) as ArgumentMatrixData;
                                            if (m != null)
                                            {
                                                m.SetValue(idval, id);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Unrequested properties are skipped so that pos reaches the
                                    // next value.
                                    toprocess.Dset.SkipValue(ref pos);
                                }
                            }
                        }
                        xfr.PutDataLocal(arg);
                        saved = true;
                    }
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                throw new AdbException(this, "Summary file for " + this.First().Header.DispName + ": " + s);
            }
            return saved;
        }
    }

    public class DSetToProcessList
    {
        public List<DSetToProcess> _toProcess = new List<DSetToProcess>();
        Dictionary<string, int> _indexes = new Dictionary<string, int>();
        /// <summary>
        /// Gives each entry a zero-based index counted among entries with the same dataset name;
        /// e.g. adding A, A, B gives 0, 1, 0.
        /// </summary>
        public void Add(DSetToProcess dsetProc)
        {
            _toProcess.Add(dsetProc);
            int localtot;
            if (!(_indexes.TryGetValue(dsetProc.Dset.Header.dsetName, out localtot)))
            {
                localtot = -1;
            }
            dsetProc.Index = localtot + 1;
            _indexes[dsetProc.Dset.Header.dsetName] = localtot + 1;
        }
    }

    public class DSetToProcess
    {
        public DSet Dset;
        public LSet Lset;
        public int Index;
        public Dictionary<int, KeyValuePair<PropertyNode, RequestProperty>> Properties = new Dictionary<int, KeyValuePair<PropertyNode, RequestProperty>>();
        public DSetToProcess(DSet dset, LSet lset)
        {
            Dset = dset;
            Lset = lset;
        }
        public void AddProperty(PropertyNode propNode, RequestProperty reqProp)
        {
            // Dictionary.Add throws if one entry receives the same property number twice.
            Properties.Add(propNode.PropNum, new KeyValuePair<PropertyNode, RequestProperty>(propNode, reqProp));
        }
    }

    public class RequestId
    {
        public string collabName { get; set; }
        public int wordInId { get; set; }
    }

    public class RequestProperty
    {
        public int PropNum;
        public bool DsetIsArray;
        public RequestId[] Ids;
        /// <summary>
        /// Position of the Arg element in the request XML.
        /// </summary>
        public int ArgumentIndex;
    }

    public class RequestDset
    {
        public string Name;
        public int SubstrLen;
        /// <summary>
        /// Maps a property number to (id count, property) pairs, so one number can serve several
        /// arguments that differ in id count.
        /// </summary>
        public Dictionary<int, List<Tuple<int, RequestProperty>>> Properties = new Dictionary<int, List<Tuple<int, RequestProperty>>>();
    }

    public class Request
    {
        public RequestProperty[] ArgProps;

        static char[] pathSplit = new char[] { '\\' };
        public int NumArgs { get; protected set; }

        public Dictionary<string, RequestDset> FullNames = new Dictionary<string, RequestDset>();
        public List<RequestDset> PartialNames = new List<RequestDset>();

        /// <summary>
        /// Builds the request from XML with an Args root of Arg elements, each with a
        /// backslash-separated path. A path with more than three parts is a property argument:
        /// property number, DSET name, name length, an array flag that counts when not blank, then
        /// pairs of collab name and optional word index. E.g. 12\ABC\100\\X\\Y\3 gives property 12
        /// on full name ABC, not an array, with ids X (word -1) and Y (word 3).
        /// </summary>
        public Request(string xmlDesc)
        {
            var args = System.Xml.Linq.XDocument.Parse(xmlDesc).Element("Args");
            var current = 0;
            var paths = args.Elements("Arg");
            ArgProps = new RequestProperty[paths.Count()];
            foreach (var p in paths)
            {
                string[] s = p.Attribute("path").Value.Split(pathSplit);
                if (s.Length > 3)
                {
                    string dsetName = s[1];
                    int dNameLen = int.Parse(s[2]);
                    RequestDset reqdset;
                    // Lengths of 100 or more are matched as full names; shorter ones are kept as
                    // prefix requests, one per name and length pair.
                    if (dNameLen >= 100)
                    {
                        //full name
                        if (!FullNames.TryGetValue(dsetName, out reqdset))
                        {
                            reqdset = new RequestDset() { Name = dsetName, SubstrLen = 100 };
                            FullNames[dsetName] = reqdset;
                        }
                    }
                    else
                    {
                        //prior bug with name same thru 100th character
                        reqdset = PartialNames.Find((x) => { return x.Name == dsetName && x.SubstrLen == dNameLen; });
                        if (reqdset == null)
                        {
                            reqdset = new RequestDset() { Name = dsetName, SubstrLen = dNameLen };
                            PartialNames.Add(reqdset);
                        }
                    }

                    RequestProperty reqprop = new RequestProperty();
                    // An odd trailing part is dropped by the integer division.
                    int numIds = (s.Length - 4) / 2;

                    reqprop.PropNum = int.Parse(s[0]);
                    reqprop.DsetIsArray = !string.IsNullOrWhiteSpace(s[3]);
                    reqprop.Ids = new RequestId[numIds];

                    reqprop.ArgumentIndex = current;
                    ArgProps[current] = reqprop;
                    List<Tuple<int, RequestProperty>> proplist;
                    int id = 0;
                    int downPos = 4;
                    while (id < numIds)
                    {
                        reqprop.Ids[id] = new RequestId()
                        {
                            collabName = s[downPos],
                            wordInId = string.IsNullOrWhiteSpace(s[downPos + 1]) ? -1 : (int.Parse(s[downPos + 1]))
                        };
                        id++;
                        downPos += 2;
                    }
                    if (!reqdset.Properties.TryGetValue(reqprop.PropNum, out proplist))
                    {
                        proplist = new List<Tuple<int, RequestProperty>>();
                        reqdset.Properties[reqprop.PropNum] = proplist;
                    }
                    proplist.Add(new Tuple<int, RequestProperty>(numIds, reqprop));
                }
                else if (s.Length == 1 && "__RECORD_ID".Equals(s[0]))
                {
                    // Single-part special names get property numbers -1, -2 and -3. Any other
                    // short path leaves its ArgProps slot null while still taking an argument
                    // index.
                    ArgProps[current] = new RequestProperty()
                    {
                        PropNum = -1,
                        ArgumentIndex = current
                    };
                }
                else if (s.Length == 1 && "__RECORD_TYPE".Equals(s[0]))
                {
                    ArgProps[current] = new RequestProperty()
                    {
                        PropNum = -2,
                        ArgumentIndex = current
                    };
                }
                else if (s.Length == 1 && "__PKWNAME".Equals(s[0]))
                {
                    ArgProps[current] = new RequestProperty()
                    {
                        PropNum = -3,
                        ArgumentIndex = current
                    };
                }
                // Counted for every Arg element, so NumArgs equals the number of Arg elements.
                current++;
            }
            NumArgs = current;
        }
    }
}
