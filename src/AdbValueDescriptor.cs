/*
 * Binds one field of an AdbBaseRecord to the generic record interfaces through delegates. getValue
 * reads the field, setValue and restoreValue write it, and onSetValue runs after a write made by
 * SetValue, RestoreValue or SetValueFromPersistence. When ArrayObject is set, navigation, writes,
 * method calls and output go to it instead. VType selects how persisted or XML text is parsed,
 * while StoreData converts incoming summary data according to the declared field type taken from
 * Af. Top and _record are used to create a referenced object or to ask whether the field is
 * output.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using BelneLia.Adb.Interfaces;
using System.Globalization;
using AdsDataMap;

namespace BelneLia.Adb.CsLayer
{
    public class AdbValueDescriptor : IAdbBaseObject, IAdbRecord, IAdsDataStorer
    {
      protected AdbBaseRecord _record;

      private AdbValueDescriptor()
      {
      }
      public AdbValueDescriptor(AdbBaseRecord record)
      {
        _record = record;
      }

      public ValueType VType { get; set; }
      public IAdbBaseObject ArrayObject { get; set; }
 
      public AdbSetObjectValueDelegate setValue { get; set; }
      public AdbSetObjectValueDelegate restoreValue { get; set; }
      public AdbGetObjectValueDelegate getValue { get; set; }
      public AdbOnSetObjectValueDelegate onSetValue { get; set; }
      public AdbTop Top { get; set; }
      public AdbFieldAttribute Af { get; set; }

      #region IAdbBaseObject Members

      /// <summary>
      /// currentIndex is the next unused path element. With ArrayObject set, reaching the end of
      /// the path returns this descriptor; otherwise the array resolves the rest. A plain field
      /// returns the getter's result, and the walk continues into that result when path remains and
      /// it is an IAdbBaseObject. Remaining path on any other value is ignored, and the value
      /// itself is returned.
      /// </summary>
      public object Value(object[] id, int currentIndex)
      {
        object ret = null;
        if (ArrayObject != null)
        {
          if (currentIndex == id.Length)
            ret = this;
          else
            ret = ArrayObject.Value(id, currentIndex);
        }
        else if (getValue != null)
        {
          ret = getValue();
          if (currentIndex < id.Length)
          {
            IAdbBaseObject o = ret as IAdbBaseObject;
            if (o != null)
              ret = o.Value(id, currentIndex);
          }
        }
        return ret;
      }
      /// <summary>
      /// Restore prefers restoreValue and falls back to setValue, and onSetValue runs only after
      /// one of them ran. SetValue below uses setValue alone, so a field with only restoreValue is
      /// left unchanged there.
      /// </summary>
      public void RestoreValue(object[] id, int currentIndex, object newValue)
      {
        if (ArrayObject != null)
          ArrayObject.RestoreValue(id, currentIndex, newValue);
        else
        {
          if (restoreValue != null)
          {
            restoreValue(newValue);
            if (onSetValue != null)
              onSetValue();
          }
          else if (setValue != null)
          {
            setValue(newValue);
            if (onSetValue != null)
              onSetValue();
          }
        }
      }
      public void SetValue(object[] id, int currentIndex, object newValue)
      {
        if (ArrayObject != null)
          ArrayObject.SetValue(id, currentIndex, newValue);
        else
        {
          if (setValue != null)
          {
            setValue(newValue);
            if (onSetValue != null)
              onSetValue();
          }
        }
      }

      /// <summary>
      /// provider defaults to the current culture, and the XML path passes InvariantCulture.
      /// int.Parse and bool.Parse throw on text they cannot read, including null. A null Real stays
      /// null, so the field is cleared. A Reference is not stored now: its text is an index that
      /// guidCache turns into a Guid, registered as a fixup with the restore-preferred setter and
      /// onSetValue.
      /// </summary>
      public void SetValueFromPersistence(string sval, AdbGuidCache guidCache, IFormatProvider provider = null)
      {
        object oVal = null;
        if (provider == null)
          provider = CultureInfo.CurrentCulture;
        switch (VType)
        {
          case ValueType.Int:
            oVal = int.Parse(sval, provider);
            break;
          case ValueType.Real:
            if (sval != null)
              oVal = double.Parse(sval, provider);
            break;
          case ValueType.Bool:
            oVal = bool.Parse(sval);
            break;
          case ValueType.String:
            oVal = sval;
            break;
          case ValueType.Reference:
            if (!String.IsNullOrWhiteSpace(sval))
            {
              guidCache.Fixups.AddReferenceFixup(guidCache.GetGuidForIndex(Int32.Parse(sval)), restoreValue == null ? setValue : restoreValue, onSetValue);              
            }
            break;
        }
        // None, Reference and Array store nothing here. IOReal has no parse case, so it reaches
        // this step with oVal still null.
        if (VType != ValueType.None && VType != ValueType.Reference && VType != ValueType.Array)
        {
          if (restoreValue != null)
          {
            restoreValue(oVal);
            if (onSetValue != null)
              onSetValue();
          }
          else if (setValue != null)
          {
            setValue(oVal);
            if (onSetValue != null)
              onSetValue();
          }
        }
      }

      public void SetValue(XmlReader reader, AdbGuidCache guidCache)
      {
        if (VType == ValueType.Array)
        {
          ArrayObject.SetValue(reader, guidCache);
        }
        else
        {
          reader.Read();
          // Blank text, or a node that is neither text nor an element, leaves the field unchanged.
          if (reader.NodeType == XmlNodeType.Text && !String.IsNullOrWhiteSpace(reader.Value))
          {
            string sVal = reader.Value;
            // The text "1E+35" becomes null only when the field is declared as a nullable double,
            // and the Real case then stores null. Other fields parse the number as written.
            if (sVal != null && sVal.Equals("1E+35"))
              if (Af != null && Af.F != null && Af.F.FieldType == Type.GetType("System.Nullable`1[System.Double]"))
                sVal = null;
            SetValueFromPersistence(sVal, guidCache, CultureInfo.InvariantCulture);
          }
          else if (reader.NodeType == XmlNodeType.Element)
          {
            // Child markup is taken as one raw inner-XML string and parsed by VType like plain
            // text.
            string sval = reader.ReadInnerXml();
            SetValueFromPersistence(sval, guidCache, CultureInfo.InvariantCulture);
          }
        }
      }
      public object ExecuteMethod(object[] id, int currentIndex, object[] arguments)
      {
        object ret = null;

        if (ArrayObject != null)
          ret = ArrayObject.ExecuteMethod(id, currentIndex, arguments);

        return ret;
      }

      /// <summary>
      /// Returns null when neither ArrayObject nor getValue exists and "" when the value is null. A
      /// reference delegates to the referenced object, so the guidCache decides its text; other
      /// values use ToString.
      /// </summary>
      public string OutputString(AdbGuidCache guidCache)
      {
        string ret = null;

        if (ArrayObject != null)
          ret = ArrayObject.OutputString(guidCache);
        else if (getValue != null)
        {
          object val = getValue();
          if (val == null)
            ret = "";
          else if (VType == ValueType.Reference)
            ret = ((IAdbBaseObject)val).OutputString(guidCache);
          else
            ret = val.ToString();
        }

        return ret;
      }

      /// <summary>
      /// Returns true when this field counts as output under mask and is cleared. The result is
      /// true even when no setter exists to do the clearing.
      /// </summary>
      public bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING)
      {
        bool ret = false;
        if (ArrayObject != null)
          ret = ArrayObject.DeleteAllOutput(mask);
        else if (VType == ValueType.Reference)
        {

          bool child = false;
          // A referenced record marked ExemptFromThisPurge is neither purged nor unlinked.
          // Otherwise the reference is cleared when the record's own purge reported true or when
          // this field's IsOutput bits overlap mask.
          AdbBaseRecord inst = getValue() as AdbBaseRecord;
          if (inst != null && !inst.ExemptFromThisPurge)
          {
            if (inst != null)
              child = inst.DeleteAllOutput(mask);
            if (child || (_record.IsOutput(Af) & mask) != 0)
            {
              if (setValue != null)
                setValue(null);
              ret = true;
            }
          }
        }
        else if ((_record.IsOutput(Af) & mask) != 0)
        {
          if (setValue != null)
            setValue(null);
          ret = true;
        }

        return ret;
      }

      #endregion

      #region IAdbRecord Members

      public void Traverse()
      {
      }

      public object Value(object[] path)
      {
        return Value(path, 0);
      }

      public IAdbRecord Reference(object[] path)
      {
        return Value(path, 0) as IAdbRecord;
      }

      public void SetValue(object[] path, object newValue)
      {
        SetValue(path, 0, newValue);
      }

      /// <summary>
      /// Single-guid scalar access is not supported on one field: lookups return null with units
      /// null, and SetScalarValue ignores its input.
      /// </summary>
      public object ScalarValue(string guid, out string units)
      {
        units = null;
        return null;
      }

      public IAdbRecord ScalarReference(string guid)
      {
        return null;
      }

      public void SetScalarValue(string guid, object newValue)
      {

      }

      /// <summary>
      /// The guid becomes a one-element path starting at index 0 for ArrayObject. A non-array field
      /// returns null.
      /// </summary>
      public object Execute(string guid, object[] arguments)
      {
        object ret = null;

        if (ArrayObject != null)
          ret = ArrayObject.ExecuteMethod(new object[] { guid }, 0, arguments);

        return ret;
      }

      public object ExecutePath(object[] path, object[] arguments)
      {
        return null;
      }

      #endregion

      public string RecordGuid()
      {
        return null;
      }

      #region IAdsDataStorer Members

      /// <summary>
      /// The result starts as whether pathData exists and reports whether a value was stored.
      /// Nested storers receive path.Next, so each level consumes one path node.
      /// </summary>
      public bool StoreData(StorePathNode path, IArgumentData pathData, StringBuilder formattedData)
      {
        bool ret = pathData != null;
        if (VType == ValueType.Reference)
        {
          bool created = false;
          object instance = getValue();
          // A missing referenced object is created from the field's declared type and attached
          // first, so the nested store has a target. Without a setter, this throws.
          if (instance == null)
          {
            if (setValue != null)
            {
              created = true;
              instance = AdbExtensions.Create(Af.F.FieldType, Top, _record, null, 0);
              setValue(instance);
            }
            else
              throw new Exception("trying to store into read only object");
          }
          IAdsDataStorer storer = instance as IAdsDataStorer;
          ret = storer.StoreData(path.Next, pathData, formattedData);
          // If the nested store stored nothing, an object created here is detached, cleaned up and
          // given a method call identified by a fixed Guid, so failed stores leave no empty child.
          if (!ret)
          {
            if (created)
            {
              if (setValue != null)
                setValue(null);
              AdbBaseRecord adbBase = instance as AdbBaseRecord;
              if (adbBase != null)
              {
                adbBase.CleanUp();
                adbBase.ExecuteMethod(new object[] { "29F5B8E6-0D25-438A-A737-25C677293C63" }, 0, null);
              }
            }
          }
        }
        else if (VType == ValueType.Array)
        {
          ret = (ArrayObject as IAdsDataStorer).StoreData(path.Next, pathData, formattedData);
        }
        else if (pathData != null)
        {
          // Missing data or -32767 or -32768 counts as no value. An int? is then cleared and
          // reports false, while a plain int gets 99999999 and reports true. A field type matching
          // none of these branches stores nothing and keeps the result true.
          if (Af.F.FieldType == typeof(int) || Af.F.FieldType == typeof(int?))
          {
            if (!pathData.iVal.HasValue || pathData.iVal.Value == -32767 || pathData.iVal.Value == -32768)
            {
              if (Af.F.FieldType == typeof(int?))
              {
                if (setValue != null)
                  setValue(null);
                ret = false;
              }
              else
              {
                if (setValue != null)
                  setValue(99999999);
                if (formattedData != null)
                  formattedData.Append(" = " + "99999999" + "\n");
                ret = true;
              }
            }
            else
            {
              if (setValue != null)
                setValue(pathData.iVal.Value);
              if (formattedData != null)
                formattedData.Append(" = " + pathData.sVal + "\n");
              ret = true;
            }
          }
          else if (Af.F.FieldType == typeof(double) || Af.F.FieldType == typeof(double?))
          {
            // A value counts as missing if either iVal or rVal is absent, iVal is -32767 or rVal
            // is 1.0E38. A double? is then cleared and reports false, while a plain double gets
            // 1.0E38 and reports true.
            if (!pathData.iVal.HasValue || !pathData.rVal.HasValue || pathData.iVal.Value == -32767 || pathData.rVal.Value == 1.0E38)
            {
              if (Af.F.FieldType == typeof(double?))
              {
                if (setValue != null)
                  setValue(null);
                ret = false;
              }
              else
              {
                if (setValue != null)
                  setValue(1.0E38);
                if (formattedData != null)
                  formattedData.Append(" = " + "1E38" + "\n");
                ret = true;
              }
            }
            else
            {
              if (setValue != null)
                setValue(pathData.rVal.Value);
              if (formattedData != null)
                formattedData.Append(" = " + pathData.sVal + "\n");
              ret = true;
            }
          }
          else if (Af.F.FieldType == typeof(string))
          {
            // A null string or the text "-32767" clears the field and reports false.
            if (pathData.sVal == null || pathData.sVal.Equals("-32767"))
            {
              if (setValue != null)
                setValue(null);
              ret = false;
            }
            else
            {
              if (setValue != null)
                setValue(pathData.sVal);
              if (formattedData != null)
                formattedData.Append(" = " + pathData.sVal + "\n");
              ret = true;
            }
          }
          else if (Af.F.FieldType == typeof(bool) || Af.F.FieldType == typeof(bool?))
          {
            // bVal is stored even when it is null. Because the result started true, it is true
            // whenever bVal has a value, whether or not formattedData is given.
            if (setValue != null)
              setValue(pathData.bVal);
            if (pathData.bVal.HasValue)
            {
              if (formattedData != null)
              {
                formattedData.Append(" = " + pathData.sVal + "\n");
                ret = true;
              }
            }
            else
              ret = false;
          }
        }
        else
        {
          // With no pathData, a non-reference, non-array field is cleared and reports false.
          if (setValue != null)
            setValue(null);
          ret = false;
        }
        return ret;
      }

      #endregion

      /// <summary>
      /// Selects parsing in SetValueFromPersistence and delegation in SetValue, DeleteAllOutput and
      /// StoreData. IOReal has no case of its own in those methods.
      /// </summary>
      public enum ValueType
      {
        Int,
        Real,
        String,
        Bool,
        Array,
        Reference,
        IOReal,
        None,
      }
    }
}
