/*
 * Resolves Guid references between records. A reference is set at once when its target is already
 * current in AdbTop.RecordMap; otherwise it is queued. DoFixups later replays the queue and can
 * then drop every record not marked current.
 */
using System;
using System.Collections.Generic;

using BelneLia.Adb;


namespace BelneLia.Adb.CsLayer
{
	public class AdbReferenceFixups
	{
		AdbTop _top;

		class referenceFixup
		{
			public Guid reference { get; set; }
			public AdbSetObjectValueDelegate fixup { get; set; }
			public AdbOnSetObjectValueDelegate onset { get; set; }
		};
		List<referenceFixup> _fixups = new List<referenceFixup>();

		public AdbReferenceFixups(AdbTop top)
		{
			_top = top;
		}

		public void AddReferenceFixup(Guid reference, AdbSetObjectValueDelegate fixup, AdbOnSetObjectValueDelegate onset)
		{
			bool addToList = true;
			AdbRecordRef rec;
			if (_top.RecordMap.TryGetValue(reference, out rec) && rec.Current)
			{
				fixup(rec.Record);
				if (onset != null)
				{
					onset();
				}
				addToList = false;
			}
			if (addToList)
			{
				_fixups.Add(new referenceFixup { reference = reference, fixup = fixup, onset = onset });
			}
		}

		/// <summary>
		/// Each queued fixup runs with the record if it is present and current, else with null, and
		/// its onset runs after it. Untouched records are flagged Dead and their keys collected
		/// first, so removal happens only after the map has been enumerated.
		/// </summary>
		public void DoFixups(bool removeUntouched)
		{
			foreach (referenceFixup rf in _fixups)
			{
				object arg = null;
				AdbRecordRef rec;
				if (_top.RecordMap.TryGetValue(rf.reference, out rec) && rec.Current)
				{
					arg = rec.Record;
				}
				rf.fixup(arg);
				if (rf.onset != null)
				{
					rf.onset();
				}
			}

			if (removeUntouched)
			{
				List<Guid> untouched = new List<Guid>();
				foreach (KeyValuePair<Guid, AdbRecordRef> pr in _top.RecordMap)
				{
					if(!pr.Value.Current)
					{
						untouched.Add(pr.Key);
						pr.Value.Record.Dead = true;
					}
				}

				foreach (Guid guid in untouched)
				{
					_top.RecordMap.Remove(guid, -1);
				}
			}
		}
	}
}
