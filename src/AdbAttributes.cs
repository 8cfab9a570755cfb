/*
 * Declares attributes that tag classes, fields and methods with a Guid identity parsed from a
 * string, along with holder classes that pair reflected members with those attributes.
 * AdbFieldIdent adds optional member names, kept as strings, for a getter, setter, on-set call and
 * dimension variable. AdbFieldAttribute carries FieldInfo and MethodInfo slots for the resolved
 * members, plus column and index positions and an array table. AdbClassInfo groups per-class
 * lookups keyed by Guid with a field list, child ids and a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace BelneLia.Adb.CsLayer
{
    public class AdbUnits : Attribute
    {
        public string HysysDimension { get; set; }
    };

    public class AdbBaseIdent : Attribute
    {
        public Guid Id { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        /// <summary>
        /// The Guid constructor throws FormatException for a string that is not a Guid format, so a
        /// malformed identifier fails when the attribute instance is built through reflection.
        /// </summary>
        public AdbBaseIdent(string guid) { Id = new Guid(guid); }
    };

    [AttributeUsage(AttributeTargets.Field)]
    public class AdbFieldIdent : AdbBaseIdent
    {
        /// <summary>
        /// Optional override for the method to use to access
        /// the field's value
        /// </summary>
        public string Getter { get; set; }
        /// <summary>
        /// Like Getter, this holds only a name; AdbFieldAttribute has MethodInfo slots for resolved
        /// members.
        /// </summary>
        public string Setter { get; set; }
        public string ArrayOverride { get; set; }
        public string EconFieldName { get; set; }
        public PhysicalType PhysicalType { get; set; }


        public string APAccessName { get; set; }
        /// <summary>
        /// A method to call after the field is updated
        /// </summary>
        public string OnSet { get; set; }
        
        public string DimensionVariable { get; set; }

        public AdbFieldIdent(string guid) : base(guid)
        { }
    };

    [AttributeUsage(AttributeTargets.Method)]
    public class AdbMethodIdent : AdbBaseIdent
    {
        public AdbMethodIdent(string guid) : base(guid)
        { }
    };

    [AttributeUsage(AttributeTargets.Class)]
    public class AdbClassIdent : AdbBaseIdent
    {
        public AdbClassIdent(string guid) : base(guid)
        { }
    };

    public class AdbFieldAttribute
    {
        public FieldInfo F { get; set; }
        public AdbFieldIdent Attribute { get; set; }
        public MethodInfo GetterMethod { get; set; }
        public MethodInfo SetterMethod { get; set; }
        public int ColumnNumber { get; set; }
        public DataTable ArrayTable { get; set; }
        public FieldInfo ArrayBase { get; set; }
        public MethodInfo OnSetMethod { get; set; }
        public int IOindex { get; set; }
        public FieldInfo DimensionVariable { get; set; }
    };

    public class AdbMethodAttribute
    {
        public MethodInfo M { get; set; }
        public Attribute Attribute { get; set; }
        /// <summary>
        /// Attribute is typed as the base Attribute class, so callers must cast it to reach
        /// AdbMethodIdent members such as Id.
        /// </summary>
        public AdbMethodAttribute(MethodInfo m, AdbMethodIdent a) { M = m; Attribute = a; }
    };

    public class AdbClassInfo
    {
        /// <summary>
        /// fields gives lookup by Guid, while fieldList holds the same element type as a sequence.
        /// </summary>
        public Dictionary<Guid, AdbFieldAttribute> fields { get; set; }
        public Dictionary<Guid, AdbMethodAttribute> methods { get; set; }
        public List<AdbFieldAttribute> fieldList { get; set; }
        public List<Guid> directChildren { get; set; }
        public Dictionary<Guid, AdbRecordRef> classRecordMap { get; set; }
        public DataTable classData { get; set; }
        public int IOSwitchLength { get; set; }
    };
}
