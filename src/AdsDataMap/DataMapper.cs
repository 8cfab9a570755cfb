using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;

namespace AdsDataMap
{
    /// <summary>
    /// The data map: the objects of each prefix, and the converters that move data between objects
    /// </summary>
    public class DataMapper
    {
        public Objects ObjectTable(string prefix)
        {
            throw new NotImplementedException("Data map");
        }
    }

    /// <summary>
    /// The objects of one prefix
    /// </summary>
    public class Objects
    {
        public ObjectRow FindRowByName(string name)
        {
            throw new NotImplementedException("Data map");
        }
    }

    public class ObjectRow
    {
        public string Name;
        public Guid vGuid;
    }

    /// <summary>
    /// The converters of the data map from one object to another
    /// </summary>
    public class ConvertersBetweenObjects
    {
        public ConvertersBetweenObjects(DataMapper mapper, string fromPrefix, Guid fromObject, string toPrefix, Guid toObject)
        {
            throw new NotImplementedException("Data map");
        }

        public void ConnectToConverters(Dictionary<Guid, ConvertersBetweenObjects> converters)
        {
            throw new NotImplementedException("Data map");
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

        public string GetVariables()
        {
            throw new NotImplementedException("Data map");
        }

        public void PutDataLocal(IArgumentData data)
        {
            throw new NotImplementedException("Data map");
        }
    }
}
