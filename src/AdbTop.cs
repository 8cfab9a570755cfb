/*
 * Holds one in-memory database of records keyed by guid, together with their class tables, change
 * numbers and notification buckets. OpenCreate reads or makes a database, and Save writes it whole
 * as XML in which record and class guids are indices into a guid dictionary. Changes travel
 * incrementally through two shared memory maps: PurgeCacheIncremental appends what changed since a
 * SyncStatus's change number as a section, and Reconnect applies one such section. Record types
 * and units are cached statically for every AdbTop, and change events fan out to every registered
 * bucket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AdsDataMap;
using Belnelia.Adb.AdbConfigOptions;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// The records of a database by their guids; a removed record's guid is kept in
    /// DeletedRecords with the change number of its removal
    /// </summary>
    public class AdbRecordMap : Dictionary<Guid, AdbRecordRef>
    {
        private AdbTop _top;

        public AdbRecordMap(AdbTop top)
        {
            _top = top;
            DeletedRecords = new List<KeyValuePair<long, Guid>>();
        }

        public List<KeyValuePair<long, Guid>> DeletedRecords { get; private set; }

        /// <summary>
        /// Removes a record; a change number of -1 takes the database's next one
        /// </summary>
        public void Remove(Guid guid, long changeNumber)
        {
            AdbRecordRef recRef;
            if (TryGetValue(guid, out recRef))
            {
                // The guid leaves both the database map and its class's map, so RecordsOfClass and
                // RecordsByClass stop returning the record too.
                Remove(guid);
                if (recRef.Record.ClassInfo != null)
                {
                    recRef.Record.ClassInfo.classRecordMap.Remove(guid);
                }
                // With changeNumber -1 and NextChangeNumber 7, the removal is logged as 7 and the
                // counter becomes 8; a guid not in the map logs nothing.
                DeletedRecords.Add(new KeyValuePair<long, Guid>(changeNumber == -1 ? _top.NextChangeNumber++ : changeNumber, guid));
            }
        }
    }

    /// <summary>
    /// A database: its records, the top record among them, and what watches them
    /// </summary>
    public class AdbTop : IAdbTop
    {
        /// <summary>
        /// Pairs a record class with its field cache; ClassTypes holds one per class guid, and the
        /// data readers walk classInfo.fields.
        /// </summary>
        public class typeTable
        {
            public Type type;
            public AdbClassInfo classInfo;
        }

        public static Guid AdbUnknownGuid = Guid.Empty;

        /// <summary>
        /// Built on the first GetTypeForGuid call and shared by every database in the process.
        /// </summary>
        private static Dictionary<Guid, Type> _recordTypes;
        private static IAdbDataModel _dataModel = new AdbDataModel();
        private static XElement _units;

        private string _connectionString;
        /// <summary>
        /// Buckets in registration order; each Notify method passes its event to all of them.
        /// </summary>
        private List<AdbNotifyBucket> _buckets = new List<AdbNotifyBucket>();
        private bool _notifiesHeld;

        public AdbBaseRecord _topRecord;

        /// <summary>
        /// Construction reads nothing and makes no top record; OpenCreate does one or the other.
        /// </summary>
        protected AdbTop(string connectionString)
        {
            _connectionString = connectionString;
            RecordMap = new AdbRecordMap(this);
            ClassTypes = new Dictionary<Guid, typeTable>();
            UnknownFieldGuids = new HashSet<Guid>();
            Fixups = new AdbReferenceFixups(this);
            DataMapper = DataMapper.Shipped;
            ConverterDictionary = new Dictionary<string, List<ConverterVariable>>();
        }

        /// <summary>
        /// Opens the database of the connection string (a file path), or creates a new one
        /// </summary>
        public static IAdbTop OpenCreate(string connectionString, bool create, bool mustExist)
        {
            AdbTop top = new AdbTop(connectionString);
            // Reads when not creating and the file either must exist or does; with mustExist set
            // and no file, opening it in Read fails rather than a new database being made.
            if (!create && (mustExist || File.Exists(connectionString)))
            {
                top.Read();
            }
            else
            {
                // A new database starts with one record of the data model's top class; GetType
                // with true throws if the class is not found.
                top._topRecord = (AdbBaseRecord)AdbExtensions.Create(DataModelAssembly.GetType(_dataModel.topRecordClass, true), top, null, null);
            }
            return top;
        }

        /// <summary>
        /// Writes the database to the file of its connection string: the guid dictionary, then each live record
        /// </summary>
        public void Save()
        {
            AdbGuidCache guidCache = new AdbGuidCache();
            // Records go to memory first so the guid cache holds every guid they use before the
            // dictionary is written ahead of them; the top index is looked up only after that.
            MemoryStream records = WriteRecords(guidCache, RecordMap.Values, null);
            int topIndex = guidCache.GetIndexForGuid(_topRecord.MyGuid);
            // No byte-order mark, so the header text and the record bytes copied after it form one
            // UTF-8 document.
            using (StreamWriter file = new StreamWriter(_connectionString, false, new UTF8Encoding(false)))
            {
                file.Write("<AdbDatabase top=\"{0}\">", topIndex);
                guidCache.Write(file);
                // Pushes the buffered header and dictionary into the file before the record bytes
                // go straight to the base stream; without it they would land after the records.
                file.Flush();
                records.WriteTo(file.BaseStream);
                file.Write("\r\n</AdbDatabase>");
            }
        }

        /// <summary>
        /// A Record element for each live record, as Write and Read of AdbBaseRecord make its content, then a Deleted
        /// element for each deleted record given
        /// </summary>
        private static MemoryStream WriteRecords(AdbGuidCache guidCache, IEnumerable<AdbRecordRef> records, IEnumerable<KeyValuePair<long, Guid>> deleted)
        {
            MemoryStream ret = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the writer is disposed, and disposal
            // flushes the writer into it.
            using (StreamWriter sw = new StreamWriter(ret, new UTF8Encoding(false), 4096, true))
            {
                foreach (AdbRecordRef recRef in records.Where(r => !r.Record.Dead))
                {
                    AdbGuidCache.RecordClassGuidInfo info = guidCache.AddRecordGuids(recRef.Record.MyGuid, recRef);
                    sw.Write("\r\n <Record guid=\"{0}\" class=\"{1}\" change=\"{2}\">", info.recordIndex, info.classIndex, recRef.Record.LastChangeNumber);
                    recRef.Record.Write(sw, guidCache, null);
                    sw.Write("</Record>");
                }
                // Save passes no deletions; PurgeCacheIncremental passes the deletion log.
                foreach (KeyValuePair<long, Guid> pr in deleted ?? Enumerable.Empty<KeyValuePair<long, Guid>>())
                {
                    sw.Write("\r\n <Deleted guid=\"{0}\" change=\"{1}\"/>", guidCache.GetIndexForGuid(pr.Value), pr.Key);
                }
            }
            return ret;
        }

        private void Read()
        {
            AdbGuidCache guidCache = new AdbGuidCache { Fixups = Fixups };
            using (XmlReader reader = XmlReader.Create(_connectionString))
            {
                reader.MoveToContent();
                // The top record's index into the guid dictionary, resolved only after the whole
                // file is read.
                int topIndex = int.Parse(reader["top"]);
                while (reader.Read())
                {
                    // The dictionary must precede the records, as Save writes it, since record and
                    // class attributes are indices into it.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("GuidDictionary"))
                    {
                        guidCache.Read(reader);
                    }
                    else if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Record"))
                    {
                        Guid recordGuid = guidCache.GetGuidForIndex(int.Parse(reader["guid"]));
                        AdbBaseRecord record = CreateRecord(guidCache.GetGuidForIndex(int.Parse(reader["class"])), recordGuid);
                        record.Read(reader, guidCache);
                    }
                }
                // References are resolved only after every record in the file has been created;
                // the top record's lookup then throws if its guid has no record.
                Fixups.DoFixups(false);
                _topRecord = RecordMap[guidCache.GetGuidForIndex(topIndex)].Record;
            }
        }

        /// <summary>
        /// Output mode of the values being written: 0 for input
        /// </summary>
        public int IsReadingOutput { get; set; }
        /// <summary>
        /// The number the next change takes; Remove draws from it, PurgeCacheIncremental sends
        /// everything below it, and Reconnect raises it past what it receives.
        /// </summary>
        public long NextChangeNumber { get; set; }

        /// <summary>
        /// While true, notifications queue in their buckets; setting it false sends what is pending
        /// </summary>
        public bool NotifiesHeld
        {
            get { return _notifiesHeld; }
            set
            {
                // Setting false flushes each bucket's pending notifications, even when it was
                // already false.
                _notifiesHeld = value;
                if (!value)
                {
                    _buckets.ForEach(b => b.SendPending());
                }
            }
        }

        /// <summary>
        /// Registers a target; its bucket's AddNotify picks the records it watches, Dispose removes it
        /// </summary>
        public AdbNotifyBucket AddNotifyTarget(AdbNotifyTarget target)
        {
            AdbNotifyBucket bucket = new AdbNotifyBucket(this, target);
            _buckets.Add(bucket);
            return bucket;
        }

        public AdbRecordMap RecordMap { get; private set; }

        /// <summary>
        /// The class table of each record class, by class guid
        /// </summary>
        public Dictionary<Guid, typeTable> ClassTypes { get; private set; }

        /// <summary>
        /// Guids of fields read from a file that their record's class does not have
        /// </summary>
        public HashSet<Guid> UnknownFieldGuids { get; private set; }
        public AdbReferenceFixups Fixups { get; set; }
        public DataMapper DataMapper { get; set; }
        public Dictionary<string, List<ConverterVariable>> ConverterDictionary { get; set; }

        private static Assembly DataModelAssembly
        {
            // Loaded from the folder of this assembly each time the property is read.
            get { return Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(AdbTop).Assembly.Location), _dataModel.topRecordDll)); }
        }

        public IAdbRecord TopRecord()
        {
            return _topRecord;
        }

        public IAdbRecord CreateRecord(string classGuid)
        {
            IAdbRecord ret = null;
            Type type = GetTypeForGuid(classGuid);
            if (type != null)
            {
                ret = (IAdbRecord)AdbExtensions.Create(type, this, null, null);
            }
            return ret;
        }

        public AdbBaseRecord CreateRecord(Guid classGuid, Guid recordGuid)
        {
            return (AdbBaseRecord)AdbExtensions.Create(GetTypeForGuid(classGuid.ToString()), this, null, recordGuid);
        }

        public IEnumerable<IAdbRecord> RecordsOfClass(string classGuid)
        {
            typeTable table;
            ClassTypes.TryGetValue(Guid.Parse(classGuid), out table);
            // Returns a new list; an unknown class guid gives an empty sequence, while a malformed
            // one makes Guid.Parse throw.
            return table == null ? Enumerable.Empty<IAdbRecord>() : table.classInfo.classRecordMap.Values.Select(r => r.Record).ToList();
        }

        /// <summary>
        /// The records of each class that has records, by class guid
        /// </summary>
        public Dictionary<Guid, List<AdbBaseRecord>> RecordsByClass()
        {
            // Classes without records are left out; the result has the shape the data readers take
            // as adbRecordsForTypeMap.
            return ClassTypes.Where(t => t.Value.classInfo.classRecordMap.Count > 0)
                .ToDictionary(t => t.Key, t => t.Value.classInfo.classRecordMap.Values.Select(r => r.Record).ToList());
        }

        public IAdbRecord FindRecord(string recordGuid)
        {
            IAdbRecord ret = null;
            Guid guid;
            AdbRecordRef recRef;
            // A malformed guid, an unknown record and a dead one all give null.
            if (Guid.TryParse(recordGuid, out guid) && RecordMap.TryGetValue(guid, out recRef) && !recRef.Record.Dead)
            {
                ret = recRef.Record;
            }
            return ret;
        }

        /// <summary>
        /// The record class of that guid in this library or the data model, null if there is none
        /// </summary>
        public Type GetTypeForGuid(string classGuid)
        {
            // The first call scans this library, then the data model, for AdbBaseRecord subclasses
            // with a GuidAttribute; a guid found in both keeps the data model's type, and the
            // table is stored only once complete.
            if (_recordTypes == null)
            {
                Dictionary<Guid, Type> recordTypes = new Dictionary<Guid, Type>();
                foreach (Assembly assembly in new Assembly[] { typeof(AdbTop).Assembly, DataModelAssembly })
                {
                    foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(AdbBaseRecord))))
                    {
                        GuidAttribute attr = type.GetCustomAttribute<GuidAttribute>(false);
                        if (attr != null)
                        {
                            recordTypes[Guid.Parse(attr.Value)] = type;
                        }
                    }
                }
                _recordTypes = recordTypes;
            }
            Type ret = null;
            Guid guid;
            if (Guid.TryParse(classGuid, out guid))
            {
                _recordTypes.TryGetValue(guid, out ret);
            }
            return ret;
        }

        public AdbClassInfo RecordsClassTable(AdbBaseRecord record)
        {
            typeTable table;
            // Made on first use from the record's own type, so the first record seen of a class
            // decides its entry.
            if (!ClassTypes.TryGetValue(record.ClassGuid, out table))
            {
                table = new typeTable { type = record.GetType(), classInfo = AdbBaseRecord.CreateFieldCache(record.GetType(), record.ClassGuid) };
                ClassTypes[record.ClassGuid] = table;
            }
            return table.classInfo;
        }

        /// <summary>
        /// The text without the characters that XML cannot hold
        /// </summary>
        public static string CleanForXML(string value)
        {
            // Keeps each valid XML character and each valid surrogate pair and drops the rest: a,
            // U+0001, b becomes ab, and a lone surrogate is dropped.
            StringBuilder ret = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (XmlConvert.IsXmlChar(value[i]))
                {
                    ret.Append(value[i]);
                }
                else if (i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], value[i]))
                {
                    ret.Append(value, i, 2);
                    i++;
                }
            }
            return ret.ToString();
        }

        /// <summary>
        /// The value, given in the unit of that column of the unit row, in SI (AdbUnits.xml)
        /// </summary>
        public double ConvertValueToSI(int unitRow, double value, int unitColumn)
        {
            if (_units == null)
            {
                using (Stream stream = typeof(AdbTop).Assembly.GetManifestResourceStream("BelneLia.Adb.CsLayer.AdbUnits.xml"))
                {
                    _units = XElement.Load(stream);
                }
            }
            // Single throws unless exactly one row has the number and exactly one unit in it has
            // the column.
            XElement unit = _units.Elements("Row").Single(r => (int)r.Attribute("number") == unitRow)
                .Elements("Unit").Single(u => (int)u.Attribute("column") == unitColumn);
            // Scales, then adds the offset: factor 0.001 and no offset turn 1500 into 1.5.
            return value * (double)unit.Attribute("factor") + ((double?)unit.Attribute("offset") ?? 0);
        }

        /// <summary>
        /// Writes the records changed and deleted since the status's change number to the shared maps as a new
        /// section with its own guid dictionary, and moves the status on
        /// </summary>
        public void PurgeCacheIncremental(SyncStatus status, string name, ExpandableMemoryMappedFile data, ExpandableMemoryMappedFile guids)
        {
            // Everything changed at or after since is sent: with status at 5 and NextChangeNumber
            // at 9, changes 5 to 8 go out and the status moves to 9.
            long since = status.NextChangeNumber;
            AdbGuidCache guidCache = new AdbGuidCache();
            MemoryStream records = new MemoryStream();
            records.Write(Encoding.UTF8.GetBytes("<Section>"));
            WriteRecords(guidCache, RecordMap.Values.Where(r => r.Record.LastChangeNumber >= since).ToList(),
                RecordMap.DeletedRecords.Where(d => d.Key >= since)).WriteTo(records);
            records.Write(Encoding.UTF8.GetBytes("</Section>"));
            MemoryStream dictionary = new MemoryStream();
            using (StreamWriter sw = new StreamWriter(dictionary, new UTF8Encoding(false), 4096, true))
            {
                // Written after the records, so it holds every guid they used.
                guidCache.Write(sw);
            }
            // The section starts where the previous sections ended in each map, with the byte
            // counts just produced as lengths.
            StatusSection section = new StatusSection
            {
                FirstChangeNumber = since,
                LastChangeNumber = NextChangeNumber - 1,
                DataFileOffset = status.NextOpenDataLocation,
                DataFileLength = records.Length,
                GuidFileOffset = status.NextOpenGuidLocation,
                GuidFileLength = dictionary.Length
            };
            WriteShare(data, section.DataFileOffset, records);
            WriteShare(guids, section.GuidFileOffset, dictionary);
            // Read after the writes, since WriteShare may have grown either map.
            section.NewDataFileExpandCount = data.ExpandCount;
            section.NewGuidFileExpandCount = guids.ExpandCount;
            if (AdbSynchronizer.ShouldWriteSyncStuff)
            {
                DebugLog.WriteDebug("    Writing " + records.Length + " bytes to " + name + " at " + section.DataFileOffset);
            }
            // The status moves on only after both writes, so the next section follows this one.
            status.Sections.Add(section);
            status.NumberOfSections = status.Sections.Count;
            status.NextOpenDataLocation += records.Length;
            status.NextOpenGuidLocation += dictionary.Length;
            status.NextChangeNumber = NextChangeNumber;
        }

        /// <summary>
        /// Writes the content at the offset, expanding the map, with what it held before, until it fits
        /// </summary>
        private static void WriteShare(ExpandableMemoryMappedFile share, long offset, MemoryStream content)
        {
            // Holds the map's first offset bytes, saved the first time the content does not fit
            // and written back at the start once an expanded view is large enough. With offset
            // 100, 50 bytes of content and a 120-byte view, 100 bytes are saved and the map grows
            // until it holds at least 150.
            byte[] before = null;
            while (true)
            {
                using (MemoryMappedViewStream view = share.CreateViewStream())
                {
                    if (offset + content.Length <= view.Length)
                    {
                        if (before != null)
                        {
                            view.Write(before);
                        }
                        view.Seek(offset, SeekOrigin.Begin);
                        content.WriteTo(view);
                        break;
                    }
                    if (before == null)
                    {
                        before = new byte[offset];
                        view.ReadExactly(before);
                    }
                }
                share.Expand();
            }
        }

        private static string ReadShare(ExpandableMemoryMappedFile share, long offset, long length)
        {
            // Reads exactly length bytes at offset and decodes them as UTF-8, as
            // PurgeCacheIncremental wrote them.
            byte[] content = new byte[length];
            using (MemoryMappedViewStream view = share.CreateViewStream())
            {
                view.Seek(offset, SeekOrigin.Begin);
                view.ReadExactly(content);
            }
            return Encoding.UTF8.GetString(content);
        }

        /// <summary>
        /// Reads one section of the shared maps: new records are made, changed ones read, deleted ones removed
        /// </summary>
        public void Reconnect(StatusSection section, ExpandableMemoryMappedFile data, ExpandableMemoryMappedFile guids)
        {
            // Each call replaces Fixups with a fresh one for this section's references.
            Fixups = new AdbReferenceFixups(this);
            AdbGuidCache guidCache = new AdbGuidCache { Fixups = Fixups };
            // Read first, since every guid and class attribute in the data is an index into it.
            using (XmlReader reader = XmlReader.Create(new StringReader(ReadShare(guids, section.GuidFileOffset, section.GuidFileLength))))
            {
                reader.MoveToContent();
                guidCache.Read(reader);
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(ReadShare(data, section.DataFileOffset, section.DataFileLength))))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && (reader.Name.Equals("Record") || reader.Name.Equals("Deleted")))
                    {
                        Guid recordGuid = guidCache.GetGuidForIndex(int.Parse(reader["guid"]));
                        long change = long.Parse(reader["change"]);
                        AdbRecordRef recRef;
                        RecordMap.TryGetValue(recordGuid, out recRef);
                        if (reader.Name.Equals("Deleted"))
                        {
                            // Deletes with the sender's change number; a deletion for a record not
                            // held here is ignored.
                            recRef?.Record.DeleteMe(change);
                        }
                        else
                        {
                            // A known record is read again in place; an unknown one is created
                            // with the sent guid and class.
                            AdbBaseRecord record = recRef != null ? recRef.Record : CreateRecord(guidCache.GetGuidForIndex(int.Parse(reader["class"])), recordGuid);
                            record.Read(reader, guidCache, change);
                        }
                    }
                }
            }
            Fixups.DoFixups(false);
            // Local changes then number after received ones: NextChangeNumber 4 and a section
            // ending at 10 give 11.
            NextChangeNumber = Math.Max(NextChangeNumber, section.LastChangeNumber + 1);
        }

        /// <summary>
        /// Deletes the records that a Traverse from the top record does not reach; gives their count
        /// </summary>
        public int Compact()
        {
            // Flags are cleared first so only records the Traverse from the top marks stay
            // reachable.
            ResetReachable();
            _topRecord.Traverse();
            // ToList ends the scan of RecordMap before the first DeleteMe runs.
            List<AdbBaseRecord> orphans = RecordMap.Values.Select(r => r.Record).Where(r => !r.Reachable).ToList();
            orphans.ForEach(r => r.DeleteMe());
            return orphans.Count;
        }

        /// <summary>
        /// Clears the values and removes the records and array elements written while IsReadingOutput had a bit of the mask
        /// </summary>
        public bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING)
        {
            // Every record starts unmarked before the top record's walk, whose result is returned.
            ResetReachable();
            return _topRecord.DeleteAllOutput(mask);
        }

        private void ResetReachable()
        {
            foreach (AdbRecordRef recRef in RecordMap.Values)
            {
                recRef.Record.Reachable = false;
            }
        }

        /// <summary>
        /// Each Notify method forwards its event unchanged to every bucket in registration order.
        /// </summary>
        public void NotifyOnValueChange(IAdbRecord record, string field, object value, object oldValue)
        {
            _buckets.ForEach(b => b.OnValueChange(record, field, value, oldValue));
        }

        public void NotifyOnArrayAppend(IAdbRecord record, string field, object id, object value)
        {
            _buckets.ForEach(b => b.OnArrayAppend(record, field, id, value));
        }

        public void NotifyOnArrayInsertBefore(IAdbRecord record, string field, int? location, object id, object value)
        {
            _buckets.ForEach(b => b.OnArrayInsertBefore(record, field, location, id, value));
        }

        public void NotifyOnArraySetValueAt(IAdbRecord record, string field, int? location, object value)
        {
            _buckets.ForEach(b => b.OnArraySetValueAt(record, field, location, value));
        }

        public void NotifyOnArraySetId(IAdbRecord record, string field, int? location, object id)
        {
            _buckets.ForEach(b => b.OnArraySetId(record, field, location, id));
        }

        public void NotifyOnArrayRemoveAt(IAdbRecord record, string field, int? location, object id)
        {
            _buckets.ForEach(b => b.OnArrayRemoveAt(record, field, location, id));
        }

        public void NotifyOnRecordDelete(IAdbRecord record)
        {
            _buckets.ForEach(b => b.OnRecordDelete(record));
        }

        public void NotifyOnRequestData(IAdbRecord record)
        {
            _buckets.ForEach(b => b.OnRequestData(record));
        }

        public void NotifyOnRequestDataNoDirtyFlag(IAdbRecord record)
        {
            _buckets.ForEach(b => b.OnRequestDataNoDirtyFlag(record));
        }
    }
}
