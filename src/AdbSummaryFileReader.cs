/*
 * Parses a summary text, taken from a string or from a file, into IDSET, DSET and LSET sections,
 * then processes the DSets in groups. ReadSum streams lines from LineServer and starts a new set
 * at each header line. It passes the lines that follow to that set and finishes the set before the
 * next header. Each group in DsetMap then processes its summary. ArgCollab, ArgumentCollabs and
 * CollabCollector collect id lists per argument and per Collab name. They merge those lists into
 * shared id orders and turn them into argument arrays and matrices for a request, using a DSet's
 * header for its name-based arguments.
 */
using AdsDataMap;
using BelneLia.Adb.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.Adb.CsLayer
{
    public class AdbSummaryFileReader
    {
        /// <summary>
        /// These counters are static, so the call count and the total elapsed time of ReadSum add
        /// up across every reader instance in the process.
        /// </summary>
        static int tcount = 0;
        static TimeSpan grandTotal = new TimeSpan(0);
        /// <summary>
        /// IdSetMap and LSetMap are static and are created by the first ReadSum that finds them
        /// null, so later readers add to the same maps. DsetMap is replaced on each ReadSum call.
        /// </summary>
        public static IdSets IdSetMap { get; protected set; }
        public static LSets LSetMap { get; protected set; }
        public DSetSets DsetMap { get; protected set; }

        public AdbTop Top { get; protected set; }

        string _filename;
        /// <summary>
        /// Holds every DSet in the order its header appeared, separate from how the DSets are
        /// grouped in DsetMap.
        /// </summary>
        List<DSet> _dSets = new List<DSet>();

        /// <summary>
        /// Provides one line sequence from either an in-memory string or a file. If both were set,
        /// the string is used, because Lines checks _lines first.
        /// </summary>
        internal class LineServer
        {
            FileStream _fs;
            StreamReader _sr;
            string[] _lines;

            static char[] trimchar = new char[] { '\r' };

            public void SetFile(string filename)
            {
                _fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                _sr = new StreamReader(_fs);
            }

            public void SetString(string summaryFileString)
            {
                // RemoveEmptyEntries drops the empty pieces between consecutive newlines. A '\r'
                // left over from "\r\n" endings is stripped later in Lines.
                _lines = summaryFileString.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }

            public IEnumerable<string> Lines
            {
                get {
                    if (_lines != null)
                    {
                        foreach (string l in _lines)
                        {
                            // Trim removes '\r' at both ends, so "DSET x\r" becomes "DSET x", and
                            // a line holding only "\r" yields an empty string.
                            string ret = l.Trim(trimchar);
                            yield return ret;
                        }
                    }
                    else if (_sr != null)
                    {
                        // Lines are read lazily as the caller's foreach asks for them. The finally
                        // closes the reader when enumeration completes or when the enumerator is
                        // disposed early, for example by an exception in the loop body.
                        try
                        {
                            string line = _sr.ReadLine();
                            while (line != null)
                            {
                                yield return line;
                                line = _sr.ReadLine();
                            }
                        }
                        finally
                        {
                            _sr.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only stores its arguments. The file is opened by ReadSum, and only when that call gets
        /// no summary string.
        /// </summary>
        public AdbSummaryFileReader(AdbTop top, string filename)
        {
            Top = top;
            _filename = filename;
        }

        /// <summary>
        /// Does nothing when Top.DataMapper is null. A non-null summaryFile is parsed as the
        /// summary text itself, and the constructor's filename is then not used.
        /// </summary>
        public void ReadSum(string hierarchyLevel, string summaryFile)
        {
            if (Top.DataMapper != null)
            {
                // IsReadingOutput is 2 while parsing runs and is reset to 0 in the finally, even
                // when a set's parsing or processing throws.
                Top.IsReadingOutput = 2;
                LineServer lineServer = new LineServer();
                if (summaryFile != null)
                {
                    lineServer.SetString(summaryFile);
                }
                else
                {
                    lineServer.SetFile(_filename);
                }
                DateTime startTime = DateTime.Now;
                if (IdSetMap == null)
                    IdSetMap = new IdSets();
                if (LSetMap == null)
                    LSetMap = new LSets();
                DsetMap = new DSetSets(this);

                SummarySet pendingSet = null;

                try
                {
                    // A line starting with IDSET, DSET or LSET, with or without one leading space,
                    // finishes the pending set and opens a new one. Any other line is appended to
                    // the pending set, and lines before the first header are dropped. For example,
                    // "DSET a", "x", "LSET b", "y" gives a DSet that receives "x" and an LSet that
                    // receives "y".
                    foreach (string rawLine in lineServer.Lines)
                    {
                        if (rawLine.StartsWith(" IDSET") || rawLine.StartsWith("IDSET"))
                        {
                            ClosePrevious(pendingSet);
                            pendingSet = new IdSet(this, rawLine);
                        }
                        else if (rawLine.StartsWith(" DSET") || rawLine.StartsWith("DSET"))
                        {
                            ClosePrevious(pendingSet);
                            DSet newDset = new DSet(this, rawLine);
                            pendingSet = newDset;
                            _dSets.Add(newDset);
                        }
                        else if (rawLine.StartsWith(" LSET") || rawLine.StartsWith("LSET"))
                        {
                            ClosePrevious(pendingSet);
                            pendingSet = new LSet(this, rawLine);
                        }
                        else if (pendingSet != null)
                        {
                            pendingSet.Append(rawLine);
                        }
                    }
                    // The last set has no following header to finish it, so it is finished here.
                    if (pendingSet != null)
                    {
                        pendingSet.Finish();
                    }

                    // Groups are processed only after every set has been finished, so each
                    // SimilarDSets works on completed members.
                    foreach (SimilarDSets dsetList in DsetMap)
                    {
                        dsetList.ProcessSummary();
                    }
                }
                finally
                {
                    Top.IsReadingOutput = 0;
                }
                TimeSpan intervalTime = DateTime.Now - startTime;
                grandTotal += intervalTime;
                tcount++;
            }
        }

        private void ClosePrevious(SummarySet current)
        {
            if (current != null)
            {
                current.Finish();
            }
        }
    }

    public class DSetHeader
    {
        public string pkw { get; set; }
        public string pkwType { get; set; }
        public string path { get; set; }
        public string dsetName { get; set; }
        public string lsetName { get; set; }
        
        /// <summary>
        /// Joins the parts with single spaces, and String.Concat treats a null part as empty. For
        /// example, pkw "A", pkwType "B" and path null give "A B ".
        /// </summary>
        public string DispName
        {
            get { return String.Concat(pkw, " ", pkwType, " ", path); }
        }

        /// <summary>
        /// Two headers are similar when their paths are equal and isSameType holds. String.Equals
        /// compares ordinally and is case-sensitive, so "a.b" and "A.B" differ.
        /// </summary>
        public bool isSimilar(DSetHeader other)
        {
            bool val = false;
            if (path.Equals(other.path) && isSameType(other))
                val = true;
            return val;
        }
        public bool isSameType(DSetHeader other)
        {
            bool val = false;
            if (pkw.Equals(other.pkw) && pkwType.Equals(other.pkwType))
                val = true;
            return val;

        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public class DSetSets : List<SimilarDSets>
    {
        AdbSummaryFileReader _reader;

        static char[] trimQuotes = new char[] { '"' };

        public DSetSets(AdbSummaryFileReader reader)
        {
            _reader = reader;
        }
        public void AddDSet(DSet newDset)
        {
            // Strips double quotes from both ends of the header's own path before any comparison,
            // so "\"A.B\"" is stored as "A.B" from then on.
            newDset.Header.path = newDset.Header.path.Trim(trimQuotes);
            bool added = false;
            // The loop does not stop at the first match, so the DSet goes into every group that
            // reports it as similar.
            foreach (SimilarDSets sds in this)
            {
                if (sds.isSimilar(newDset.Header))
                {
                    added = true;
                    sds.Add(newDset);
                }
            }
            if (!added)
            {
                SimilarDSets sds = new SimilarDSets(_reader);
                sds.Add(newDset);
                // New groups are inserted at the front, so the most recently created group is
                // visited first by ReadSum's processing loop.
                Insert(0, sds);
            }
        }
    }



    /// <summary>
    /// Gathers the SumIdLists that share one Collab name for one argument. Merge must run before
    /// MergedList is read, because MergedList stays null until then.
    /// </summary>
    public class ArgCollab
    {
        List<SumIdList> _idLists = new List<SumIdList>();

        public SumIdList MergedList;

        public void Add(SumIdList idList)
        {
            _idLists.Add(idList);
        }

        public void Merge()
        {
            SumIdList prev = null;
            bool distinct = true;
            bool mixedNonNumeric = false;
            bool mixedNumeric = false;
            int length = 0;
            foreach (SumIdList list in _idLists)
            {
                // distinct stays true only while each list is the same object as the one before
                // it. When every entry is one shared list, that list is used unchanged.
                if (distinct && prev != null && prev != list)
                    distinct = false;
                // A list whose IntArray is -1 is merged by its ids. Any other list contributes
                // only its Length, and the largest Length is kept. Lists of both kinds together
                // throw.
                if (list.IntArray == -1)
                    mixedNumeric = true;
                else
                {
                    mixedNonNumeric = true;
                    if (list.Length > length)
                        length = list.Length;
                }
                prev = list;
            }
            if (distinct)
            {
                MergedList = _idLists.First();
            }
            else if (mixedNonNumeric && !mixedNumeric)
            {
                // The result holds no ids. Its IntArray is the largest Length seen, so lengths 3
                // and 5 give 5.
                SumIdList merged = new SumIdList();
                merged.IntArray = length;
                merged.Collab = _idLists.First().Collab;
                MergedList = merged;
            }
            else if (mixedNumeric && !mixedNonNumeric)
            {
                // The first list's ids seed the reference list. Each later list maps every id to
                // its position there and appends ids not yet seen. Example: with reference [A,B,C]
                // and a next list [A,C,D], A matches in place (0), C is found at 2 and D is
                // appended at 3. IndexInParent becomes [0,2,3] and the reference becomes
                // [A,B,C,D].
                SumIdList referenceIds = new SumIdList();
                MergedList = referenceIds;
                bool first = true;
                foreach (SumIdList list in _idLists)
                {
                    int len = list.Length;
                    list.IndexInParent = new int[len];
                    list.Parent = referenceIds;
                    if (first)
                    {
                        referenceIds.Collab = list.Collab;
                        referenceIds._ids = new List<string>(list.Ids);
                        for (int i = 0; i < len; i++)
                            list.IndexInParent[i] = i;
                        first = false;
                    }
                    else
                    {
                        int i = 0;
                        foreach (string id in list.Ids)
                        {
                            // Checking the same position first skips the IndexOf search when both
                            // lists share an order.
                            if (i < referenceIds._ids.Count && id.Equals(referenceIds._ids[i]))
                            {
                                list.IndexInParent[i] = i;
                            }
                            else
                            {
                                int index = referenceIds._ids.IndexOf(id);
                                if (index >= 0)
                                {
                                    list.IndexInParent[i] = index;
                                }
                                else
                                {
                                    list.IndexInParent[i] = referenceIds.Length;
                                    referenceIds.Add(id);
                                }
                            }
                            i++;
                        }
                    }
                }
            }
            else
                throw new Exception("Mixed numeric and nonNumeric Collab");

        }
    }
    /// <summary>
    /// Holds, for one argument, one ArgCollab per Collab name, plus numDsets, which sizes the
    /// leading dimension when the requested DSet is an array.
    /// </summary>
    public class ArgumentCollabs
    {
        public int numDsets = 0;
        Dictionary<string, ArgCollab> _collabs = new Dictionary<string, ArgCollab>();
        public SumIdList ParentCollab;

        public void Add(SumIdList newList)
        {
            ArgCollab collab;
            if (!_collabs.TryGetValue(newList.Collab, out collab))
            {
                collab = new ArgCollab();
                _collabs.Add(newList.Collab, collab);
            }
            collab.Add(newList);
        }

        public void MergeCollabs()
        {
            foreach (ArgCollab collab in _collabs.Values)
            {
                collab.Merge();
            }
        }

        /// <summary>
        /// Builds the matrix shape. It starts with a leading dimension of numDsets when
        /// argProp.DsetIsArray is set, then adds one dimension per requested id, sized by that
        /// Collab's merged length. Example: with 3 DSets and ids whose merged lists hold 4 and 2
        /// entries, dims is [3,4,2]. Any zero size or unknown Collab name makes the result null.
        /// MergeCollabs must have run first.
        /// </summary>
        public ArgumentMatrixData CreateArg(RequestProperty argProp)
        {

            ArgumentMatrixData ret = null;
            int[] dims = new int[(argProp.DsetIsArray ? 1 : 0) + argProp.Ids.Count()];
            int index = 0;
            bool fail = false;
            if (argProp.DsetIsArray)
            {
                dims[0] = numDsets;
                if (numDsets == 0)
                    fail = true;
                index = 1;
            }
            if (!fail)
            {
                foreach (RequestId reqId in argProp.Ids)
                {
                    ArgCollab ac;
                    if (_collabs.TryGetValue(reqId.collabName, out ac))
                    {
                        dims[index] = ac.MergedList.Length;
                        if (dims[index++] == 0)
                            fail = true;
                    }
                    else
                    {
                        dims[index++] = 0;
                        fail = true;
                    }
                }
            }
            if (!fail)
            {
                ret = new ArgumentMatrixData(dims);
                index = (argProp.DsetIsArray ? 1 : 0);
                foreach (RequestId id in argProp.Ids)
                {
                    // Labels each position along an id dimension with the merged list's id text;
                    // the leading DSet dimension gets no labels here. This lookup cannot miss,
                    // because an unknown name already made the first pass fail.
                    SumIdList list = _collabs[id.collabName].MergedList;
                    int i = 0;
                    foreach (string argId in list.Ids)
                    {
                        ret.SetId(index, i++, argId);
                    }
                    index++;
                }
            }
            return ret;
        }
    }


    /// <summary>
    /// Keeps one ArgumentCollabs per argument index, created by the first Add for that index. Slots
    /// that never received a list stay null and are skipped.
    /// </summary>
    public class CollabCollector
    {
        public ArgumentCollabs[] CollabsForArguments;
        public CollabCollector(int numArgs)
        {
            CollabsForArguments = new ArgumentCollabs[numArgs];
        }

        public void Add(int argNum, SumIdList newList)
        {
            if (CollabsForArguments[argNum] == null)
            {
                CollabsForArguments[argNum] = new ArgumentCollabs();
            }
            CollabsForArguments[argNum].Add(newList);
        }

        /// <summary>
        /// Must run before CreateArgs, because CreateArg reads each ArgCollab's MergedList, which
        /// only Merge sets.
        /// </summary>
        public void MergeCollabs()
        {
            for (int i = 0; i < CollabsForArguments.Length; i++)
            {
                if (CollabsForArguments[i] != null)
                {
                    CollabsForArguments[i].MergeCollabs();
                }
            }
        }

        static char[] splitter = new char[] { '.' };

        /// <summary>
        /// A negative PropNum takes text from the header: -1 is the last dot-separated segment of
        /// the path (for example, "Blocks.B1.Out" gives "Out"), -2 is pkwType and -3 is pkw. A
        /// blank header value leaves that argument unset. Other properties get a matrix from their
        /// argument's collabs, and a null result from CreateArg is still passed to SetValue.
        /// </summary>
        public ArgumentArrayData CreateArgs(Request req, DSetHeader header)
        {
            ArgumentArrayData args = new ArgumentArrayData(req.NumArgs);
            for (int ap = 0; ap < req.NumArgs; ap++)
            {
                if (req.ArgProps[ap] != null && req.ArgProps[ap].PropNum < 0)
                {
                    int index = req.ArgProps[ap].ArgumentIndex;
                    int piece = req.ArgProps[ap].PropNum;
                    IArgumentData data = null;
                    switch (piece)
                    {
                        case -1:
                            if (!String.IsNullOrWhiteSpace(header.path))
                                data = new ArgumentStringData(header.path.Split(splitter, StringSplitOptions.RemoveEmptyEntries).Last());
                            break;
                        case -2:
                            if (!String.IsNullOrWhiteSpace(header.pkwType))
                                data = new ArgumentStringData(header.pkwType);
                            break;
                        case -3:
                            if (!String.IsNullOrWhiteSpace(header.pkw))
                                data = new ArgumentStringData(header.pkw);
                            break;
                    }
                    if (data != null)
                        args.SetValue(index, data);
                }
                else
                {
                    if (req.ArgProps[ap] != null && CollabsForArguments[req.ArgProps[ap].ArgumentIndex] != null)
                    {
                        int index = req.ArgProps[ap].ArgumentIndex;
                        ArgumentMatrixData data = CollabsForArguments[index].CreateArg(req.ArgProps[ap]);
                        args.SetValue(index, data);
                    }
                }
            }
            return args;
        }
    }
}
