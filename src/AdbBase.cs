/*
 * Exposes a record's fields by index, by name or by GUID, using the field list and attributes
 * supplied by the base record. It also builds data movers from the top object's mapper and
 * converters, and reads argument XML. A shared mutex lets callers serialize access to fields. Pull
 * requests notify the top object and can keep the formatted data they produce.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using AdsDataMap;
using BelneLia.Adb.Interfaces;
using System.Xml.Linq;
using System.Threading;

namespace BelneLia.Adb.CsLayer
{
	[Guid("04EFB39B-F3E2-451F-8D03-914319B89772")]
	[ComVisible(true)]
	public class AdbBase : AdbBaseRecord
	{
		/// <summary>
		/// Static and unnamed, so one lock is shared by every instance in this process and by no
		/// other process. It starts unowned.
		/// </summary>
		static Mutex adbMutex = new Mutex(false);
		public AdbBase(AdbTop top, Guid? existingGuid) : base(top, existingGuid) { }
		public AdbBase(AdbTop top) : base(top) { }
		public AdbBase() : base() { }
		[AdbMethodIdent("5FF7AEE2-5679-46EB-A8E6-E205B961539E")]			// first scalar indicates whether object can be treated as one of the objects with specified guid
		public bool CanCastTo(string guid)
		{
			bool retVal = false;
			Type myType = GetType();
			Type testType = Top.GetTypeForGuid(guid);
			// IsAssignableFrom also accepts base classes and interfaces of the runtime type. A
			// GUID that the top object cannot resolve gives false.
			if(testType!=null && testType.IsAssignableFrom(myType))
			{
				retVal = true;
			}
			return retVal;
		}
		[AdbMethodIdent("3458A085-2781-4D09-AF89-24C171C35D42")]
		public string ObjectType()
		{
			// Drops the first three characters of the class name, so a class named AdbWell gives
			// "Well". A name shorter than three characters throws.
			return this.GetType().Name.Substring(3);
		}
		[AdbMethodIdent("B39F4736-2D05-4098-81A4-977E287CDA0D")]
		public object ObjectAtPath(string path)
		{
			return this.GetType().Name.Substring(3);
		}
		[AdbMethodIdent("21DE9BF1-C9A5-41E5-B3BE-2C8B63397A3C")]
		public int NumberOfVariables() { return GetFieldList.Count; }
        [AdbMethodIdent("A0DF097F-C7C9-4CA4-8052-426CDFC4450E", Comment1 = "int \"i\" bool \"b\" double \"r\"  string \"c\" reference \"f\" array \"a--\" array with value \"A--\" where -- are id and value types (  = noid)")]
		public string VariableTypeAtLocation(int index)
		{
			string typeId = "";
			if(index>=0 && index<GetFieldList.Count)
			{
				FieldInfo info = GetFieldList[index].F;		// can be a bare type or a Nullable<type>
				// A Nullable<T> field reports the prefix of T, so an int? field gives the same
				// code as an int field.
				if(info.FieldType.IsGenericType && info.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					Type embedded = info.FieldType.GetGenericArguments()[0];
					typeId = AdbCppWriter.CppTypePrefix(embedded);
				}
				else if (info.FieldType.IsGenericType)
				{
					Type[] generics = info.FieldType.GetGenericArguments();
                    // Any other generic field is read as a two-argument type, and the code becomes
                    // "a" followed by both prefixes. A generic field with one argument would throw
                    // here.
                    typeId = "a" + AdbCppWriter.CppTypePrefix(generics[0]) + AdbCppWriter.CppTypePrefix(generics[1]);
				}
                else if (info.FieldType.Equals(typeof(AdbIOReal)))
                {
                    typeId = "Acr";
                }
                else
				{
					typeId = AdbCppWriter.CppTypePrefix(info.FieldType);
				}
			}
			return typeId;
		}
		[AdbMethodIdent("8D807CF8-38E2-44F7-958B-4A56CFABCD31")]
		public object ValueAtLocation(int index)
		{
			object value = null;
			if(index>=0 && index<GetFieldList.Count)
			{
				AdbFieldAttribute attr = GetFieldList[index];
				// A getter method takes priority over the raw field value. An out-of-range index
				// returns null.
				if(attr.GetterMethod!=null)
				{
					value = attr.GetterMethod.Invoke(this, null);
				}
				else
				{
					value = attr.F.GetValue(this);
				}
			}
			return value;
		}
		[AdbMethodIdent("7625742A-12C9-4038-839C-EBADFF7BB126")]
		public object ValueAt(string id)
		{
			object value = null;
			for(int tryIndex = 0; tryIndex<GetFieldList.Count; ++tryIndex)
			{
				AdbFieldAttribute attr = GetFieldList[tryIndex];
				FieldInfo info = attr.F;
				// Names are matched case-insensitively and the first match wins. A missing id and
				// a null value both return null.
				if(string.Compare(info.Name, id, true)==0)
				{
					if(attr.GetterMethod!=null)
					{
						value = attr.GetterMethod.Invoke(this, null);
					}
					else
					{
						value = info.GetValue(this);
					}
					break;
				}
			}
			return value;
		}
		[AdbMethodIdent("7A428B8A-C4AB-4A82-85CB-536C55E7BD0C")]
		public int LocationOfID(string id)
		{
			int retVal = -1;
			for(int tryIndex = 0; tryIndex<GetFieldList.Count; ++tryIndex)
			{
				AdbFieldAttribute attr = GetFieldList[tryIndex];
				Guid testId;
				// If the id is not a GUID, TryParse leaves testId empty, so only the name test can
				// match. This means one id can match either a field name or a field's attribute
				// GUID.
				Guid.TryParse(id, out testId);
				if (string.Compare(attr.F.Name, id, true) == 0 || (testId!=Guid.Empty && testId.Equals(attr.Attribute.Id)))
				{
					retVal = tryIndex;
					break;
				}
			}
			return retVal;
		}
		[AdbMethodIdent("E8F4019E-B756-4257-A889-CEB57B477AAB")]
		public string IDAtLocation(int index)
		{
			string id = null;
			if(index>=0 && index<GetFieldList.Count)
			{
				id = GetFieldList[index].F.Name;
			}
			return id;
		}

		[AdbMethodIdent("E931D7E9-BE61-434C-9776-1AFE6E76530C")]
		public string GuidAtLocation(int index)
		{
			string guid = null;
			if (index >= 0 && index < GetFieldList.Count)
			{
				guid = GetFieldList[index].Attribute.Id.ToString();
			}
			return guid;
		}
		[AdbMethodIdent("E418B3BF-CE7E-4158-93C8-4D4E7DB6FC56")]
		public int UnitRow(string variableGuid)
		{
			int physical = 0;
			// Guid.Parse throws FormatException on a malformed string. An unknown GUID leaves attr
			// null, and the result is 0.
			AdbFieldAttribute attr = GetFieldAttribute(Guid.Parse(variableGuid));
			if (attr != null && attr.DimensionVariable != null)
			{
				Object physicalObj = attr.DimensionVariable.GetValue(this);
				if (physicalObj != null)
				{
					// The unboxing cast only succeeds for a boxed int, so a long or enum value
					// stored in the dimension variable is swallowed and leaves 0.
					try { physical = (int)physicalObj; }
					catch { }
				}
			}
			else if (attr != null)
			{
				// With no dimension variable, the unit comes from the attribute's static
				// PhysicalType.
				physical = (int)attr.Attribute.PhysicalType;
			}
			return physical;
		}
		[AdbMethodIdent("61A2B5F8-725C-445D-B68F-3E4957D3D3CA")]
		public string EconVariableName(string variableGuid)
		{
			string econName = null;
			AdbFieldAttribute attr = GetFieldAttribute(Guid.Parse(variableGuid));
			if (attr != null)
			{
				econName = attr.Attribute.EconFieldName;
			}
			return econName;
		}
		[AdbMethodIdent("606098A3-FB0E-49BB-9675-C406B3ECF2BD")]
		public string APAccessName(string variableGuid)
		{
			string apAccess = null;
			AdbFieldAttribute attr = GetFieldAttribute(Guid.Parse(variableGuid));
			if (attr != null)
			{
				apAccess = attr.Attribute.APAccessName;

			}
			return apAccess;
		}
		[AdbMethodIdent("D2894120-D2BD-4414-BCBC-28BB7824608F")]
		public AdbDataMover GetConverterByName(string myPrefix, string myObjectType)
		{
			AdbDataMover retVal = null;
			if (_top.DataMapper != null)
			{
				Objects tbl = _top.DataMapper.ObjectTable(myPrefix);
				if (tbl != null)
				{
					ObjectRow row = tbl.FindRowByName(myObjectType);
					// Resolves the object type name to its row GUID in the prefix's table. A
					// missing mapper, table or row returns null.
					if (row != null) retVal = GetConverter(myPrefix, row.vGuid);
				}
			}
			return retVal;
		}
		// for internal use (in US caller name is same as my name), not exposed in interfaces
		[AdbMethodIdent("CE51FE56-CA64-4ED4-8ECA-B078E59E02EB")]
		public AdbDataMover GetConverterByGuidString(string myPrefix, string guid)
		{
			AdbDataMover retVal = null;
			Guid theGuid;
			// Unlike UnitRow, a malformed GUID string returns null here instead of throwing.
			if (Guid.TryParse(guid, out theGuid))
			{
				retVal = GetConverter(myPrefix, theGuid);
			}
			return retVal;
		}
		[AdbMethodIdent("C2BF74FB-0BAB-4938-A64D-A648BADCBE45")]
		public object GetArgumentData(string xmlDesc)
		{
			// Malformed XML throws. If the root element is not named "Args", a null element is
			// passed to GetArgs.
			XDocument doc = XDocument.Parse(xmlDesc);
			XElement element = doc.Element("Args");
			object o = GetArgs(element);
			return o;
		}
		//
		//	Internals to support the methods above
		//
		protected AdbDataMover GetConverter(string myPrefix, Guid guid)
		{
			AdbDataMover retVal = null;
			if (_top.DataMapper != null)
			{
				// Pairs the caller's prefix and object GUID with this class's GUID on the "Ads"
				// side. The converters must be connected before the mover is built around them.
				ConvertersBetweenObjects cvtr = new ConvertersBetweenObjects(_top.DataMapper, myPrefix, guid, "Ads", ClassGuid);
				cvtr.ConnectToConverters(_top.ConverterDictionary);
				// The mover writes into this record.
				retVal = new AdbDataMover(_top, null) { ConverterSet = cvtr, TargetRecord = this };
			}
			return retVal;
		}
		[AdbMethodIdent("498F744D-B9B0-40AC-9A1D-4607D116B614")]											// returns type of thing at the specified index
		public object TypeAtLocation(int index)
		{
			object value = null;
			if(index>=0 && index<GetFieldList.Count)
			{
				value = GetFieldList[index].F.FieldType;
			}
			return value;
		}
		//
		//	Internals -- there to follow data flow until implementations are determined
		//
		[AdbMethodIdent("A289FA90-F614-480E-899A-7225ADFC53C1")]			// calls GetStringId and returns result
		public string StringId() { return GetStringId();}
		public virtual string GetStringId() { return null; }
//
//	Help for locking across threads, for methods to call before any accessing any AdbRecord Field
//
		[AdbMethodIdent("BD37CE8C-9366-4395-8DCC-7E640809A931")]
		public void TakeMutex() { adbMutex.WaitOne(); }
		[AdbMethodIdent("C4443BDC-1196-427D-82B0-BD4B9F85249C")]
		public void ReleaseMutex() { adbMutex.ReleaseMutex(); }
		[AdbMethodIdent("0617F15E-5D0B-4D9B-B43B-E14FF917AF5E")]
		public void SetSavePullData(bool save)
		{
			this.SaveFormattedPutData = save;
			// Each call with true starts a fresh empty list and discards anything saved earlier.
			// False turns saving off.
			if (save) SavedData = new List<string>(); else SavedData = null;
		}
		[AdbMethodIdent("5494D083-A7A0-4CA4-9F49-8874D95ABA1F")]
		public void PullData()
		{
			// SavedData being non-null is what marks saving as on, and it selects the notification
			// that leaves the dirty flag alone.
			if (SavedData == null)
				Top.NotifyOnRequestData(this);
			else
				Top.NotifyOnRequestDataNoDirtyFlag(this);
		}
		[AdbMethodIdent("736B0032-CB6B-4BCC-9567-80717014477F")]
		public string GetLatestPulledData()
		{
			// Saved pieces are joined with no separator. When saving is off, the result is an
			// empty string.
			StringBuilder builder = new StringBuilder();
			if (SavedData != null)
			{
				foreach (string datum in SavedData)
				{
					builder.Append(datum);
				}
			}
			return builder.ToString();
		}
		/// <summary>
		/// Walks the store path and the argument tree together. A plain node writes its name and
		/// recurses with two more spaces of indent. An enumerator node writes each key, or "#n" for
		/// an unnamed entry, followed by either the scalar or the nested output.
		/// </summary>
		void ArgDataToString(StringBuilder builder, StorePathNode storePath, IArgumentData args, string indent, bool newLine)
		{
			if (storePath != null)
			{
				string firstIndent = "";
				if (newLine) firstIndent = indent;
				if (!storePath.IsEnumerator)
				{
					builder.Append(firstIndent+storePath.NodeName);
					if (storePath.Next == null)										// no more to store
					{
						if(args.IsScalar && args.ScalarValue!=null)
						{ 
							builder.AppendLine(" " + args.ScalarValue.ToString());
						}
						else
						{
							builder.AppendLine("");
						}
					}
					else
					{
						ArgDataToString(builder, storePath.Next, args, indent+"  ", false);
					}
				}
				else
				{
					int countOfValues = 0;
					foreach (var argPair in args.IdValues)
					{
						if (argPair.Key != null)
						{
							builder.Append(indent+argPair.Key);
						}
						else
						{
							// countOfValues counts every entry, named ones included, so the third
							// entry gets "#2" even when the entries before it have keys.
							builder.Append(firstIndent+"#"+countOfValues.ToString());
						}
						if (argPair.Value.IsScalar && argPair.Value.ScalarValue!=null)
						{
							builder.AppendLine("    " + argPair.Value.ScalarValue.ToString());
						}
						else
						{
							ArgDataToString(builder, storePath.Next, argPair.Value, indent + "  ", false);
						}
						++countOfValues;
					}
				}
			}
		}
	}
}
