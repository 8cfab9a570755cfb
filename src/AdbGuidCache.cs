/*
 * Gives each Guid a sequential integer index and saves that mapping as XML. On the writing side,
 * GetIndexForGuid and AddRecordGuids grow the Guid-to-index dictionary, and Write emits it as a
 * GuidDictionary element. On the reading side, Read fills a separate index-to-Guid array that
 * GetGuidForIndex serves. NameGuidWrite pulls a trace Guid and name out of a named option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Diagnostics.Eventing.Reader;

namespace BelneLia.Adb.CsLayer
{
	public class AdbGuidCache
	{
		Dictionary<Guid, Int32> _guidToIndex = new Dictionary<Guid, int>();
		Int32 _currentCount = 0;
		Guid[] _indexToGuid = null;

		public AdbReferenceFixups Fixups { get; set; }
		/// <summary>
		/// Serves only the array filled by Read; an index outside 0 to count-1 gives Guid.Empty
		/// instead of throwing.
		/// </summary>
		public Guid GetGuidForIndex(Int32 index)
		{
			Guid retval = Guid.Empty;
			if (index < _currentCount && index >= 0)
			{
				retval = _indexToGuid[index];
			}
			return (retval);
		}
		/// <summary>
		/// Indexes are handed out in first-seen order: a new Guid gets the next number (0, then 1,
		/// ...), and a known Guid keeps the index it already has.
		/// </summary>
		public Int32 GetIndexForGuid(Guid guid)
		{
			Int32 retval;
			if (!_guidToIndex.TryGetValue(guid, out retval))
			{
				retval = _currentCount++;
				_guidToIndex[guid] = retval;
			}
			return (retval);
		}
		/// <summary>
		/// Returns -1 when the Guid is not yet indexed, and adds nothing.
		/// </summary>
		public Int32 ExistingIndexForGuid(Guid guid)
		{
			Int32 retval;
			if (!_guidToIndex.TryGetValue(guid, out retval))
			{
				retval = -1;
			}
			return (retval);
		}

		public class RecordClassGuidInfo
		{
			public Type classType;
			public Guid classGuid;
			public Int32 classIndex;
			public Int32 recordIndex;
			public AdbBaseRecord record;
		};

		/// <summary>
		/// The record Guid is indexed before the class Guid, which comes from the class's own
		/// GuidAttribute; inherited attributes are not read. Fields are added only when the class
		/// Guid is new, so once per class. For example, a first record may get 0 and its class 1,
		/// while a second record of that class gets the next index and reuses 1.
		/// </summary>
		public RecordClassGuidInfo AddRecordGuids(Guid recordGuid, AdbRecordRef recRef)
		{
			RecordClassGuidInfo retval = new RecordClassGuidInfo();
			retval.recordIndex = GetIndexForGuid(recordGuid);
			retval.classType = recRef.Record.GetType();
			Object[] atts = retval.classType.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
			if (atts.Length != 1)
			{
				throw (new AdbException(null, "Class " + retval.classType.Name + " does not have exactly one Guid Attribute"));
			}
			System.Runtime.InteropServices.GuidAttribute recGuidAttr = (System.Runtime.InteropServices.GuidAttribute)(atts[0]);
			retval.classGuid = Guid.Parse(recGuidAttr.Value);
			retval.classIndex = ExistingIndexForGuid(retval.classGuid);
			retval.record = recRef.Record;
			if (retval.classIndex == -1)
			{
				retval.classIndex = GetIndexForGuid(retval.classGuid);
				recRef.Record.AddFieldsToGuidCache(this);
			}
			return (retval);
		}

		public void Write(StreamWriter sw)
		{
			// The count includes AdbTop.AdbUnknownGuid even though the loop skips it, so Read
			// sizes its array to span that index and leaves that slot as Guid.Empty.
			sw.Write("\r\n <GuidDictionary count=\"{0}\">", _guidToIndex.Count);
			foreach (KeyValuePair<Guid, int> pr in _guidToIndex)
			{
				if (!pr.Key.Equals(AdbTop.AdbUnknownGuid))
				{
					sw.Write("\r\n  <Guid value=\"{0}\" int=\"{1}\"/>", pr.Key, pr.Value);
				}
			}

			sw.Write("\r\n </GuidDictionary>");
		}

		/// <summary>
		/// Expects the reader on the GuidDictionary start tag. Entries are placed by their int
		/// attribute rather than by order, and entries beyond count are ignored. The first end tag
		/// stops the loop, which fits the self-closing entries that Write produces.
		/// </summary>
		public void Read(XmlReader reader)
		{
			_currentCount = Int32.Parse(reader["count"]);
			if (_currentCount < 0)
			{
				throw (new AdbException(this, "GuidDictionary count " + _currentCount + " is negative"));
			}
			_indexToGuid = new Guid[_currentCount];

			reader.Read();		// move past guid dictionary tag

			int idx = 0;
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (reader.NodeType == XmlNodeType.Element && idx < _currentCount)
				{
					Int32 entryIndex = Int32.Parse(reader["int"]);
					if (entryIndex < 0 || entryIndex >= _currentCount)
					{
						throw (new AdbException(this, "GuidDictionary index " + entryIndex + " is outside the range 0 to " + (_currentCount - 1)));
					}
					_indexToGuid[entryIndex] = Guid.Parse(reader["value"]);
					idx++;
				}
				reader.Read();
			}
		}
	}

	internal class NameGuidWrite : Belnelia.Adb.AdbConfigOptions.ShouldBase
	{
		string _optionName;
		public Guid traceGuid = Guid.Empty;
		public string traceName = "";

		public NameGuidWrite(string optionName)
		{
			_optionName = optionName;
		}

		/// <summary>
		/// Returns true if a guid parses or a name is present. A bad guid leaves traceGuid as
		/// Guid.Empty, so an option with only a valid name still returns true.
		/// </summary>
		public override bool Test()
		{
			bool retval = false;
			Belnelia.Adb.AdbConfigOptions.AdbOption option = Belnelia.Adb.AdbConfigOptions.AdbOptions.GetOption(_optionName);
			if (option != null)
			{
				string s = option.SubOption("guid");
				if (s != null && Guid.TryParse(s, out traceGuid))
				{
					retval = true;
				}
				s = option.SubOption("name");
				if (s != null)
				{
					traceName = s;
					retval = true;
				}
			}
			return (retval);
		}
	}
}
