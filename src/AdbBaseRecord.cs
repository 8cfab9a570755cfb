/*
 * Records here are objects whose public fields carry AdbFieldIdent ids; those fields are reached
 * by guid or by name paths, written to and read from a compact XML stream, and purged or traversed
 * as a graph. CreateFieldCache builds the field and method tables for a class by reflection. Init
 * attaches those tables through the AdbTop, sizes the per-field output flags and registers the
 * record guid in the top-level and per-class record maps. Path operations such as Value, SetValue,
 * ExecuteMethod and StoreData resolve one segment here and hand the rest to the object that
 * GetValueObjectBase returns. Change numbers and output levels are shared with the AdbTop, and
 * fields unknown to the class are kept as text and written back.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml.Linq;
using System.Xml;
using Belnelia.Adb.AdbConfigOptions;
using BelneLia.Adb.Interfaces;
using System.Collections.Concurrent;
using AdsDataMap;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Implements the record, base-object and data-storer interfaces, so records can sit in paths
    /// beside arrays and descriptors; the Guid attribute here is what ClassGuid returns for this
    /// exact type.
    /// </summary>
    [ComVisible(true)]
    [Guid("D49567C4-7006-4181-9745-0F53D4CB4516")]
    public class AdbBaseRecord : IAdbBaseObject, IAdbRecord, IAdsDataStorer
    {

        /// <summary>
        /// Shared by every record and used only as a factory for XmlElement objects in Write, so
        /// scalar text gets XML escaping through InnerText; the elements are not appended to the
        /// document.
        /// </summary>
        public static XmlDocument xmlContainer = new XmlDocument();

        /// <summary>
        /// These stay null in this class and are returned only by the ...Old properties below; the
        /// live tables come from ClassInfo.
        /// </summary>
        protected static Dictionary<Guid, AdbFieldAttribute> _emptyFieldCache = null;
        protected static Dictionary<Guid, AdbMethodAttribute> _emptyMethodCache = null;
        protected static List<AdbFieldAttribute> _emptyFieldList = null;

        public static string[] ArrayCols = new string[] { "ID", "0", "1", "2", "3" };

        private static int instanceTracker = 0;
        /// <summary>
        /// Each instance takes the next value of the static counter at construction, so numbers
        /// rise in creation order across all record types.
        /// </summary>
        public int InstanceNumber = instanceTracker++;

        /// <summary>
        /// Exact-type lookup used by ConvertToObject and GetVt. The open AdbBaseArray&lt;,&gt; key
        /// and the AdbBaseRecord key never match a closed array type or a record subclass, which is
        /// why GetVt falls back to GetGenericTypeDefinition and IsSubclassOf checks.
        /// </summary>
        public static Dictionary<Type, AdbValueDescriptor.ValueType> _valtypes = new Dictionary<Type, AdbValueDescriptor.ValueType>() {
            { typeof(Int32), AdbValueDescriptor.ValueType.Int },
            { typeof(Nullable<Int32>), AdbValueDescriptor.ValueType.Int },
            { typeof(Double), AdbValueDescriptor.ValueType.Real },
            { typeof(Nullable<Double>), AdbValueDescriptor.ValueType.Real },
            { typeof(String), AdbValueDescriptor.ValueType.String },
            { typeof(Boolean), AdbValueDescriptor.ValueType.Bool },
            { typeof(Nullable<Boolean>), AdbValueDescriptor.ValueType.Bool },
            { typeof(AdbBaseArray<,>), AdbValueDescriptor.ValueType.Array },
            { typeof(AdbBaseRecord), AdbValueDescriptor.ValueType.Reference }
        };

        /// <summary>
        /// Strings produced by AdbUnknownUtility for Value elements whose guid has no field in this
        /// class. Read refills the list after clearing it, and Write passes each entry back through
        /// ParseScalarVariable so the data survives a round trip.
        /// </summary>
        List<string> UnknownScalarFields = new List<string>();
        /// <summary>
        /// Same as the scalar list, but for Array elements, and handled by ParseArrayVariable.
        /// </summary>
        List<string> UnknownArrayFields = new List<string>();

        /// <summary>
        /// Holds one output level per field that CreateFieldCache gave an IOindex, and is sized to
        /// IOSwitchLength in Init. Setters and Read copy Top.IsReadingOutput into it, and Write
        /// emits nonzero entries as the o attribute.
        /// </summary>
        protected int[] _isOutput;
        /// <summary>
        /// A nonzero value marks a record created while output was being read. Write emits it as
        /// the O element, DeleteAllOutput tests it against a bit mask, and SetValue and
        /// SetScalarValue lower it toward Top.IsReadingOutput.
        /// </summary>
        protected int _createdForOutput;
        public bool ExemptFromPurge;

        /// <summary>
        /// Debug tracing switch: when Should is set, reads and writes of the one field whose guid
        /// equals traceGuid are logged through DebugLog.
        /// </summary>
        private static NameGuidWrite tracePersist = new NameGuidWrite("TracePersistVar");

        /// <summary>
        /// Cached result of ClassGuid; _triedToGetClassGuid makes the attribute lookup happen once,
        /// even when it finds nothing.
        /// </summary>
        private Guid _classGuid = Guid.Empty;
        private bool _triedToGetClassGuid;
        private Guid _myGuid;
        public AdbTop _top;
        public bool ExemptFromThisPurge = false;

        /// <summary>
        /// When not null, StoreData adds to it the formatted text of each successful store that
        /// passes through a path node with an empty constant value.
        /// </summary>
        public List<string> SavedData = null;

        public ArgTreeNode SaveTreeNode { get; set; }

        public bool SaveFormattedPutData { get; set; }

        /// <summary>
        /// Full constructor. Setting MyGuid while Top is already assigned registers an existing
        /// guid in the record maps before Init runs, and Init then creates and registers a new guid
        /// only when none was given. The record starts dirty, takes a fresh change number and
        /// inherits the top's current output level.
        /// </summary>
        public AdbBaseRecord(AdbTop top, Guid? existingGuid)
        {
            _top = top;
            if (existingGuid != null)
            {
                MyGuid = (Guid)existingGuid;
            }
            Init();

            Dirty = true;
            if (ShouldBeInRecordMap)
            {
                SetNewChange();
            }
            // Set to 0 when the top is not reading output, so only records made during an output
            // read start flagged.
            CreatedForOutput = top.IsReadingOutput;
            SaveFormattedPutData = false;
        }

        /// <summary>
        /// This constructor does not call Init, so ClassInfo, _isOutput and the record guid stay
        /// unset until Init is called; GetFieldCache, and every member built on it, need that
        /// first. The record starts clean.
        /// </summary>
        public AdbBaseRecord(AdbTop top)
        {
            _top = top;
            Dirty = false;
            if (ShouldBeInRecordMap)
            {
                SetNewChange();
            }
            CreatedForOutput = top.IsReadingOutput;
            SaveFormattedPutData = false;
        }

        /// <summary>
        /// The parameterless form leaves _top null, so no change number is taken here, and Top must
        /// be assigned before most other members can run.
        /// </summary>
        public AdbBaseRecord()
        {
            Dirty = false;
            if (ShouldBeInRecordMap && _top != null)
            {
                SetNewChange();
            }
            SaveFormattedPutData = false;
        }

        ~AdbBaseRecord()
        {
        }

        public int CreatedForOutput
        {
            get { return _createdForOutput; }
            set { _createdForOutput = value; }
        }

        public long LastChangeNumber { get; set; }

        /// <summary>
        /// Stamps the record with the top's counter and post-increments it: with NextChangeNumber
        /// at 7, LastChangeNumber becomes 7 and the counter becomes 8. Top must be set.
        /// </summary>
        public void SetNewChange()
        {
            LastChangeNumber = Top.NextChangeNumber++;
        }

        /// <summary>
        /// Parameter list of the (AdbTop, Guid?) constructor signature.
        /// </summary>
        private static Type[] constructorTypes = { typeof(AdbTop), typeof(Guid?) };

        /// <summary>
        /// Clears Dead and fetches this type's class table from the top. When the record has no
        /// guid yet, it creates one and registers a single AdbRecordRef in both the top's RecordMap
        /// and the class's classRecordMap. _isOutput is reallocated on every call, so calling Init
        /// again resets every field's output level to zero.
        /// </summary>
        public virtual void Init()
        {
            Dead = false;

            AdbClassInfo ci = _top.RecordsClassTable(this);

            if (_myGuid == Guid.Empty)
            {
                _myGuid = Guid.NewGuid();
                if (ShouldBeInRecordMap)
                {

                    AdbRecordRef thisRef = new AdbRecordRef(this);
                    _top.RecordMap[_myGuid] = thisRef;
                    ci.classRecordMap[_myGuid] = thisRef;
                }
            }

            ClassInfo = ci;

            _isOutput = new int[ci.IOSwitchLength];

        }

        /// <summary>
        /// Reads the GuidAttribute declared directly on the runtime type, with inherit set to
        /// false. A subclass without its own attribute therefore gets Guid.Empty, as does any type
        /// with no attribute, and the result is cached after the first call.
        /// </summary>
        public Guid ClassGuid
        {
            get
            {
                if (!_triedToGetClassGuid)
                {
                    _triedToGetClassGuid = true;
                    object[] customAttrs = this.GetType().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
                    if (customAttrs.Length == 1)
                    {
                        GuidAttribute ga = (GuidAttribute)customAttrs[0];
                        _classGuid = Guid.Parse(ga.Value);
                    }
                }
                return _classGuid;
            }
        }
        public int DbId { get; set; }
        public bool Dead { get; set; }
        public bool Reachable { get; set; }
        public bool Dirty { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public AdbClassInfo ClassInfo { get; set; }

        /// <summary>
        /// Setting the guid while Top is known registers the record under the new key through
        /// registerInRecordMap.
        /// </summary>
        public Guid MyGuid
        {
            get { return _myGuid; }
            set
            {
                _myGuid = value;
                if (_top != null)
                {
                    registerInRecordMap();

                }
            }
        }

        /// <summary>
        /// Assigning Top when the guid is already known also registers the record, so Top and
        /// MyGuid can be set in either order and registration follows whichever is set second.
        /// </summary>
        public AdbTop Top
        {
            get { return _top; }
            set
            {
                _top = value;
                if (_myGuid != Guid.Empty)
                {
                    registerInRecordMap();
                }
            }
        }

        /// <summary>
        /// Identity is the record guid only: two distinct instances with the same MyGuid compare
        /// equal, and null compares unequal.
        /// </summary>
        public bool Equals(AdbBaseRecord r)
        {
            bool isEqual = false;
            if (r != null && r.MyGuid == this.MyGuid)
            {
                isEqual = true;
            }
            return isEqual;
        }

        /// <summary>
        /// Maps record types to Guid, because a reference to another record is stored by its guid;
        /// every other type passes through unchanged.
        /// </summary>
        public static Type ColumnType(Type datatype)
        {
            Type t = datatype;
            if (datatype.IsSubclassOf(typeof(AdbBaseRecord)))
            {
                t = typeof(Guid);
            }

            return t;
        }

        /// <summary>
        /// Builds the per-class tables by reflection over public fields that carry exactly one
        /// AdbFieldIdent and public methods that carry exactly one AdbMethodIdent. A duplicate id
        /// throws AdbException. So does a getter, setter, on-set or dimension member that the
        /// attribute names but the type lacks.
        /// </summary>
        public static AdbClassInfo CreateFieldCache(Type thisType, Guid classGuid)
        {
            AdbClassInfo ret = new AdbClassInfo();
            ret.fields = new Dictionary<Guid, AdbFieldAttribute>();
            ret.methods = new Dictionary<Guid, AdbMethodAttribute>();
            ret.fieldList = new List<AdbFieldAttribute>();
            ret.directChildren = new List<Guid>();
            ret.classRecordMap = new Dictionary<Guid, AdbRecordRef>();

            ret.IOSwitchLength = 0;
            foreach (FieldInfo fi in thisType.GetFields())
            {
                object[] attributes = fi.GetCustomAttributes(typeof(AdbFieldIdent), false);
                if (attributes.Length == 1)
                {
                    AdbFieldIdent fieldIdent = (AdbFieldIdent)attributes[0];

                    Guid id = fieldIdent.Id;
                    if (ret.fields.ContainsKey(id))
                    {
                        throw new AdbException(thisType, "Key " + id.ToString() + " is used more than once");
                    }
                    AdbFieldAttribute fa = new AdbFieldAttribute
                    {
                        F = fi,
                        Attribute = fieldIdent
                    };
                    if (fieldIdent.Getter != null)
                    {
                        fa.GetterMethod = thisType.GetMethod(fieldIdent.Getter);
                        if (fa.GetterMethod == null)
                        {
                            throw new AdbException(thisType, "Getter method: " + fieldIdent.Getter + " for Field: " + fi.Name + " does not exist");
                        }
                    }
                    if (fieldIdent.Setter != null)
                    {
                        fa.SetterMethod = thisType.GetMethod(fieldIdent.Setter);
                        if (fa.SetterMethod == null)
                        {
                            throw new AdbException(thisType, "Setter method: " + fieldIdent.Setter + " for Field: " + fi.Name + " does not exist");
                        }
                    }
                    if (fieldIdent.OnSet != null)
                    {
                        fa.OnSetMethod = thisType.GetMethod(fieldIdent.OnSet);
                        if (fa.OnSetMethod == null)
                        {
                            throw new AdbException(thisType, "OnSet method: " + fieldIdent.OnSet + " for Field: " + fi.Name + " does not exist");
                        }
                    }
                    if (fieldIdent.DimensionVariable != null)
                    {
                        // The dimension field may be non-public, unlike the getter, setter, on-set
                        // and override members, which are looked up among public members only.
                        fa.DimensionVariable = thisType.GetField(fieldIdent.DimensionVariable, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fa.DimensionVariable == null)
                        {
                            throw new AdbException(thisType, "DimensionVaraible: " + fieldIdent.DimensionVariable + " for Field: " + fi.Name + " does not exist");
                        }
                    }

                    if (fieldIdent.ArrayOverride != null)
                    {
                        // There is no existence check here: an override field name that does not
                        // resolve leaves ArrayBase null.
                        var aovr = thisType.GetField(fieldIdent.ArrayOverride);
                        fa.ArrayBase = aovr;
                    }

                    // IOindex slots are handed out in GetFields order to plain or Nullable fields
                    // that are not AdbIOReal and have no ArrayOverride; other generic types, such
                    // as arrays, get -1. Example: fields int A, double? B, an AdbBaseArray C and
                    // an AdbIOReal D give A=0, B=1, C=-1, D=-1 and IOSwitchLength 2. Strings and
                    // record references are non-generic, so they take slots too.
                    if (fi.FieldType != typeof(AdbIOReal) && fieldIdent.ArrayOverride == null)
                    {
                        if (!fi.FieldType.IsGenericType || (fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>)))
                        {
                            fa.IOindex = ret.IOSwitchLength++;
                        }
                        else
                        {
                            fa.IOindex = -1;
                        }
                    }
                    else
                        fa.IOindex = -1;
                    // The same AdbFieldAttribute object goes into both the guid dictionary and the
                    // ordered list.
                    ret.fields.Add(id, fa);
                    ret.fieldList.Add(fa);
                }
            }
            foreach (MethodInfo mi in thisType.GetMethods())
            {
                object[] attributes = mi.GetCustomAttributes(typeof(AdbMethodIdent), false);
                if (attributes.Length == 1)
                {
                    AdbMethodIdent methodIdent = (AdbMethodIdent)attributes[0];
                    Guid id = methodIdent.Id;
                    if (ret.methods.ContainsKey(id))
                    {
                        throw new AdbException(thisType, "Key " + id.ToString() + " is used more than once");
                    }
                    ret.methods.Add(id, new AdbMethodAttribute(mi, methodIdent));
                }
            }
            return ret;
        }

        /// <summary>
        /// These virtual ...Old properties return the static empty tables unless a subclass
        /// overrides them; the lookups below read ClassInfo instead.
        /// </summary>
        protected virtual Dictionary<Guid, AdbFieldAttribute> GetFieldCacheOld
        {
            get { return _emptyFieldCache; }
        }

        protected virtual Dictionary<Guid, AdbMethodAttribute> GetMethodCacheOld
        {
            get { return _emptyMethodCache; }
        }

        protected virtual List<AdbFieldAttribute> GetFieldListOld
        {
            get { return _emptyFieldList; }
        }

        /// <summary>
        /// All three read ClassInfo, so they throw until Init has set it.
        /// </summary>
        protected Dictionary<Guid, AdbFieldAttribute> GetFieldCache { get { return ClassInfo.fields; } }
        protected Dictionary<Guid, AdbMethodAttribute> GetMethodCache { get { return ClassInfo.methods; } }
        protected List<AdbFieldAttribute> GetFieldList { get { return ClassInfo.fieldList; } }

        /// <summary>
        /// A null or non-string segment throws AdbException. A string that does not parse as a guid
        /// returns null, so the caller can fall back to a field-name lookup. Example: "Length"
        /// returns null, while a guid string returns the parsed guid.
        /// </summary>
        protected Guid? GetGuidId(object[] id, int currentIndex)
        {
            if (id[currentIndex] == null)
            {
                throw new AdbException(this, "Null variable id passed to AdbRecord");
            }
            Guid? ret;
            if (id[currentIndex].GetType() != typeof(string))
            {
                throw new AdbException(this, "Type \"" + id[currentIndex].GetType().Name + "\" passed to AdbRecord when Guid required");
            }
            Guid g;
            if (!Guid.TryParse((string)id[currentIndex], out g))
            {
                ret = null;
            }
            else
            {
                ret = g;
            }
            return ret;
        }

        /// <summary>
        /// Returns the raw field object for a field guid, without a descriptor; an unparseable guid
        /// or an unknown field gives null.
        /// </summary>
        public object GetActualArray(string guidString)
        {
            object ret = null;
            Guid g;
            if (Guid.TryParse(guidString, out g))
            {
                AdbFieldAttribute f = GetFieldAttribute(g);
                if (f != null)
                {
                    ret = f.F.GetValue(this);

                }
            }
            return ret;
        }

        /// <summary>
        /// Replaces a field's object only when the guid parses, the field exists and the new object
        /// is assignable to the field type; in every other case it does nothing and raises no
        /// error.
        /// </summary>
        public void SetActualArray(string guidString, object array)
        {
            Guid g;
            if (Guid.TryParse(guidString, out g))
            {
                AdbFieldAttribute f = GetFieldAttribute(g);
                if (f != null)
                {
                    if (f.F.FieldType.IsAssignableFrom(array.GetType()))
                    {
                        f.F.SetValue(this, array);
                    }
                }
            }
        }

        /// <summary>
        /// Dictionary lookup by field id; returns null when the class has no such field.
        /// </summary>
        protected AdbFieldAttribute GetFieldAttribute(Guid gid)
        {
            AdbFieldAttribute ret = null;
            GetFieldCache.TryGetValue(gid, out ret);
            return ret;
        }

        /// <summary>
        /// Output level for a field: 0 for unknown fields and for fields without an IO slot,
        /// otherwise the level last recorded by a setter or by Read.
        /// </summary>
        public int IsOutput(Guid guid)
        {
            AdbFieldAttribute af = GetFieldAttribute(guid);
            return IsOutput(af);
        }

        public int IsOutput(AdbFieldAttribute fa)
        {
            int ret = 0;
            if (fa != null && fa.IOindex > -1)
            {
                ret = _isOutput[fa.IOindex];
            }
            return ret;
        }

        protected AdbFieldAttribute GetFieldAttribute(string name)
        {
            AdbFieldAttribute ret = null;
            // linear time
            // part of path evaluation
            // the first part reference by unique variable guid is log time and is the principal path
            // the second path is for fill in and test and uses the linear time
            foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in GetFieldCache)
            {
                // The match is an ordinal, case-sensitive comparison against the reflected field
                // name, not the attribute id.
                if (kvp.Value.F.Name.Equals(name))
                {
                    ret = kvp.Value;
                    break;
                }
            }

            return ret;
        }

        protected AdbFieldAttribute GetFieldAttribute(object[] id, int currentIndex)
        {
            // log time
            // main path
            AdbFieldAttribute ret = null;
            Guid? guid = GetGuidId(id, currentIndex);
            if (guid != null)
            {
                ret = GetFieldAttribute((Guid)guid);
            }
            else
            {
                // linear time
                // part of path evaluation
                ret = GetFieldAttribute((string)id[currentIndex]);
            }
            return ret;
        }

        protected AdbMethodAttribute GetMethodAttribute(Guid gid)
        {
            AdbMethodAttribute ret = null;
            GetMethodCache.TryGetValue(gid, out ret);
            return ret;
        }

        /// <summary>
        /// Parses text only for types listed in _valtypes, always using the invariant culture for
        /// numbers; Boolean.Parse accepts "true" or "false" in any case. Array, reference and
        /// unlisted types return null, and malformed numbers or booleans make Parse throw. Example:
        /// (typeof(double), "1.5") gives 1.5 whatever the thread culture.
        /// </summary>
        public static object ConvertToObject(Type t, string value)
        {
            object o = null;

            AdbValueDescriptor.ValueType valtype;
            if (_valtypes.TryGetValue(t, out valtype))
            {
                switch (valtype)
                {
                    case AdbValueDescriptor.ValueType.Int:
                        o = Int32.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case AdbValueDescriptor.ValueType.Real:
                        o = Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case AdbValueDescriptor.ValueType.Bool:
                        o = Boolean.Parse(value);
                        break;
                    case AdbValueDescriptor.ValueType.String:
                        o = value;
                        break;
                    default:
                        break;
                }
            }
            return o;
        }

        /// <summary>
        /// Tries an exact match in _valtypes first. Otherwise, record subclasses are references,
        /// types built from AdbBaseArray&lt;,&gt; are arrays and AdbIOReal is IOReal. Any other
        /// type keeps the enum's default value from the failed TryGetValue.
        /// </summary>
        public static AdbValueDescriptor.ValueType GetVt(Type type)
        {
            AdbValueDescriptor.ValueType ret;
            if (!_valtypes.TryGetValue(type, out ret))
            {
                if (type.IsSubclassOf(typeof(AdbBaseRecord)))
                {
                    ret = AdbValueDescriptor.ValueType.Reference;
                }
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(AdbBaseArray<,>))
                {
                    ret = AdbValueDescriptor.ValueType.Array;
                }
                else if (type.Equals(typeof(AdbIOReal)))
                {
                    ret = AdbValueDescriptor.ValueType.IOReal;
                }
            }
            return ret;
        }
        // log time
        // same path
        protected IAdbBaseObject GetValueObject(Guid gid, bool create)
        {
            // Resolves a field by id and wraps it through GetValueObjectBase; an unknown id gives
            // null, which callers treat as no such field.
            IAdbBaseObject ret = null;
            AdbFieldAttribute fattr = GetFieldAttribute(gid);
            if (fattr != null)
            {
                AdbValueDescriptor.ValueType vtype = GetVt(fattr.F.FieldType);
                ret = GetValueObjectBase(fattr, vtype, create);
            }
            return ret;
        }

        /// <summary>
        /// Turns a field into the object that path operations act on. AdbIOReal fields return the
        /// stored object, created on demand only when create is set. Array fields return the
        /// override field's object when ArrayBase is set; otherwise they return a descriptor around
        /// the array, which the Create extension builds when it is missing and create is set. Any
        /// other field gets a fresh descriptor on every call, whatever create says, so scalar
        /// fields never come back null.
        /// </summary>
        protected IAdbBaseObject GetValueObjectBase(AdbFieldAttribute fa, AdbValueDescriptor.ValueType vtype, bool create, Object[] id = null, int currentindex = 0)
        {
            IAdbBaseObject ret = null;
            if (vtype == AdbValueDescriptor.ValueType.IOReal)
            {
                object o = fa.F.GetValue(this);
                if (o == null && create)
                {
                    o = new AdbIOReal();
                    fa.F.SetValue(this, o);
                }
                ret = o as IAdbBaseObject;
            }
            else if (vtype == AdbValueDescriptor.ValueType.Array)
            {
                if (fa.ArrayBase != null)
                {
                    ret = (IAdbBaseObject)fa.ArrayBase.GetValue(this);
                }
                else
                {
                    object o = fa.F.GetValue(this);
                    if (o == null && create)
                    {
                        o = fa.F.FieldType.Create(this);
                        fa.F.SetValue(this, o);
                    }
                    ret = new AdbValueDescriptor(this) { Top = Top, ArrayObject = (IAdbBaseObject)o, VType = vtype, Af = fa };
                }
            }
            else
            {
                // setValue writes the field, stamps a new change number and records
                // Top.IsReadingOutput as the field's output level. restoreValue only writes the
                // field, so restoring leaves change numbers and output levels untouched.
                AdbValueDescriptor vd = new AdbValueDescriptor(this)
                {
                    Top = Top,
                    VType = vtype,
                    setValue = (o) =>
                    {
                        fa.F.SetValue(this, o);
                        SetNewChange();
                        if (fa.IOindex >= 0)
                        {
                            _isOutput[fa.IOindex] = Top.IsReadingOutput;
                        }
                    },

                    restoreValue = (o) =>
                    {
                        fa.F.SetValue(this, o);
                    },

                    getValue = () => { return fa.F.GetValue(this); },
                    onSetValue = null,
                    Af = fa
                };
                ret = vd;
                // A getter or setter method replaces direct field access entirely. When only one
                // of them is declared, the other delegate is null, and the setter-method path does
                // not stamp a change number or output level. Example: a field with only a Getter
                // gets a read delegate that calls that method, and setValue is null.
                if (fa.SetterMethod != null || fa.GetterMethod != null)
                {
                    if (fa.GetterMethod != null)
                    {
                        vd.getValue = () => { return fa.GetterMethod.Invoke(this, null); };
                    }
                    else
                    {
                        vd.getValue = null;
                    }

                    if (fa.SetterMethod != null)
                    {
                        vd.setValue = (o) => { fa.SetterMethod.Invoke(this, new object[] { o }); };
                    }
                    else
                    {
                        vd.setValue = null;
                    }
                }
                // Attached here for the descriptor to call; this class does not invoke it itself.
                if (fa.OnSetMethod != null)
                {
                    vd.onSetValue = () => { fa.OnSetMethod.Invoke(this, null); };
                }
            }
            return ret;
        }

        // logtime
        // main path
        protected IAdbBaseObject GetValueObject(object[] id, int currentIndex, bool create)
        {

            // Works like the guid overload, but the segment may be a guid string or a field name,
            // and the path and index are passed on to GetValueObjectBase.
            IAdbBaseObject ret = null;

            AdbFieldAttribute fattr = GetFieldAttribute(id, currentIndex);

            if (fattr != null)
            {
                AdbValueDescriptor.ValueType vtype = GetVt(fattr.F.FieldType);
                ret = GetValueObjectBase(fattr, vtype, create, id, currentIndex);
            }
            return ret;
        }

        /// <summary>
        /// Produces the text form used by Write. IAdbBaseObject values defer to their OutputString,
        /// which for records is the guid cache index. Int32 and Double use the invariant culture,
        /// Boolean becomes "true" or "false", and anything else goes through AdbTop.CleanForXML.
        /// Example: 2.5 gives "2.5" even under a comma-decimal culture, and null gives null.
        /// </summary>
        public static string ObjectToString(object o, AdbGuidCache guidCache)
        {
            string ret = null;
            if (o != null)
            {
                IAdbBaseObject baseObject = o as IAdbBaseObject;
                if (baseObject != null)
                {
                    ret = baseObject.OutputString(guidCache);
                }
                else
                {
                    if (o is Int32)
                    {
                        ret = ((Int32)o).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (o is Double)
                    {
                        ret = ((Double)o).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (o is Boolean)
                    {
                        ret = ((Boolean)o).ToString().ToLower();
                    }
                    else
                    {
                        ret = AdbTop.CleanForXML(o.ToString());
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Registers a cache index for every field that has neither a getter nor a setter, the same
        /// filter Write uses to choose which fields to emit.
        /// </summary>
        public virtual void AddFieldsToGuidCache(AdbGuidCache guidCache)
        {
            foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in GetFieldCache)
            {
                if (kvp.Value.Attribute.Getter == null && kvp.Value.Attribute.Setter == null)
                {
                    guidCache.GetIndexForGuid(kvp.Key);
                }
            }
        }

        /// <summary>
        /// Emits this record's fields as XML fragments; dead records write nothing. A nonzero
        /// CreatedForOutput adds an O marker first, and each stored field with non-empty text
        /// becomes a Value or Array element keyed by its guid cache index. Unknown fields kept from
        /// Read are appended last. The optional readable stream gets the same values keyed by field
        /// name instead of index.
        /// </summary>
        public virtual void Write(StreamWriter sw, AdbGuidCache guidCache, StreamWriter swreadable)
        {
            if (Dead)
            {
                return;
            }

            Dictionary<Guid, AdbFieldAttribute> CurrentCache = GetFieldCache;
            if (CreatedForOutput != 0)
            {
                sw.Write("<O m=\"" + CreatedForOutput + "\"/>");
                if (swreadable != null)
                {
                    swreadable.Write("<Output m=\"" + CreatedForOutput + "\"/>");
                }
            }

            foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in CurrentCache)
            {
                // Only fields stored directly are persisted; fields reached through a getter or
                // setter method are skipped.
                if (kvp.Value.Attribute.Getter == null && kvp.Value.Attribute.Setter == null)
                {
                    Type t = kvp.Value.F.FieldType;
                    object o1 = kvp.Value.F.GetValue(this);
                    string s = AdbBaseRecord.ObjectToString(o1, guidCache);
                    // isguid marks a value whose text is another object's guid index rather than
                    // literal data; arrays are excluded even though they are also IAdbBaseObject.
                    bool isGuid = false;
                    if (o1 is IAdbBaseObject)
                    {
                        if (!(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AdbBaseArray<,>)))
                        {
                            isGuid = true;
                        }
                    }


                    if (tracePersist.Should && tracePersist.traceGuid.Equals(kvp.Key))
                    {
                        int io = 0;
                        if (kvp.Value.IOindex >= 0)
                        {
                            io = _isOutput[kvp.Value.IOindex];
                        }

                        string sout = "";
                        if (s != null)
                        {
                            // The trace shows at most the first 16 characters of the value.
                            sout = s.Substring(0, Math.Min(s.Length, 16));
                        }

                        DebugLog.WriteDebug(" Write Variable:  Value = " + sout + " Output " + io);
                    }

                    // Null or empty text skips the field entirely. Because Read starts with Clear,
                    // a string field holding "" comes back as null after a write and a read.
                    if (!string.IsNullOrEmpty(s))
                    {
                        XmlElement e;
                        string elementName = "Value";
                        if (t.Equals(typeof(AdbIOReal)))
                        {
                            // AdbIOReal and array text is written unescaped, exactly as the
                            // object's own OutputString produced it, and these branches use
                            // ExistingIndexForGuid rather than GetIndexForGuid.
                            int guidint = guidCache.ExistingIndexForGuid(kvp.Key);
                            sw.Write("<{0} guid=\"{1}\">", elementName, guidint);
                            sw.Write(s);
                            sw.Write("</{0}>", elementName);
                        }
                        else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AdbBaseArray<,>))
                        {
                            Type[] array_type = kvp.Value.F.FieldType.GetGenericArguments();
                            elementName = "Array";
                            int guidint = guidCache.ExistingIndexForGuid(kvp.Key);
                            sw.Write("<{0} guid=\"{1}\"", elementName, guidint);
                            // idguid is written when the array's first type argument is a record
                            // subclass not named AdbNoId, and valguid when the second type
                            // argument is a record subclass.
                            if (!array_type[0].Name.Equals(typeof(AdbNoId).Name) && array_type[0].IsSubclassOf(typeof(AdbBaseRecord)))
                            {
                                sw.Write(" idguid=\"1\"");
                            }
                            if (array_type[1].IsSubclassOf(typeof(AdbBaseRecord)))
                            {
                                sw.Write(" valguid=\"1\"");
                            }
                            sw.Write(">");
                            sw.Write(s);
                            sw.Write("</{0}>", elementName);
                        }
                        else
                        {
                            // Building an XmlElement gives XML escaping of the text. Example: an
                            // int field with cache index 3, value 5 and output level 1 is written
                            // as <Value guid="3" o="1">5</Value>, and level 0 omits the o
                            // attribute.
                            e = xmlContainer.CreateElement(elementName);
                            int guidint = guidCache.GetIndexForGuid(kvp.Key);
                            e.SetAttribute("guid", guidint.ToString());
                            if (isGuid)
                            {
                                e.SetAttribute("isguid", "1");
                            }

                            if (kvp.Value.IOindex >= 0)
                            {
                                if (_isOutput[kvp.Value.IOindex] != 0)
                                {
                                    e.SetAttribute("o", _isOutput[kvp.Value.IOindex].ToString());
                                }
                            }
                            e.InnerText = s;
                            sw.Write(e.OuterXml);
                        }

                        if (swreadable != null)
                        {
                            swreadable.Write("<{0} name=\"{1}\"", elementName, kvp.Value.F.Name);
                            if (kvp.Value.IOindex >= 0)
                            {
                                if (_isOutput[kvp.Value.IOindex] != 0)
                                {
                                    swreadable.Write(" o=\"" + _isOutput[kvp.Value.IOindex].ToString() + "\">");
                                }
                                else
                                {
                                    swreadable.Write(">");
                                }
                            }
                            else
                            {
                                swreadable.Write(">");
                            }
                            swreadable.Write(s);
                            swreadable.Write("</{0}>", elementName);
                        }
                    }
                }
            }
            // Each stored unknown fragment is re-read and passed through AdbUnknownUtility with
            // false, whereas Read captured it with true.
            foreach (var xmlstr in UnknownScalarFields)
            {
                XmlReader reader = XmlReader.Create(new System.IO.StringReader(xmlstr));
                reader.Read();
                string unknownwrite = AdbUnknownUtility.ParseScalarVariable(reader, guidCache, false);
                sw.Write(unknownwrite);
            }
            foreach (var xmlstr in UnknownArrayFields)
            {
                XmlReader reader = XmlReader.Create(new System.IO.StringReader(xmlstr));
                reader.Read();
                string unknownwrite = AdbUnknownUtility.ParseArrayVariable(reader, guidCache, false);
                sw.Write(unknownwrite);
            }

        }

        /// <summary>
        /// Replaces this record's content from the reader, up to the closing Record element.
        /// CreatedForOutput, field values and unknown fields are reset first, so anything absent
        /// from the stream ends up cleared. Value elements for known fields are set through
        /// descriptors, with Top.IsReadingOutput temporarily switched to the element's o level.
        /// </summary>
        public virtual void Read(XmlReader reader, AdbGuidCache guidCache, long changeNumber = -1)
        {
            CreatedForOutput = 0;
            // Saved before any setter runs, because each descriptor set advances
            // Top.NextChangeNumber while reading.
            long lastChangeNumber = Top.NextChangeNumber;
            Clear();
            UnknownScalarFields.Clear();
            UnknownArrayFields.Clear();
            while (reader.Read())
            {
                if (
                     reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("Record")
                   )
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    string name = reader.Name;
                    switch (name)
                    {
                        // create for output attribute for the top level record.
                        case "O":
                            {
                                string outputString = reader.GetAttribute("m");
                                if (!string.IsNullOrWhiteSpace(outputString))
                                {
                                    int outputValue;
                                    if (Int32.TryParse(outputString, out outputValue))
                                    {
                                        CreatedForOutput = outputValue;
                                        continue;
                                    }
                                }
                                // if either null string or not a number, then set m = 2
                                {
                                    CreatedForOutput = 2;
                                    continue;
                                }
                            }

                        case "Value":
                            {
                                // reader["guid"] is the cache index that Write wrote; a missing or
                                // non-numeric attribute makes Int32.Parse throw.
                                Guid gid = guidCache.GetGuidForIndex(Int32.Parse(reader["guid"]));
                                string value = reader.Value;
                                string outputString = reader["o"];
                                IAdbBaseObject valueObject = null;

                                int oldOutput = Top.IsReadingOutput;
                                AdbFieldAttribute fattr = GetFieldAttribute(gid);
                                if (fattr != null)
                                {
                                    AdbValueDescriptor.ValueType vtype = GetVt(fattr.F.FieldType);
                                    valueObject = GetValueObjectBase(fattr, vtype, true);
                                }
                                else
                                {
                                    // A guid with no field here is recorded on the top, and its
                                    // whole element is kept as text so Write can emit it again.
                                    Top.UnknownFieldGuids.Add(gid);
                                    string unknownvalue = AdbUnknownUtility.ParseScalarVariable(reader, guidCache, true);
                                    UnknownScalarFields.Add(unknownvalue);
                                }
                                if (valueObject != null)
                                {
                                    // The output level for this value is the o attribute when it
                                    // parses, 2 when it is present but not a number, and 0 when it
                                    // is absent. Example: o="1" reads as 1, o="x" as 2, and no
                                    // attribute as 0.
                                    if (!string.IsNullOrWhiteSpace(outputString))
                                    {
                                        int localOutput;
                                        if (Int32.TryParse(outputString, out localOutput))
                                        {
                                            Top.IsReadingOutput = localOutput;
                                        }
                                        else
                                        {
                                            // parsing failure
                                            Top.IsReadingOutput = 2;
                                        }
                                    }
                                    else
                                    {
                                        Top.IsReadingOutput = 0;

                                    }

                                    if (tracePersist.Should && tracePersist.traceGuid.Equals(gid))
                                    {
                                        DebugLog.WriteDebug(" Read Variable:  Value = " + value + " Output " + Top.IsReadingOutput);
                                    }

                                    valueObject.SetValue(reader, guidCache);
                                }
                                // Assigned again here so the slot is right even when the field's
                                // descriptor uses a setter method, which does not record the level
                                // itself.
                                if (fattr != null && fattr.IOindex > -1)
                                {
                                    _isOutput[fattr.IOindex] = Top.IsReadingOutput;
                                }
                                // Restores the caller's level, so one element's o attribute does
                                // not carry over to the next.
                                Top.IsReadingOutput = oldOutput;
                            }
                            break;

                        case "Array":
                            {
                                Guid gid = guidCache.GetGuidForIndex(Int32.Parse(reader["guid"]));
                                // Array elements go through GetValueObject with create set, so a
                                // missing array is built before its contents are read.
                                IAdbBaseObject valueObject = GetValueObject(gid, true);
                                if (valueObject != null)
                                {
                                    valueObject.SetValue(reader, guidCache);
                                }
                                else
                                {
                                    Top.UnknownFieldGuids.Add(gid);
                                    string unknownvalue = AdbUnknownUtility.ParseArrayVariable(reader, guidCache, true);
                                    UnknownArrayFields.Add(unknownvalue);
                                }
                            }
                            break;
                        default:
                            break;
                    }

                }
            }
            // When a change number is supplied, the record takes it. The top counter ends at the
            // larger of its value before reading and changeNumber + 1, which discards any
            // increments made while reading. Example: a counter of 10 before reading and
            // changeNumber 15 give 16; changeNumber 4 gives 10.
            if (changeNumber != -1)
            {
                LastChangeNumber = changeNumber;
                Top.NextChangeNumber = Math.Max(lastChangeNumber, changeNumber + 1);
            }
        }

        /// <summary>
        /// Walks a path. An index equal to the path length returns this record. Otherwise the
        /// segment is resolved without creating anything, and the rest of the path goes to the
        /// resolved object at the next index. Dead records and unknown segments give null.
        /// </summary>
        public object Value(object[] id, int currentIndex)
        {
            object ret = null;
            if (!Dead)
            {
                if (currentIndex == id.Length)
                {
                    ret = this;
                }
                else
                {
                    ret = GetValueObject(id, currentIndex, false);
                    IAdbBaseObject record = ret as IAdbBaseObject;
                    if (record != null)
                    {
                        ret = record.Value(id, currentIndex + 1);
                    }
                    else
                    {
                        ret = null;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Works like SetValue but through the restore path, which for scalar fields writes without
        /// a new change number or output level; missing IOReal and array objects are created along
        /// the way.
        /// </summary>
        public void RestoreValue(object[] id, int currentIndex, object newValue)
        {
            if (!Dead)
            {
                IAdbBaseObject o = GetValueObject(id, currentIndex, true);
                if (o != null)
                {
                    o.RestoreValue(id, currentIndex + 1, newValue);
                }
            }
        }

        /// <summary>
        /// Creates missing IOReal and array objects along the way, then lets the resolved object
        /// apply the rest of the path and the value.
        /// </summary>
        public void SetValue(object[] id, int currentIndex, object newValue)
        {
            if (!Dead)
            {
                IAdbBaseObject o = GetValueObject(id, currentIndex, true);
                if (o != null)
                {
                    o.SetValue(id, currentIndex + 1, newValue);
                }
            }
        }

        /// <summary>
        /// Empty; record content is loaded through Read, not through this per-value entry point.
        /// </summary>
        public void SetValue(XmlReader reader, AdbGuidCache guidCache)
        {
        }

        /// <summary>
        /// Reads one field by guid string and reports units as text. Units come from the integer in
        /// the field's DimensionVariable when it has one, otherwise from the attribute's
        /// PhysicalType as an integer when that is nonzero. A dimension value that is not a boxed
        /// int leaves units null, because the cast failure is caught. Guid.Parse throws on a
        /// malformed guid, and an unknown field returns null.
        /// </summary>
        public object ScalarValue(string guid, out string units)
        {
            units = null;
            object ret = null;
            if (!Dead)
            {
                IAdbBaseObject o = GetValueObject(Guid.Parse(guid), false);
                if (o != null)
                {
                    ret = o.Value(new object[] { }, 0);
                    AdbFieldAttribute attr = GetFieldAttribute(Guid.Parse(guid));
                    if (attr != null)
                    {
                        if (attr.DimensionVariable != null)
                        {
                            object dim = attr.DimensionVariable.GetValue(this);
                            if (dim != null)
                            {
                                try
                                {
                                    int values = (int)dim;

                                    units = values.ToString();
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            int values = (int)attr.Attribute.PhysicalType;
                            if (values != 0)
                            {
                                units = values.ToString();
                            }
                        }
                    }

                }
            }

            return ret;
        }

        /// <summary>
        /// Casts the scalar value to IAdbRecord; a value that is not a record throws
        /// InvalidCastException.
        /// </summary>
        public IAdbRecord ScalarReference(string guid)
        {
            string units;
            IAdbRecord refe = (IAdbRecord)this.ScalarValue(guid, out units);
            return refe;
        }

        /// <summary>
        /// Sets one field by guid string only when the value changes, then notifies the top and
        /// marks the record dirty. An old value of -32767, 1.0e38 or "-32767" always counts as a
        /// change. A new value equal to one of those is replaced according to the field type:
        /// 99999999 for Int32, 1.0e38 for Double and null otherwise, and no change notification is
        /// sent.
        /// </summary>
        public void SetScalarValue(string guid, object newValue)
        {
            if (!Dead)
            {
                IAdbBaseObject adbObj = GetValueObject(Guid.Parse(guid), true);
                if (adbObj != null)
                {
                    object oldValue = adbObj.Value(new object[] { }, 0);
                    if (newValue != null)
                    {
                        // Equals also compares the boxed types: a double -32767.0 does not equal
                        // the int -32767, so only those exact types take the special branch.
                        // Example: setting the int -32767 on an int? field stores null, because
                        // the field type is Nullable<int>, not Int32.
                        if (!newValue.Equals(oldValue) || (oldValue != null && (oldValue.Equals(-32767) || oldValue.Equals(1.0e38) || oldValue.Equals("-32767"))))
                        {
                            var fld = ClassInfo.fields[new Guid(guid)];
                            if(newValue.Equals(-32767) || newValue.Equals(1.0e38) || newValue.Equals("-32767"))
                            {
                                if (fld.F.FieldType == typeof(System.Int32))
                                {
                                    adbObj.SetValue(new object[] { }, 0, 99999999);
                                }
                                else if (fld.F.FieldType == typeof(System.Double))
                                {
                                    adbObj.SetValue(new object[] { }, 0, 1.0e38);
                                }
                                else
                                {
                                    adbObj.SetValue(new object[] { }, 0, null);
                                }
                            }
                            else
                            {
                                adbObj.SetValue(new object[] { }, 0, newValue);
                                Top.NotifyOnValueChange(this, guid, newValue, oldValue);
                            }

                            
                            Dirty = true;

                        }
                    }
                    else
                    {
                        // A null new value matters only when something is stored; then the field
                        // is cleared, the top is notified and the record is marked dirty.
                        if (oldValue != null)
                        {
                            adbObj.SetValue(new object[] { }, 0, null);
                            Top.NotifyOnValueChange(this, guid, newValue, oldValue);
                            Dirty = true;
                        }
                    }
                }
            }

            // Runs even when the record is dead or nothing changed. CreatedForOutput only moves
            // down toward the top's current level, never up: for example, 2 while reading at level
            // 0 becomes 0.
            if (Top.IsReadingOutput < CreatedForOutput)
            {
                CreatedForOutput = Top.IsReadingOutput;
            }

        }

        /// <summary>
        /// Dispatches a method path. The last segment is either the delete id, which runs CleanUp
        /// and then DeleteMe, or a method id invoked by reflection on this record with the
        /// arguments. Earlier segments resolve a field, creating it if missing, and forward the
        /// call. When the second path segment is an array operation id, the matching Top
        /// notifications are raised around the call, with id[0] as the array's guid text.
        /// </summary>
        public object ExecuteMethod(object[] id, int currentIndex, object[] arguments)
        {
            object ret = null;
            if (!Dead)
            {
                // When currentIndex is at the last segment, the method belongs to this record
                // rather than to a field.
                if (currentIndex == id.Length - 1)
                {
                    if (String.Compare((string)id[currentIndex], "29F5B8E6-0D25-438A-A737-25C677293C63", true) == 0)
                    {
                        CleanUp();
                        DeleteMe();
                    }
                    else
                    {
                        ret = GetMethodAttribute(Guid.Parse((String)id[currentIndex])).M.Invoke(this, arguments);
                    }
                }
                else
                {
                    IAdbBaseObject valueObject = GetValueObject(id, currentIndex, true);
                    if (valueObject != null)
                    {

                        // notification of removeAt before the method is invoked
                        if (id.Length > 1 && id[1] != null)
                        {
                            string id2 = id[1].ToString();
                            if (id2 == "5A53BDD0-CC7F-4F07-9E52-C0E5B824F254")
                            {
                                object oiid = valueObject.ExecuteMethod(new object[] { "78ED98C2-1AE5-4AD1-821F-DF074C713721" }, 0, arguments);
                                Top.NotifyOnArrayRemoveAt(this, id[0].ToString(), arguments.Length == 0 ? (int?)null : arguments[0] as int?, oiid);
                            }
                            else if (id2 == "962455EA-E7D3-4C3B-BD9A-497E10F32B9B")
                            {
                                object oiid = valueObject.ExecuteMethod(new object[] { "C1629C0C-6140-4BDB-90A0-EA287548449E" }, 0, arguments);
                                if (oiid != null)
                                {
                                    Top.NotifyOnArrayRemoveAt(this, id[0].ToString(), oiid as int?, arguments.Length == 0 ? null : arguments[0]);
                                }

                            }
                        }

                        // Runs the array method itself; its return value is both the caller's
                        // result and, for the ArraySetValueAt id, the index passed to the
                        // notification.
                        ret = valueObject.ExecuteMethod(id, currentIndex + 1, arguments);

                        // before/after? - not important, just knowing that something happened.
                        if (id.Length > 1 && id[1] != null)
                        {
                            string id2 = id[1].ToString();
                            if (id2 == "3F9CB685-35D7-4328-B775-09BD12A7A1AE")
                            {
                                Top.NotifyOnArrayAppend(this, id[0].ToString(), arguments.Length == 0 ? null : arguments[0],
                                    arguments.Length > 1 ? arguments[1] : null);
                            }
                            else if (id2 == "4DF04B57-CA54-445D-8FE7-9F319C73E31C")
                            {
                                Top.NotifyOnArrayInsertBefore(this, id[0].ToString(), arguments.Length == 0 ? (int?)null : arguments[0] as int?,
                                    arguments.Length > 1 ? arguments[1] : null, arguments.Length > 2 ? arguments[2] : null);
                            }
                            else if (id2 == "FC5F6558-D1F8-458A-86C2-FA080C7F1A31")
                            {
                                // same id on setValue - no notification is required
                                // test to see if the set and the get index are different
                                // notify if different
                                if (ret != null)
                                {
                                    Top.NotifyOnArraySetValueAt(this, id[0].ToString(),
                                        ret as int?,
                                        arguments.Length > 1 ? arguments[1] : null);
                                }
                            }
                            else if (id2 == "37235A64-DD35-4CA8-A865-70002E63BE8C")
                            {
                                Top.NotifyOnArraySetValueAt(this, id[0].ToString(), arguments.Length == 0 ? (int?)null : arguments[0] as int?,
                                    arguments.Length > 1 ? arguments[1] : null);
                            }
                            else if (id2 == "2A6D03B5-F50E-415D-AE3A-8A9CC67EBD79")
                            {
                                Top.NotifyOnArraySetId(this, id[0].ToString(), arguments.Length == 0 ? (int?)null : arguments[0] as int?,
                                    arguments.Length > 1 ? arguments[1] : null);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Resolves the type by name with Type.GetType and builds it through the Create extension,
        /// with this record as the argument.
        /// </summary>
        protected object CreateObjectOfType(string type)
        {
            object ret = Type.GetType(type).Create(this);
            return ret;
        }

        public object Value(object[] path)
        {
            return Value(path, 0);
        }

        /// <summary>
        /// Casts the path's value to IAdbRecord; a value that is not a record throws
        /// InvalidCastException.
        /// </summary>
        public IAdbRecord Reference(object[] path)
        {
            return (IAdbRecord)Value(path);
        }

        /// <summary>
        /// After applying the path, lowers CreatedForOutput to the top's reading level when that
        /// level is smaller, as SetScalarValue does.
        /// </summary>
        public void SetValue(object[] path, object newValue)
        {
            SetValue(path, 0, newValue);
            if (Top.IsReadingOutput < CreatedForOutput)
            {
                CreatedForOutput = Top.IsReadingOutput;
            }
        }
        public object Execute(string guid, object[] arguments)
        {
            return ExecutePath(new object[] { guid }, arguments);
        }

        public object ExecutePath(object[] path, object[] arguments)
        {
            return ExecuteMethod(path, 0, arguments);
        }

        public string RecordGuid()
        {
            return _myGuid.ToString();
        }

        /// <summary>
        /// A record is written as its guid cache index. Dead records give null, so Write drops
        /// fields that reference them.
        /// </summary>
        public string OutputString(AdbGuidCache guidCache)
        {
            string ret = null;
            if (!Dead)
            {
                int guid = guidCache.GetIndexForGuid(_myGuid);
                ret = guid.ToString();
            }
            return ret;
        }

        /// <summary>
        /// The Array... wrappers turn a named operation into a two-segment path, the array field
        /// guid followed by the operation id, so ExecuteMethod also raises the matching array
        /// notification.
        /// </summary>
        public void ArraySetValueAt(string arrayGuid, object id, object value)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "FC5F6558-D1F8-458A-86C2-FA080C7F1A31" },
                0, new object[] { id, value });
        }
        public void ArraySetValueAtLocation(string arrayGuid, int index, object value)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "37235A64-DD35-4CA8-A865-70002E63BE8C" },
                0, new object[] { index, value });
        }
        public void ArraySetID(string arrayGuid, int index, object id)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "2A6D03B5-F50E-415D-AE3A-8A9CC67EBD79" }, 0,
                new object[] { index, id });
        }
        /// <summary>
        /// Unboxes the array's answer to int, so a null or non-int result throws.
        /// </summary>
        public int ArrayFindID(string arrayGuid, object id)
        {
            int ret = (int)this.ExecuteMethod(new object[] { arrayGuid, "C1629C0C-6140-4BDB-90A0-EA287548449E" }, 0,
                new object[] { id });
            return ret;
        }

        public void ArrayAppend(string arrayGuid, object id, object value)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "3F9CB685-35D7-4328-B775-09BD12A7A1AE" }, 0, new object[] { id, value });
        }

        public void ArrayRemoveAtLocation(string arrayGuid, int index)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "5A53BDD0-CC7F-4F07-9E52-C0E5B824F254" }, 0, new object[] { index });
        }

        public void ArrayRemoveAt(string arrayGuid, object id)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "962455EA-E7D3-4C3B-BD9A-497E10F32B9B" }, 0, new object[] { id });
        }

        public void ArrayClear(string arrayGuid, bool deleteRecords)
        {
            this.ExecuteMethod(new object[] { arrayGuid, "BBE3897E-F50A-4331-BAD3-C1137E7AA813" }, 0, new object[] { deleteRecords });
        }

        /// <summary>
        /// Marks the record dead, notifies the top and removes its guid from RecordMap with the
        /// given change number; field values are not cleared.
        /// </summary>
        public void DeleteMe(long changeNumber = -1)
        {
            Dead = true;
            Top.NotifyOnRecordDelete(this);
            Top.RecordMap.Remove(this.MyGuid, changeNumber);
        }

        /// <summary>
        /// Purges output-created records reachable from here, children first. Each field's value
        /// object is visited without creating anything. Then this record deletes itself through the
        /// delete id when CreatedForOutput shares a bit with mask and ExemptFromThisPurge is false.
        /// Reachable serves as the visited mark and is not reset here, so cycles stop and a repeat
        /// call returns false until Reachable is set back to false. Example: CreatedForOutput 2
        /// with mask 3 deletes; with mask 1 the record survives.
        /// </summary>
        public virtual bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING)
        {
            bool ret = false;

            if (!Reachable)
            {
                Reachable = true;
                foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in GetFieldCache)
                {
                    AdbFieldAttribute af = kvp.Value;
                    AdbValueDescriptor.ValueType valtype = GetVt(af.F.FieldType);
                    IAdbBaseObject record = GetValueObjectBase(af, valtype, false);
                    if (record != null)
                    {
                        record.DeleteAllOutput(mask);
                    }
                }

                if ((CreatedForOutput & mask) != 0 && !ExemptFromThisPurge)
                {
                    ret = true;
                    this.ExecuteMethod(new object[] { "29F5B8E6-0D25-438A-A737-25C677293C63" }, 0, null);
                }
            }
            return ret;

        }

        /// <summary>
        /// Marks everything reachable from here by setting Reachable. The mark is set before the
        /// dead check, so a dead record is marked but its fields are not followed. Only directly
        /// stored fields holding an IAdbBaseObject are followed, and an already marked record
        /// returns at once, which stops cycles.
        /// </summary>
        public virtual void Traverse()
        {
            if (Reachable)
            {
                return;
            }
            Reachable = true;
            if (Dead)
            {
                return;
            }

            foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in GetFieldCache)
            {
                if (kvp.Value.Attribute.Getter == null && kvp.Value.Attribute.Setter == null)
                {
                    Type t = kvp.Value.F.FieldType;
                    object o1 = kvp.Value.F.GetValue(this);
                    IAdbBaseObject record = o1 as IAdbBaseObject;
                    if (record != null)
                    {
                        record.Traverse();
                    }
                }
            }
        }
        /// <summary>
        /// Sets nullable, record-reference and string fields to null, and clears arrays through the
        /// same method id that ArrayClear sends, with null arguments. Plain int, double and bool
        /// fields and AdbIOReal fields keep their values. Dead records are left as they are.
        /// </summary>
        public virtual void Clear()
        {
            if (Dead)
            {
                return;
            }
            foreach (KeyValuePair<Guid, AdbFieldAttribute> kvp in GetFieldCache)
            {
                Type t = kvp.Value.F.FieldType;
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    kvp.Value.F.SetValue(this, null);
                }
                else if (t.IsSubclassOf(typeof(AdbBaseRecord)))
                {
                    kvp.Value.F.SetValue(this, null);
                }
                else if (t == typeof(string) || t == typeof(String))
                {
                    kvp.Value.F.SetValue(this, null);
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AdbBaseArray<,>))
                {
                    IAdbBaseObject array = kvp.Value.F.GetValue(this) as IAdbBaseObject;
                    if (array != null)
                    {
                        array.ExecuteMethod(new object[] { "BBE3897E-F50A-4331-BAD3-C1137E7AA813" }, 0, null);
                    }
                }
            }
        }

        public virtual void CleanUp()
        {

        }

        /// <summary>
        /// Subclasses return false to keep their instances out of the record maps and out of the
        /// change numbering done in the constructors, Init and registerInRecordMap.
        /// </summary>
        public virtual bool ShouldBeInRecordMap
        {
            get { return true; }
        }

        public virtual bool ExemptFromBlockStreamPurge
        {
            get { return false; }
        }

        /// <summary>
        /// Reuses an existing map entry for this guid, pointing it at this instance and marking it
        /// current. Otherwise it creates one entry and stores it in both the top's RecordMap and
        /// the class's classRecordMap.
        /// </summary>
        void registerInRecordMap()
        {
            if (ShouldBeInRecordMap)
            {
                AdbRecordRef thisRef;
                if (_top.RecordMap.TryGetValue(_myGuid, out thisRef))
                {
                    thisRef.Current = true;
                    thisRef.Record = this;
                }
                else
                {
                    AdbClassInfo ci = _top.RecordsClassTable(this);

                    thisRef = new AdbRecordRef(this);
                    _top.RecordMap[_myGuid] = thisRef;
                    ci.classRecordMap[_myGuid] = thisRef;
                }
            }
        }

        public IArgumentData GetArgs(XElement argElem)
        {
            return GetArgs(argElem, false);
        }

        /// <summary>
        /// Packs field values into argument data for the Arg children of argElem. With no Arg
        /// children, the whole record is wrapped as object data. Otherwise each Arg's path names a
        /// field, found by a linear name lookup, and its datatype picks the wrapper; the result is
        /// an array whose slot order and ids follow the Arg elements. includeNullData selects the
        /// OrDefault wrappers with an empty-string default, and then turns an unrecognised datatype
        /// into empty string data.
        /// </summary>
        public IArgumentData GetArgs(XElement argElem, bool includeNullData)
        {
            IArgumentData argData = null;

            IEnumerable<XElement> args = argElem.Elements("Arg");
            if (args.Count() == 0)
            {
                argData = new ArgumentObjectData(this);
            }
            else
            {
                ArgumentArrayData aad = new ArgumentArrayData(args.Count());
                int ix = 0;
                foreach (XElement dataArg in args)
                {
                    string path = dataArg.Attribute("path").Value;
                    string dataType = dataArg.Attribute("datatype").Value;

                    IArgumentData datum = null;
                    object scalarValue = null;
                    // The value comes from the override array field first, then from the getter
                    // method, then from the field itself.
                    AdbFieldAttribute afa = GetFieldAttribute(path);
                    if (afa.ArrayBase != null)
                    {
                        scalarValue = (IAdbBaseObject)afa.ArrayBase.GetValue(this);
                    }
                    else if (afa.GetterMethod != null)
                    {

                        scalarValue = afa.GetterMethod.Invoke(this, null);
                    }
                    else
                    {
                        scalarValue = afa.F.GetValue(this);
                    }
                    switch (dataType)
                    {
                        case "double":
                        case "Double":
                            if (includeNullData)
                            {
                                datum = new ArgumentRealDataOrDefault((Double)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentRealData((Double)scalarValue);
                                }
                            }
                            break;
                        case "double?":
                        case "Double?":
                            if (includeNullData)
                            {
                                datum = new ArgumentRealDataOrDefault((Double?)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentRealData(((Double?)scalarValue).Value);
                                }
                            }
                            break;
                        case "string":
                        case "String":
                            if (includeNullData)
                            {
                                datum = new ArgumentStringDataOrDefault((string)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentStringData((string)scalarValue);
                                }
                            }
                            break;
                        case "int":
                        case "int32":
                        case "Int":
                        case "Int32":
                            if (includeNullData)
                            {
                                datum = new ArgumentIntDataOrDefault((int)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentIntData((int)scalarValue);
                                }
                            }
                            break;
                        case "int?":
                        case "int32?":
                        case "Int?":
                        case "Int32?":
                            if (includeNullData)
                            {
                                datum = new ArgumentIntDataOrDefault((int?)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentIntData(((int?)scalarValue).Value);
                                }
                            }
                            break;
                        case "bool":
                        case "Bool":
                        case "Boolean":
                            if (includeNullData)
                            {
                                datum = new ArgumentBoolDataOrDefault((bool)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentBoolData((bool)scalarValue);
                                }
                            }
                            break;
                        case "bool?":
                        case "Bool?":
                        case "Boolean?":
                            if (includeNullData)
                            {
                                datum = new ArgumentBoolDataOrDefault((bool?)scalarValue, string.Empty);
                            }
                            else
                            {
                                if (scalarValue != null)
                                {
                                    datum = new ArgumentBoolData(((bool?)scalarValue).Value);
                                }
                            }
                            break;
                        case "Reference":
                            if (scalarValue != null)
                            {
                                // A reference recurses into the referenced record with the same
                                // Arg element, so that element's nested Arg children describe the
                                // referenced record's fields.
                                datum = ((AdbBaseRecord)scalarValue).GetArgs(dataArg, includeNullData);
                            }
                            break;
                        case "Array":
                            if (scalarValue != null)
                            {
                                // Arrays take their element type from the Arg's arraydatatype
                                // attribute.
                                datum = ((UnTypedArray)scalarValue).GetArgs(dataArg, dataArg.Attribute("arraydatatype").Value, includeNullData);
                            }
                            break;
                        case "AdbIOReal":
                            if ((AdbIOReal)scalarValue != null)
                            {
                                // The IOReal value is read through its own Value with this
                                // two-segment path starting at index 2; only a non-null double
                                // result becomes data, even when includeNullData is set.
                                string[] vtype = new string[2] { "Calculated", "Input" };
                                Double? ioValue = ((AdbIOReal)scalarValue).Value(vtype, 2) as Double?;
                                if (ioValue != null)
                                {
                                    datum = new ArgumentRealData(ioValue.Value);
                                }
                            }
                            break;
                        default:
                            if (includeNullData)
                            {
                                datum = new ArgumentStringData(string.Empty);
                            }
                            break;
                    }
                    // if datum is null, set it to an empty string.
                    // this is to preserve consistency of how the record is stored as a single argument data set.
                    // if datum is null, it means the appropriate value was null, and the argument data should recognise this inside the record boundary. 
                    aad.SetValue(ix, datum);
                    // The slot id is the Arg's path text.
                    aad.SetId(ix, path);
                    ++ix;
                }
                argData = aad;
            }

            return argData;
        }

        void Die()
        {
            ((AdbBaseRecord)null).Die();
        }

        /// <summary>
        /// Walks a store path and hands the argument data to the first object on it that implements
        /// IAdsDataStorer, building a dotted formatted path along the way. An empty constant value
        /// continues with the next node on this same record and, when SavedData exists, saves the
        /// formatted text of a successful store. Any other constant resolves that field, creating
        /// it if missing, and passes on the same node, not the next one.
        /// </summary>
        public bool StoreData(StorePathNode path, IArgumentData argData, StringBuilder formattedData)
        {
            bool stored = false;

            if (path != null)
            {
                if (path.IsEnumerator)
                {
                    // This means this is a Record array element association, and the following node means each element of the record array must store the data
                    Die();

                }
                else if (path.ConstantValue.Equals(Guid.Empty))
                {
                    // A fresh builder is made only when SavedData is set, so formatted text is not
                    // gathered otherwise.
                    StringBuilder value = null;
                    if (this.SavedData != null)
                    {
                        value = new StringBuilder();
                    }
                    stored = this.StoreData(path.Next, argData, value);
                    if (stored && (this.SavedData != null))
                    {
                        this.SavedData.Add(value.ToString());
                    }
                }
                else
                {
                    IAdbBaseObject baseObject = this.GetValueObject(path.ConstantValue, true);
                    if (baseObject != null)
                    {
                        IAdsDataStorer ds = baseObject as IAdsDataStorer;
                        if (ds != null)
                        {
                            // Example: formatted text "Rec" with node name "Len" becomes
                            // "Rec.Len", and a failed store truncates it back to "Rec"; an empty
                            // builder gets "Len" without a leading dot.
                            int initialLength = 0;
                            if (formattedData != null)
                            {
                                initialLength = formattedData.Length;
                                if (initialLength > 0)
                                {
                                    formattedData.Append(".");
                                }
                                formattedData.Append(path.NodeName);
                            }

                            stored = ds.StoreData(path, argData, formattedData);
                            if (!stored && (formattedData != null))
                            {
                                // restore it to where it was before the failed put to avoid unwanted drastic state changes
                                formattedData.Length = initialLength;
                            }
                        }
                    }
                }
            }
            return stored;
        }
    }
}
