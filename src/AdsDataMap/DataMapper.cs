using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;

namespace AdsDataMap
{
    /// <summary>
    /// The data map: the objects of each prefix, each with its converters to the objects of other prefixes
    /// (AdsDataMap.xml, shipped in the library)
    /// </summary>
    public class DataMapper
    {
        private static DataMapper _shipped;
        private XElement _map;

        public DataMapper(XElement map)
        {
            _map = map;
        }

        /// <summary>
        /// The data map shipped in the library
        /// </summary>
        public static DataMapper Shipped
        {
            get
            {
                if (_shipped == null)
                {
                    using (var stream = typeof(DataMapper).Assembly.GetManifestResourceStream("AdsDataMap.AdsDataMap.xml"))
                    {
                        _shipped = new DataMapper(XElement.Load(stream));
                    }
                }
                return _shipped;
            }
        }

        /// <summary>
        /// The objects of the prefix, null if the map has none
        /// </summary>
        public Objects ObjectTable(string prefix)
        {
            XElement table = _map.Elements("Objects").FirstOrDefault(e => (string)e.Attribute("prefix") == prefix);
            return table == null ? null : new Objects(table);
        }
    }

    /// <summary>
    /// The objects of one prefix
    /// </summary>
    public class Objects
    {
        private XElement _table;

        public Objects(XElement table)
        {
            _table = table;
        }

        public ObjectRow FindRowByName(string name)
        {
            return Rows.FirstOrDefault(r => r.Name == name);
        }

        public IEnumerable<ObjectRow> Rows
        {
            get { return _table.Elements("Object").Select(e => new ObjectRow { Name = (string)e.Attribute("name"), vGuid = (Guid)e.Attribute("guid"), Element = e }); }
        }
    }

    public class ObjectRow
    {
        public string Name;
        public Guid vGuid;
        public XElement Element;
    }

    /// <summary>
    /// One variable that a converter moves: its source path and its target in the record
    /// </summary>
    public class ConverterVariable
    {
        public string Path;
        public StorePathNode Target;
    }

    /// <summary>
    /// The converters of the data map from one object to another, as the list of variables they move
    /// </summary>
    public class ConvertersBetweenObjects
    {
        private DataMapper _mapper;
        private string _fromPrefix;
        private Guid _fromObject;
        private string _toPrefix;
        private Guid _toObject;

        public ConvertersBetweenObjects(DataMapper mapper, string fromPrefix, Guid fromObject, string toPrefix, Guid toObject)
        {
            _mapper = mapper;
            _fromPrefix = fromPrefix;
            _fromObject = fromObject;
            _toPrefix = toPrefix;
            _toObject = toObject;
        }

        public List<ConverterVariable> Variables { get; private set; }

        /// <summary>
        /// Takes the variables from the converters already read into the dictionary, reading them from the map the first time
        /// </summary>
        public void ConnectToConverters(Dictionary<string, List<ConverterVariable>> converters)
        {
            string key = string.Join("/", _fromPrefix, _fromObject, _toPrefix, _toObject);
            List<ConverterVariable> variables;
            if (!converters.TryGetValue(key, out variables))
            {
                variables = new List<ConverterVariable>();
                Objects table = _mapper.ObjectTable(_fromPrefix);
                ObjectRow row = table == null ? null : table.Rows.FirstOrDefault(r => r.vGuid == _fromObject);
                if (row != null)
                {
                    foreach (XElement converter in row.Element.Elements("Converter").Where(c => (string)c.Attribute("toPrefix") == _toPrefix && (Guid)c.Attribute("to") == _toObject))
                    {
                        variables.AddRange(converter.Elements("Variable").Select(v => new ConverterVariable { Path = (string)v.Attribute("path"), Target = ReadTarget(v) }));
                    }
                }
                converters[key] = variables;
            }
            Variables = variables;
        }

        private static StorePathNode ReadTarget(XElement variable)
        {
            StorePathNode head = new StorePathNode();
            StorePathNode node = head;
            foreach (XElement step in variable.Elements("Node"))
            {
                node.Next = new StorePathNode
                {
                    NodeName = (string)step.Attribute("name"),
                    ConstantValue = step.Attribute("guid") == null ? Guid.Empty : (Guid)step.Attribute("guid"),
                    IsEnumerator = step.Attribute("guid") == null
                };
                node = node.Next;
            }
            return head;
        }
    }

    /// <summary>
    /// Moves argument data into its target record through a converter set
    /// </summary>
    [ComVisible(true)]
    [Guid("5E0C3D0B-7A8B-4D51-9B1E-2F8A4C6D9E17")]
    public class AdbDataMover : AdbBase
    {
        public AdbDataMover(AdbTop top, Guid? existingGuid) : base(top, existingGuid) { }

        public ConvertersBetweenObjects ConverterSet { get; set; }
        public AdbBaseRecord TargetRecord { get; set; }

        public override bool ShouldBeInRecordMap { get { return false; } }

        /// <summary>
        /// The source paths of the converter set, in order, as &lt;Args&gt;&lt;Arg path="..."/&gt;...&lt;/Args&gt;
        /// </summary>
        public string GetVariables()
        {
            return new XElement("Args", ConverterSet.Variables.Select(v => new XElement("Arg", new XAttribute("path", v.Path)))).ToString();
        }

        /// <summary>
        /// Stores the argument at each position into the target record, at the target of the variable of that position
        /// </summary>
        public void PutDataLocal(IArgumentData data)
        {
            ArgumentNonScalarData args = (ArgumentNonScalarData)data;
            for (int i = 0; i < ConverterSet.Variables.Count; i++)
            {
                IArgumentData value = args.ValueAt(i);
                if (value != null)
                {
                    TargetRecord.StoreData(ConverterSet.Variables[i].Target, value, null);
                }
            }
        }
    }
}
