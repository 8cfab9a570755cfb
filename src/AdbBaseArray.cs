/*
 * Keeps an ordered array of values of one type in a `List`, with an optional parallel list of ids
 * and a parallel list of per-element output marks, and keeps all three index-aligned on every add,
 * insert, remove and clear. Callers reach elements through an `object[]` path and a current
 * position: `Value`, `SetValue`, `RestoreValue` and `ExecuteMethod` consume one path entry here
 * and hand the rest to a nested `IAdbBaseObject` element. `OutputString` writes the elements as
 * XML fragments, and `SetValue(XmlReader)` rebuilds all lists from that format. `StoreData` walks
 * a `StorePathNode` chain to fill elements from argument data, creating elements and nested
 * records as needed. Every mutation sets `Dirty` and calls `SetNewChange` on the parent record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Xml.Linq;
using BelneLia.Adb.Interfaces;
using AdsDataMap;

namespace BelneLia.Adb.CsLayer
{
	/// <summary>
	/// AdbBaseArrays are for an array of objects of the same type. It is based on the standard .NET List class.
	/// It add the "id" column, which is a way of looking up individual elements of the array,
	/// which can have the same index as the underlying list.
	/// </summary>
	[ComVisible(false)]
	public class AdbBaseArray<IdType, ValueType>: UnTypedArray, IAdsDataStorer
	{
    /// <summary>
    /// Static fields of a generic class exist once per closed type, so
    /// `AdbBaseArray&lt;int,double&gt;` and `AdbBaseArray&lt;string,double&gt;` number their
    /// instances separately; each new instance takes the next number from its own counter.
    /// </summary>
    private static int instanceTracker = 0;
		public int InstanceNumber = instanceTracker++;
    public bool Dirty { get; set; }

		/// <summary>
		/// Null when `IdType` is `AdbNoId`, both here and after a restore; otherwise it holds one
		/// id per element at the same position as `_valueList`.
		/// </summary>
		private List<IdType> _idList;
		private List<ValueType> _valueList = new List<ValueType>();
    /// <summary>
    /// One int per element: 0 means not output; otherwise it holds `Top.IsReadingOutput` at the
    /// time of the write, or the `m` attribute read back from XML. `DeleteAllOutput` tests it with
    /// a bitwise AND against its mask.
    /// </summary>
    private List<int> _isOutput = new List<int>();
		/// <summary>
		/// Every mutating method calls `SetNewChange` on this unconditionally, so it must be
		/// non-null before any change is made; `ArrayDebug` also reflects over it.
		/// </summary>
		private AdbBaseRecord _parent;
    public bool ExemptFromThisPurge; // normally should be false and ignore it, but if you need to build the array up gradually in another ADB structure, set this to true
	
		/// <summary>
		/// This constructor is not publislned, only Top should create AdbBaseArrary
		/// </summary>
		private AdbBaseArray ()
		{
		}

		/// <summary>
		/// Creates the id list only for arrays that have ids. `Dirty` starts false, so a freshly
		/// built array counts as unchanged.
		/// </summary>
		public AdbBaseArray(AdbTop top, AdbBaseRecord parent)
		{
			Top = top;
			_parent = parent;
			if (typeof(IdType) != typeof(AdbNoId))
			{
				_idList = new List<IdType>();
			}
      Dirty = false;
		}
    static NameGuidWrite traceSize = new NameGuidWrite("TraceArrayGrowth");
    /// <summary>
    /// Logs only when tracing is on and the parent's field named by the trace setting refers to
    /// this very instance, so a single named array can be followed.
    /// </summary>
    void ArrayDebug(string message)
    {
      if (traceSize.Should && traceSize.traceName != null)
      {
        // The field lookup ignores case and accepts public and non-public instance fields; `==` on
        // the boxed field value compares references, so only this instance matches.
        FieldInfo field = _parent.GetType().GetField(traceSize.traceName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.GetValue(_parent) == this)
        {
          Belnelia.Adb.AdbConfigOptions.DebugLog.WriteDebug(message + " Length " + _valueList.Count.ToString());
        }
      }
    }

    public AdbTop Top { get; set; }

    /// <summary>
    /// Used only as an element factory in `OutputString`; the elements are never attached to the
    /// document. There is one per closed generic type, shared by all instances.
    /// </summary>
    static XmlDocument xmlContainer = new XmlDocument();
    /// <summary>
    /// Decides whether the path entry is a position rather than an id. For `IdType` string and
    /// entry 3 (int), it returns true with index 3; for `IdType` int, an int entry is treated as an
    /// id and the result is false. For `AdbNoId`, "2" gives 2, while unparsable text gives 0
    /// because `TryParse` sets its output to 0 on failure.
    /// </summary>
    protected bool IsIndex(object[] id, int currentIndex, out int index)
    {
      var anId = id[currentIndex];
      bool retVal = false;
      index = -1;
      Type idType = anId.GetType();
      if (idType == typeof(int) && typeof(IdType) != typeof(int))
      {
        retVal = true;
        index = (int) anId;
      }
      if (typeof(IdType) == typeof(AdbNoId))
      {
        if (idType == typeof(string))
        {
          Int32.TryParse((string) anId, out index);
        }
        else
        {
          index = (int) anId;
        }
        retVal = true;
      }

      return retVal;
    }

    /// <summary>
    /// Prefers the type's own string converter, then falls back to `Convert.ChangeType`. For
    /// example, "7" with `IdType` int becomes 7. Values that cannot be converted make `ChangeType`
    /// throw.
    /// </summary>
    protected IdType ConvertToIdType(object inVal)
    {
      IdType retVal;
      if (!ConvertFromString(inVal, out retVal))
      {
        retVal = (IdType)Convert.ChangeType(inVal, typeof(IdType));
      }
      return retVal;
    }

    /// <summary>
    /// Only string input is handled. It looks for a public static `AdbConvertFromString` declared
    /// on `IdType` itself (`DeclaredOnly`, so inherited ones are not found) and invokes it with
    /// `Top` and the text. It returns false, leaving the default, when the input is not a string or
    /// no such method exists.
    /// </summary>
    protected bool ConvertFromString(object sval, out IdType obj)
    {
      bool retVal = false;
      obj = default(IdType);
      if (sval != null && sval.GetType().Equals(typeof(string))) {
        MethodInfo mi = typeof(IdType).GetMethod("AdbConvertFromString", BindingFlags.Static|BindingFlags.DeclaredOnly|BindingFlags.Public);
        if (mi != null) {
          obj =(IdType)mi.Invoke(null, new object[] {Top, sval});
          retVal = true;
        }
      }
      return retVal;
    }
		/// <summary>
		/// Throws when the path has no entry at `currentIndex`. Otherwise it returns the position
		/// given by `IsIndex`, or the position of the first id equal to the converted entry, or -1.
		/// For example, ids ["a","b"] and entry "b" give 1.
		/// </summary>
		protected int GetValueIndex(object[] id, int currentIndex)
		{
		  if (currentIndex >= id.Length)
		  {
		    throw new AdbException(this, "Not enough of Ids supplied");
		  }
		  var anId = id[currentIndex];
      int retVal = -1;

      if (!this.IsIndex(id, currentIndex, out retVal)) {
        IdType idVal = this.ConvertToIdType(id[currentIndex]);
        if (idVal != null) {
          int i = 0;
          foreach (IdType tObj in _idList)
          {
            if (idVal.Equals(tObj))
            {
              retVal = i;
              break;
            }
            i++;
          }
        }
      }

      return retVal;
		}

		/// <summary>
		/// Produces one `&lt;Element&gt;` per entry, containing a `&lt;Key&gt;` (only when ids
		/// exist), a `&lt;Val&gt;` with the `ObjectToString` texts, and an `&lt;O m="mask"/&gt;`
		/// when the output mark is nonzero. Only the inner XML is returned, so the wrapper name
		/// never appears. `SetValue(XmlReader)` reads this format back.
		/// </summary>
		public override string OutputString(AdbGuidCache guidCache)
		{
		  XmlElement arrayElem = xmlContainer.CreateElement("xxx");

		  for (int count = 0; count < _valueList.Count; count++)
		  {
        XmlElement elemElem = xmlContainer.CreateElement("Element");
        arrayElem.AppendChild(elemElem);
        if (_idList != null)
        {
          IdType idVal = _idList[count];
		      XmlElement idElem = xmlContainer.CreateElement("Key");
		      idElem.InnerText = AdbBaseRecord.ObjectToString(idVal, guidCache);
		      elemElem.AppendChild(idElem);
        }

        ValueType val = _valueList[count];

        XmlElement valElem = xmlContainer.CreateElement("Val");
		    valElem.InnerText = AdbBaseRecord.ObjectToString(val, guidCache);
        elemElem.AppendChild(valElem);
        if (_isOutput[count] != 0)
        {
          var outElem = xmlContainer.CreateElement("O");
          outElem.SetAttribute("m", _isOutput[count].ToString());
          elemElem.AppendChild(outElem);
        }
      }

		  return arrayElem.InnerXml;
		}

		/// <summary>
		/// When the path is used up, it returns the array itself. Otherwise it resolves this
		/// level's element: nested objects receive the remaining path with `currentIndex + 1`, and
		/// plain values are returned as they are. Unknown ids or out-of-range positions give null.
		/// </summary>
		public override object Value(object[] id, int currentIndex)
		{
      object retVal = null;
      IAdbBaseObject subId = null;
      if (currentIndex == id.Length)
      {
        retVal = this;
      }
		  else { 
		    int index = this.GetValueIndex(id, currentIndex);
		    // this is the value
		    if (index >= 0 && index < _valueList.Count)
		    {
		      ValueType o_retVal = _valueList[index];
          if (o_retVal != null)
          {
            subId = o_retVal as IAdbBaseObject;
            if (subId != null) { 
              retVal = subId.Value(id, currentIndex + 1);
            }
            else
            {
              retVal = o_retVal;
            }
          }
        }
      }
		  return retVal;
		}

		/// <summary>
		/// Same resolution as `Value`, but for assignment. A missing index leaves the array
		/// unchanged, as does an element that is currently null. A plain element is replaced
		/// through `SetValueAtLocation`, so its output mark and the dirty state are updated.
		/// </summary>
		public override void SetValue(object[] id, int currentIndex, object newValue)
		{
      IAdbBaseObject subId = null;
      var index = this.GetValueIndex(id, currentIndex);
      // this is the value
      if (index >= 0 && index < _valueList.Count)
      {
        var o_retVal = _valueList[index];
        if (o_retVal != null)
        {
          subId = o_retVal as IAdbBaseObject;
          if (subId != null)
          {
            subId.SetValue(id, currentIndex + 1, newValue);
          }
          else
          {
            SetValueAtLocation(index, newValue);
          }
        }
      }
		}

		/// <summary>
		/// Changes nothing at this level; it only forwards the restore to an element that is a
		/// nested object.
		/// </summary>
		public override void RestoreValue(object[] id, int currentIndex, object newValue)
		{
			IAdbBaseObject subId = null;
			var index = this.GetValueIndex(id, currentIndex);
			// this is the value
			if (index >= 0 && index < _valueList.Count)
			{
				var o_retVal = _valueList[index];
				if (o_retVal != null)
				{
					subId = (IAdbBaseObject)o_retVal;
					if (subId != null)
					{
						subId.RestoreValue(id, currentIndex + 1, newValue);
					}
				}
			}
		}

    private static object defualt(Type t)
    {
      if (t.IsValueType)
      {
        return t.GetConstructor(new Type[] { }).Invoke(new object[] { });
      }
      else
      {
        return null;
      }
    }
		
		/// <summary>
		/// Discards the current contents and rebuilds all lists from the reader, stopping at the
		/// closing `Array` tag. Each `Element` gathers optional `Key` text, `Val` text and an `O`
		/// mark before its slot is created.
		/// </summary>
		public override void SetValue(XmlReader reader, AdbGuidCache guidCache)
		{
      _valueList = new List<ValueType>();
      ArrayDebug("Create during restore");
      if (typeof(IdType) != typeof(AdbNoId))
      {
        _idList = new List<IdType>();
      }
      _isOutput = new List<int>();
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("Array"))
        {
          break;
        }
        if (reader.NodeType == XmlNodeType.Element)
        {
          int output = 0;
          if (reader.Name.Equals("Element"))
          {
            string key = null;
            string val = null;

            // Steps into the element's children and scans them until the `Element` end tag;
            // children other than `Key`, `Val` and `O` are skipped.
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
              if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Key"))
              {
                if (!reader.IsEmptyElement)
                {
                  // A `Key` written with separate start and end tags but no text leaves `key`
                  // null, the same as a missing `Key`.
                  reader.Read();
                  if (reader.NodeType != XmlNodeType.EndElement)
                  {
                    key = reader.Value;
                    reader.Read();
                  }
                }
              }
              else if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Val"))
              {
                if (!reader.IsEmptyElement)
                {
                  reader.Read();
                  if (reader.NodeType != XmlNodeType.EndElement)
                  {
                    val = reader.Value;
                    reader.Read();
                  }
                }
              }
              else if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("O"))
              {
                // The presence of `O` alone sets the mark to 2; a parsable `m` attribute replaces
                // that value.
                output = 2;
                var mode = reader.GetAttribute("m");
                int tOutputMode;
                if (!String.IsNullOrWhiteSpace(mode) && Int32.TryParse(mode, out tOutputMode))
                {
                  output = tOutputMode;
                }
              }

              reader.Read();
            }

            // first extend the array to where we need it to be
            if (_idList != null)
            {
              _idList.Add(default(IdType));
            }
            _valueList.Add(default(ValueType));
            ArrayDebug("Extend");
            _isOutput.Add(output);

            if (key != null || val != null)
            {
              int elementNumber = _valueList.Count - 1;
              if (_idList != null && key != null)
              {
                AdbValueDescriptor.ValueType vt = AdbBaseRecord.GetVt(typeof(IdType));
                // The closure captures `elementNumber`, so the converted key lands in this
                // element's slot. The key is converted with a null culture, while the value below
                // uses the invariant culture.
                AdbValueDescriptor desc = new AdbValueDescriptor(null) { Top = this.Top, VType = vt, restoreValue = (o) => { _idList[elementNumber] = (IdType) o; } };
                desc.SetValueFromPersistence(key, guidCache, null);
              }

              AdbValueDescriptor.ValueType vtv = AdbBaseRecord.GetVt(typeof(ValueType));
              AdbValueDescriptor cb = new AdbValueDescriptor(null) {Top = this.Top, VType = vtv, restoreValue = (o) => { _valueList[elementNumber] = (ValueType) o; }};
                    // For `double?` elements, the exact text "1E+35" is passed on as null instead
                    // of being parsed.
                    if(val!= null && val.Equals("1E+35") && typeof(ValueType) ==Type.GetType("System.Nullable`1[System.Double]")){
                    val = null;
}
              cb.SetValueFromPersistence(val, guidCache, CultureInfo.InvariantCulture);
            }
          }
        }
      }
      ArrayDebug("Finished restore");
		}

		/// <summary>
		/// Returns the value of the first element whose id equals the argument. It gives null when
		/// there are no ids or no match, which cannot be told apart from a stored null.
		/// </summary>
		public object ValueAt(object index)
		{
      object retVal = null;
      if (_idList != null)
      {
        int i = 0;
        foreach (var v in _idList)
        {
          if (v != null && v.Equals(index))
          {
            retVal = _valueList[i];
            break;
          }
          i++;
        }
      }
      return retVal;
		}

		/// <summary>
		/// Returns null for any position outside `0..Length-1`.
		/// </summary>
		public object ValueAtLocation(int index)
		{
			object o_retVal = null;
			if (index >= 0 && index < _valueList.Count)
			{
				o_retVal = _valueList[index];
			}
			return o_retVal;
		}

    public object IDAtLocation(int index)
    {
      object o_retVal = null;
      if (index >= 0 && _idList != null && index < _idList.Count)
      {
        o_retVal = _idList[index];
      }
      return o_retVal;
    }

		/// <summary>
		/// Updates the first element with a matching id, or appends a new id and value at the end,
		/// and returns the position. For example, ids ["a","b"] and id "c" append and return 2.
		/// Arrays without ids always append.
		/// </summary>
		public int? SetValueAt(IdType index, object value)
		{
		  int? retVal = null;

		  int i = 0;
		  if (_idList != null) { 
        foreach (var e in _idList)
        {
          if (e != null && e.Equals(index))
          {
            this.Dirty = true;
            _parent.SetNewChange();
            if (value != null)
            {
              _valueList[i] = (ValueType) value;
            }
            else
            {
              _valueList[i] = default(ValueType);
            }
            // The mark follows the current reading mode, so a value written while output is being
            // read is later removed by `DeleteAllOutput` with a matching mask.
            _isOutput[i] = Top.IsReadingOutput;
            retVal = i;
            break;
          }
          i++;
        }
      }
      if (!retVal.HasValue)
      {
        this.Dirty = true;
        this._parent.SetNewChange();
        Append(index, value);
        retVal = _valueList.Count - 1;
      }
      return retVal;
		}

		/// <summary>
		/// Never grows the array; an out-of-range position is ignored, so callers `Append` first,
		/// as `StoreOneValue` does. Null stores `default(ValueType)`, for example 0 for int.
		/// </summary>
		public void SetValueAtLocation(int index, object value)
		{
			if (index >= 0 && index < _valueList.Count)
			{
			  if (value != null)
			  {
			    _valueList[index] = (ValueType) value;
			  }
			  else
			  {
			    _valueList[index] = default(ValueType);
			  }
			  _isOutput[index] = Top.IsReadingOutput;
        this.Dirty = true;
        _parent.SetNewChange();
			}
		}

		/// <summary>
		/// Replaces only the id at that position; the call is ignored for arrays without ids or for
		/// positions out of range. The value is cast directly to `IdType`.
		/// </summary>
		public void SetID(int index, object value)
		{
			if (_idList != null && index >= 0 && index < _idList.Count)
			{
				_idList[index] = (IdType)value;
        this.Dirty = true;
        _parent.SetNewChange();
			}
		}

		/// <summary>
		/// Linear search for the first equal id, skipping null ids; -1 when none matches or the
		/// array has no ids.
		/// </summary>
		public int FindID(IdType index)
		{
			var i = 0;
			var retVal = -1;
      if (_idList != null) { 
        foreach (var v in _idList)
        {
          if (v != null && v.Equals(index))
          {
            retVal = i;
            break;
          }
          i++;
        }
      }
			return retVal;
		}

    /// <summary>
    /// `AdbBase` arguments are cast directly, and a type mismatch is caught and reported as -1.
    /// Other arguments go through `ConvertToIdType`, whose conversion exceptions reach the caller.
    /// </summary>
    public int FindGenericID(object indexObject)
    {
      IdType indexVal;
      int retVal;
      if (indexObject is AdbBase)
      {
        try
        {
          indexVal = (IdType) indexObject;
          retVal = FindID(indexVal);
        }
        catch (Exception)
        {
          retVal = -1;
        }
      }
      else
      {
        var indexVal2 = this.ConvertToIdType(indexObject);
        return this.FindID(indexVal2);
      }

      return retVal;
    }

		/// <summary>
		/// Null elements are skipped, so searching for null returns -1.
		/// </summary>
		public int FindValue(ValueType value)
		{
			var i = 0;
			var retVal = -1;
			foreach (var v in _valueList)
			{
				if (v != null && v.Equals(value))
				{
					retVal = i;
					break;
				}
				i++;
			}
			return retVal;
		}

    /// <summary>
    /// The position must name an existing element; a position equal to `Length` is ignored, so
    /// adding at the end needs `Append`. The same position is inserted into all lists.
    /// </summary>
    public void InsertBeforeLocation(int index, IdType id, object value)
    {
      if (index >= 0 && index < _valueList.Count)
      {
        this.Dirty = true;
        _parent.SetNewChange();
        _valueList.Insert(index, (ValueType)value);
        ArrayDebug("Insert at " + index);
        _isOutput.Insert(index, Top.IsReadingOutput);
        if (_idList != null)
        {
          _idList.Insert(index, id);
        }
      }
    }

		/// <summary>
		/// A null value is stored as the default with mark 0, so it is never treated as output; a
		/// non-null value takes `Top.IsReadingOutput` as its mark.
		/// </summary>
		public void Append(IdType index, object value)
		{
		  if (_idList != null)
		  {
        _idList.Add(index);
		  }
		  if (value == null)
		  {
		    _valueList.Add(default(ValueType));
		    _isOutput.Add(0);
		  }
		  else { 
  			_valueList.Add((ValueType)value);
        _isOutput.Add(Top.IsReadingOutput);
		  }
      ArrayDebug("Appending with id");
      _parent.SetNewChange();
      this.Dirty = true;
		}

    /// <summary>
    /// Adds an element with a default id and casts the value directly. Unlike the overload above,
    /// null always gets the current reading mode as its mark, and null cannot be cast to a
    /// non-nullable value type.
    /// </summary>
    public void Append(object value)
    {
      if (_idList != null)
      {
        _idList.Add(default(IdType));
      }
      _valueList.Add((ValueType) value);
      _isOutput.Add(Top.IsReadingOutput);
      ArrayDebug("Appending without id");
      _parent.SetNewChange();
      this.Dirty = true;
    }

		public int Length
		{
			get
			{
				return _valueList.Count;
			}
		}

    /// <summary>
    /// Removes the same position from every list so they stay aligned; out-of-range positions are
    /// ignored.
    /// </summary>
    public void RemoveAtLocation(int index)
    {
      if (index >= 0 && index < _valueList.Count)
      {
        if (_idList != null)
        {
          _idList.RemoveAt(index);
        }
        _valueList.RemoveAt(index);
        _isOutput.RemoveAt(index);
        ArrayDebug("Remove location " + index);
        _parent.SetNewChange();
        this.Dirty = true;
      }
    }

		/// <summary>
		/// The lists are changed inside the `foreach`, but the loop breaks at once, so the
		/// enumerator is never advanced after the change. Only the first matching id is removed,
		/// and its former position is returned.
		/// </summary>
		public int? RemoveAt(IdType index)
		{
			int? retVal = null;
      if (_idList != null) { 
        var i = 0;
        foreach (var v in _idList)
        {
          if (v != null && v.Equals(index))
          {
            _idList.RemoveAt(i);
            _valueList.RemoveAt(i);
            _isOutput.RemoveAt(i);
            ArrayDebug("Remove id");
            _parent.SetNewChange();
            this.Dirty = true;
            retVal = i;
            break;
          }
          i++;
        }
      }
			return retVal;
		}

		/// <summary>
		/// Dispatches only when the current path entry is the last one. That entry is uppercased
		/// and compared with fixed GUID texts, each mapped to one member below, so lower-case texts
		/// match too. Arguments are cast directly to the member's parameter types. An unknown text,
		/// or a path with more entries, returns null.
		/// </summary>
		public override object ExecuteMethod(object[] id, int currentIndex, object[] arguments)
		{
			object retObject = null;

			// one of our methods was called
			// compare the guid with the guids in the method
			if (currentIndex == id.Length - 1)
			{
				var methodName = ((string)id[currentIndex]).ToUpper();
        if (methodName.Equals("FC5F6558-D1F8-458A-86C2-FA080C7F1A31"))
        {
          retObject = this.SetValueAt((IdType)arguments[0], arguments[1]);
        }
        else if (methodName.Equals("37235A64-DD35-4CA8-A865-70002E63BE8C"))
        {
          SetValueAtLocation((int)arguments[0], arguments[1]);
        }
        else if (methodName.Equals("3F9CB685-35D7-4328-B775-09BD12A7A1AE"))
        {
          // Lets arrays whose `IdType` is `AdbNoId` be appended to without passing an id.
          if (arguments[0] == null)
          {
            arguments[0] = default(AdbNoId);
          }
          Append((IdType)arguments[0], arguments[1]);
        }
        else if (methodName.Equals("26963576-2743-4DB7-8E48-1FD1949371B4"))
        {
          retObject = ValueAt((IdType)arguments[0]);
        }
        else if (methodName.Equals("80563A90-3D33-4162-8855-8635B0DB8FD7"))
        {
          retObject = ValueAtLocation((int)arguments[0]);
        }
        else if (methodName.Equals("9C5CDE8A-02AC-4CA7-8E30-7FF416471742"))
        {
          retObject = Length;
        }
        else if (methodName.Equals("4DF04B57-CA54-445D-8FE7-9F319C73E31C"))
        {
          this.InsertBeforeLocation((int)arguments[0], (IdType) arguments[1], arguments[2]);
        }
        else if (methodName.Equals("5A53BDD0-CC7F-4F07-9E52-C0E5B824F254"))
        {
          RemoveAtLocation((int)arguments[0]);
        }
        else if (methodName.Equals("962455EA-E7D3-4C3B-BD9A-497E10F32B9B"))
        {
          retObject = RemoveAt((IdType)arguments[0]);
        }
        else if (methodName.Equals("78ED98C2-1AE5-4AD1-821F-DF074C713721"))
        {
          retObject = IDAtLocation((int)arguments[0]);
        }
        else if (methodName.Equals("2A6D03B5-F50E-415D-AE3A-8A9CC67EBD79"))
        {
          SetID((int)arguments[0], arguments[1]);
        }
        else if (methodName.Equals("C1629C0C-6140-4BDB-90A0-EA287548449E"))
        {
          retObject = FindGenericID(arguments[0]);
        }
        else if (methodName.Equals("ECFB5347-7569-4BC2-8E4E-6B64E6389896"))
        {
          retObject = FindValue((ValueType)arguments[0]);
        }
        else if (methodName.Equals("BBE3897E-F50A-4331-BAD3-C1137E7AA813"))
        {
          // With no arguments, the array is cleared without deleting the records it holds.
          if (arguments == null || arguments.Length == 0)
          {
            Clear(false);
          }
          else
          {
            Clear((bool) arguments[0]);
          }
        }
      }
			return retObject;
		}

    /// <summary>
    /// Returns true only when no element is kept; when the array is exempt, it returns false and
    /// removes nothing. Record elements purge their own output first. Then every element whose mark
    /// shares a bit with the mask, and every null element, is removed.
    /// </summary>
    public override bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING)
    {
      bool retVal = true;
      if (this.ExemptFromThisPurge)
      {
        retVal = false;
      }
      else { 
        // `IsSubclassOf` is false for the type itself, so this recursion only runs when
        // `ValueType` derives from `AdbBaseRecord`, not when it is `AdbBaseRecord`.
        if (typeof(ValueType).IsSubclassOf(typeof(AdbBaseRecord)))
        {
          foreach (var val in _valueList)
          {
            var subObj = val as IAdbBaseObject;
            if (subObj != null)
            {
              subObj.DeleteAllOutput(mask);
            }
          }
        }

        List<int> intsToDelete = new List<int>();
        for (int count = 0; count < _valueList.Count; count++)
        {
          if ((_isOutput[count] & mask) != 0 || (_valueList[count] == null))
          {
            // Inserting at the front keeps the positions in descending order, so each removal
            // leaves the positions still to be removed unchanged. For example, marks [2,0,2] with
            // mask 2 remove position 2 and then position 0, keep one element, and return false.
            intsToDelete.Insert(0, count);
          }
          else
          {
            retVal = false;
          }
        }
        foreach (int index in intsToDelete)
        {
          RemoveAtLocation(index);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Visits every nested record held as an id or as a value, again only for types strictly
    /// derived from `AdbBaseRecord`.
    /// </summary>
    public override void Traverse()
    {
      if (typeof(IdType).IsSubclassOf(typeof(AdbBaseRecord)))
      {
        foreach (var val in _idList)
        {
          var subObj = val as IAdbBaseObject;
          if (subObj != null)
          {
            subObj.Traverse();
          }
        }
      }
      if (typeof(ValueType).IsSubclassOf(typeof(AdbBaseRecord)))
      {
        foreach (var val in _valueList)
        {
          var subObj = val as IAdbBaseObject;
          if (subObj != null)
          {
            subObj.Traverse();
          }
        }
      }
    }
    /// <summary>
    /// When records are to be deleted, each record value is cleaned up and sent a fixed method path
    /// before the lists are emptied. The clear always marks the array dirty and notifies the
    /// parent, even when it was already empty.
    /// </summary>
    public void Clear(bool deleteRecords)
    {
      if (deleteRecords)
      {
        foreach (var val in _valueList)
        {
          AdbBaseRecord baseVal = val as AdbBaseRecord;
          if (baseVal != null)
          {
            baseVal.CleanUp();
            baseVal.ExecuteMethod(new object[] {"29F5B8E6-0D25-438A-A737-25C677293C63"}, 0, null);
          }
        }
      }
      if (_idList != null)
      {
        _idList.Clear();
      }
      if (_valueList != null)
      {
        _valueList.Clear();
        ArrayDebug("Clearing");
      }
      if (_isOutput != null)
      {
        _isOutput.Clear();
      }
      _parent.SetNewChange();
      this.Dirty = true;
    }

    public override IArgumentData GetArgs(XElement elemData, string datatype)
    {
      return GetArgs(elemData, datatype, false);
    }

    /// <summary>
    /// Builds one argument entry per element from the `datatype` text. `includeNullData` selects
    /// the `OrDefault` variants; otherwise null elements get a null entry. An unlisted datatype
    /// also leaves a null entry at that position. "Reference" delegates to the nested record's
    /// `GetArgs`. Ids are attached as text, using `StringId` for `AdbBase` and `ToString` for
    /// anything else.
    /// </summary>
    public override IArgumentData GetArgs(XElement elemData, string datatype, bool includeNullData)
    {
      var retVal = new ArgumentArrayData(_valueList.Count);
      int count = 0;
      foreach (var val in _valueList)
      {
        object tVal = val;
        IArgumentData tArg = null;
        switch (datatype)
        {
          case "Double":
              if (includeNullData) { 
                tArg = new ArgumentRealDataOrDefault((double)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentRealData((double)tVal);
              }
              break;
          case "Double?":
              if (includeNullData) { 
                tArg = new ArgumentRealDataOrDefault((double?)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentRealData(((double?)tVal).Value);
              }
              break;
          case "string":
          case "String":
              if (includeNullData) { 
                tArg = new ArgumentStringDataOrDefault((string)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentStringData((string)tVal);
              }
              break;
          case "Int":
              if (includeNullData) { 
                tArg = new ArgumentIntDataOrDefault((int)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentIntData((int)tVal);
              }
              break;
          case "Int?":
              if (includeNullData) { 
                tArg = new ArgumentIntDataOrDefault((int?)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentIntData(((int?)tVal).Value);
              }
              break;
          case "Bool":
              if (includeNullData) { 
                tArg = new ArgumentBoolDataOrDefault((bool)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentBoolData((bool)tVal);
              }
              break;
          case "Bool?":
              if (includeNullData) { 
                tArg = new ArgumentBoolDataOrDefault((bool?)tVal, string.Empty);
              }
              else if (tVal != null)
              {
                tArg = new ArgumentBoolData(((bool?)tVal).Value);
              }
              break;
          case "Reference":
              if (tVal != null) {
                tArg = ((AdbBaseRecord) tVal).GetArgs(elemData, includeNullData);
              }
              break;
        } // switch

        retVal.SetValue(count, tArg);
        if (_idList != null)
        {
          var tId = _idList[count];
          if (tId != null)
          {
            string id;
            var tAdbObj = tId as AdbBase;
            if (tAdbObj != null)
            {
              id = tAdbObj.StringId();
            }
            else
            {
              id = tId.ToString();
            }
            retVal.SetId(count, id);
          }
        }
        ++count;
      }

      return retVal;
    }

    protected bool StoreOneValue(string elemid, StorePathNode path, IArgumentData pathData, ref bool stored, ref int counter, StringBuilder formattedData)
    {
      var retVal = false;
      bool addedRecord = false;
      bool isCreateValid = true;
  		if (elemid != null && elemid.StartsWith("@")) {
        StorePathNode newHead = null;
        StorePathNode node = null;
        string[] ids = elemid.Split(atSplit, StringSplitOptions.RemoveEmptyEntries);
        foreach (var newid in ids)
        {
          StorePathNode next = new StorePathNode();
          if (newHead == null)
          {
            newHead = next;
          }
          else
          {
            node.Next = next;
          }
          node = next;
          Guid g;
          if (Guid.TryParse(newid, out g))
          {
            node.ConstantValue = g;
            node.IsEnumerator = false;
          }
          else
          {
            node.NodeName = newid;
            node.IsEnumerator = false;
          }
        }
        node.Next = path.Next;
        retVal = this.StoreOneValue(ids[0], newHead, pathData, ref stored, ref counter, formattedData);
  		}
  		else {
        // Records the text length so that a failed store can cut `formattedData` back to where it
        // was.
        int formatCount = 0;
        if (formattedData != null)
        {
          formatCount = formattedData.Length;
        }
        if (pathData != null)
        {
          int val;
          if (elemid != null)
          {
            // A string id that is not found creates a new element with the converted id at the
            // end, unless the id converts to its default, which disables the store. For arrays
            // without ids, the number is 1-based: "3" becomes position 2, and a placeholder is
            // appended when that reaches `Length`.
            val = this.GetValueIndex(new object[] {elemid}, 0);
            if (val == -1)
            {
              val = Length;
              var id = ConvertToIdType(elemid);
              if (Object.Equals(id, default(IdType)))
              {
                isCreateValid = false;
              }
              else
              {
                if (formattedData != null)
                {
                  formattedData.Append("[" + elemid + "]");
                }
                Append(id, null);
                addedRecord = true;
              }
            }
            else if (typeof(IdType) == typeof(AdbNoId))
            {
              val--;
              if (formattedData != null)
              {
                formattedData.Append("[" + elemid + "]");
              }

              if (val >= Length)
              {
                Append(default(IdType), null);
                addedRecord = true;
              }
            }
          }
          else
          {
            // Without an id, `counter` gives the position, and it rises once per call. Successive
            // enumerated items therefore fill positions 0, 1, 2 and so on, appending when they
            // reach the end.
            val = counter;
            if (formattedData != null)
            {
              formattedData.Append("[#" + val + "]");
            }
            if (val >= Length)
            {
              Append(default(ValueType));
              addedRecord = true;
            }
          }
          if (isCreateValid && pathData != null)
          {
            var valueType = typeof(ValueType);
            // String data counts as stored unless it is missing or is exactly the text "-32767";
            // otherwise the slot is reset to its default.
            if (valueType.Equals(typeof(string)))
            {
              if (pathData.sVal != null && !pathData.sVal.Equals("-32767"))
              {
                stored = true;
                retVal = true;
                if (formattedData != null)
                {
                  formattedData.Append(" = " + pathData.sVal + "\n");
                }
                this.SetValueAtLocation(val, pathData.sVal);
              }
              else
              {
                this.SetValueAtLocation(val, null);
              }
            }

            // A double is stored unless `iVal` is -32767 or `rVal` equals 1.0E38; in either case
            // the slot is reset to its default.
            if (valueType.Equals(typeof(double)))
            {
              if (pathData.iVal != -32767 && pathData.rVal != 1.0E38)
              {
                stored = true;
                retVal = true;
                if (formattedData != null)
                {
                  formattedData.Append(" = " + pathData.sVal + "\n");
                }
                this.SetValueAtLocation(val, pathData.rVal);
              }
              else
              {
                this.SetValueAtLocation(val, null);
              }
            }

            if (valueType.Equals(typeof(int)))
            {
              if (pathData.iVal != -32767 && pathData.iVal != -32768)
              {
                stored = true;
                retVal = true;
                if (formattedData != null)
                {
                  formattedData.Append(" = " + pathData.sVal + "\n");
                }
                this.SetValueAtLocation(val, pathData.iVal);
              }
              else
              {
                this.SetValueAtLocation(val, null);
              }
            }

            if (valueType.Equals(typeof(bool)))
            {
              {
                stored = true;
                retVal = true;
                if (formattedData != null)
                {
                  formattedData.Append(" = " + pathData.sVal + "\n");
                }
                this.SetValueAtLocation(val, pathData.bVal);
              }
            }

            // Record elements are created when the slot is empty, then handed the remaining path.
            // If they store nothing, a record created here is cleaned up and sent the same fixed
            // method path as in `Clear`, and a slot appended here is removed from the end, where
            // `Append` put it.
            if (valueType.IsSubclassOf(typeof(AdbBaseRecord)))
            {
              var tVal = this.ValueAtLocation(val);
              bool wasCreated = false;
              if (tVal == null)
              {
                wasCreated = true;
                tVal = AdbExtensions.Create(valueType, Top, _parent, null, 2);
                this.SetValueAtLocation(val, tVal);
              }
              IAdsDataStorer dStorer = tVal as IAdsDataStorer;
              if (dStorer != null)
              {
                if (!dStorer.StoreData(path.Next, pathData, formattedData))
                {
                  if (wasCreated)
                  {
                    AdbBaseRecord abr = tVal as AdbBaseRecord;
                    if (abr != null)
                    {
                      abr.CleanUp();
                      abr.ExecuteMethod(new object[] { "29F5B8E6-0D25-438A-A737-25C677293C63" }, 0, null);
                    }
                  }
                  if (addedRecord)
                  {
                    RemoveAtLocation(Length - 1);
                  }
                }
                else
                {
                  retVal = true;
                  stored = true;
                }
              }
            }
          }
        }
        // On failure the text written for this element is dropped. `counter` still advances, so
        // positions stay aligned with the input order.
        if (!retVal && formattedData != null)
        {
          formattedData.Length = formatCount;
        }
        ++counter;
      }


      return retVal;
		}

    static char[] atSplit = new char[] {'@'};

    /// <summary>
    /// A plain node stores a single value named by `NodeName`. An enumerator node stores each entry
    /// of `IdValues`, where a null key falls back to the counter position. It returns whether
    /// anything was stored at all, because `retVal` is passed on as the `stored` flag.
    /// </summary>
    public bool StoreData(StorePathNode path, IArgumentData pathData, StringBuilder formattedData)
    {
      bool retVal = false;
      int counter = 0;
      if (!path.IsEnumerator)
      {
        StoreOneValue(path.NodeName, path, pathData, ref retVal, ref counter, formattedData);
      }
      else
      {
        var indent = "";
        if (formattedData != null)
        {
          // The indent equals the column of the text after the last newline, so continuation lines
          // line up. For "x\nabc[", `lastIndex` is 1 and the length is 6, which gives 4 spaces.
          var temp = formattedData.ToString();
          int carriageIndex = 0;
          int lastIndex = temp.LastIndexOf('\n');
          if (lastIndex >= 0)
          {
            carriageIndex = formattedData.Length - lastIndex - 1;
          }
          else
          {
            carriageIndex = formattedData.Length;
          }
          indent = new string(' ', carriageIndex);
        }
        bool isFirst = true;
        int startloc = -1;
        foreach (var item in pathData.IdValues)
        {
          if (formattedData != null)
          {
            startloc = formattedData.Length;
            if (!isFirst)
            {
              formattedData.Append(indent);
            }
          }
          // A failed item's text, indent included, is cut back to `startloc`. `isFirst` changes
          // only after a success, so the first stored item is never indented.
          var tVal =StoreOneValue(item.Key, path, item.Value, ref retVal, ref counter, formattedData);
          if (formattedData != null && !tVal)
          {
            formattedData.Length = startloc;
          }
          if (tVal) { 
            isFirst = false;  
          }
        }
      }

      return retVal;
    }
  }
 }
