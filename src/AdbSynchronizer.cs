using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using BelneLia.Adb.Interfaces;
using Belnelia.Adb.AdbConfigOptions;

namespace BelneLia.Adb.CsLayer
{
	/// <summary>
	/// One SyncOut's write, covering change numbers FirstChangeNumber to LastChangeNumber
	/// inclusive, and where its records and guid dictionary sit in the data and guid maps.
	/// </summary>
	public class StatusSection
	{
		public Int64 FirstChangeNumber { get; set;}
		public Int64 LastChangeNumber { get; set;}
		public Int64 GuidFileOffset { get; set; }
		public Int64 GuidFileLength { get; set; }
		public Int64 DataFileOffset { get; set; }
		public Int64 DataFileLength { get; set; }
		public Int64 NewGuidFileExpandCount { get; set; }		// if = -1, no new map
		public Int64 NewDataFileExpandCount { get; set; }		// if = -1, no new map
		public StatusSection()
		{
			NewDataFileExpandCount = -1;
			NewGuidFileExpandCount = -1;
		}
	}
	/// <summary>
	/// The content of the status map. Sections are listed in the order SyncOut appended them.
	/// </summary>
	public class SyncStatus
	{
		public Int64 NextChangeNumber { get; set; }
		public Int64 NextOpenGuidLocation { get; set; }
		public Int64 NextOpenDataLocation { get; set; }
		public Int32 NumberOfSections { get; set; }
		public List<StatusSection> Sections { get; set; }

		public SyncStatus()
		{
			Sections = new List<StatusSection>();
		}
	}

	[Guid("BBBB9796-3B88-465E-B815-33371D7E9320")]
	[ComVisible(true)]
	public class AdbSynchronizer:AdbBase
	{
		public class WriteSync : ShouldBase
		{
			public override bool Test()
			{
				bool retVal = false;
				AdbOption opt = AdbOptions.GetOption("debug");
				if(opt!=null)
					retVal = opt.HasSubOption("sync");
				return retVal;
			}
		}
		private static WriteSync _writeSync = new WriteSync();
        /// <summary>
        /// Indexed by FileUsage: Status 20480, Data 50000000, GuidCache 5000000. Reordering
        /// FileUsage changes which size each map gets.
        /// </summary>
        protected static long[] filesize = new long[] { 20480, 50000000, 5000000 };    // one little piece for the synchronization logic, then one big piece for one kind of data, and one medium piece for another kind of data
		private string _pathToFile;
		private Mutex fileMutex = null;
        protected string[] _ident = new string[2];				// A Client has to set this from AdbRecord: first is {f5891c39-6031-4cc5-aac2-e1ced53d23ba}==ap, second is its AP_ACCESS_NAME

		/// <summary>
		/// Indexed by FileUsage like filesize, and filled lazily by ShareFile.
		/// </summary>
		protected ExpandableMemoryMappedFile[] shareFiles = new ExpandableMemoryMappedFile[] {null, null, null};
		/// <summary>
		/// The order is the index into filesize and shareFiles. Mutex has no entry there; this
		/// class uses it only to build a name.
		/// </summary>
		protected enum FileUsage {	Status, Data, GuidCache, Mutex};
		protected enum Role { This, Other };
		protected SyncStatus myStatus = new SyncStatus();
		protected SyncStatus otherStatus = new SyncStatus();
		public AdbSynchronizer(AdbTop top, Guid? existingGuid) : base(top, existingGuid) { }
		public AdbSynchronizer(AdbTop top) : base(top) { }
		public AdbSynchronizer() : base() { }
        public string[] Ident { get { return _ident; } set { _ident = value; if(_ident!=null && _ident.Any()) DebugLog.Role = _ident[0]; } }
		/// <summary>
		/// Only the bare name is kept, so "C:\x\model.adb" becomes "model". Processes using the
		/// same name in different folders share the same maps and mutex.
		/// </summary>
		public string PathToFile { get { return _pathToFile; } set { _pathToFile = Path.GetFileNameWithoutExtension(value); DebugLog.PathToFile = _pathToFile; } }
		public static bool ShouldWriteSyncStuff { get { return _writeSync.Should; } }
		public static int NumComponents(AdbTop top)
		{
			int numComps = 0;
			IAdbRecord topRec = top.TopRecord();
			if (topRec != null)
			{
				IAdbRecord pa = topRec.ScalarReference("6139AB55-36B8-4F11-B965-BE9AF1398548");
				if (pa != null)
				{
					numComps = (int)pa.ExecutePath(new object[] { "C833291D-678B-43FB-BEE6-DDA52261EFCC", "9C5CDE8A-02AC-4CA7-8E30-7FF416471742" }, null);
				}
			}
			return numComps;
		}
		public override bool ShouldBeInRecordMap { get { return false; } }				// synchronizer is never peer's record, even if name attribute is set
		/// <summary>
		/// With PathToFile "model" this gives "modelStatus", "modelData", "modelGuidCache" or
		/// "modelMutex".
		/// </summary>
		protected string ShareFileName(FileUsage usage) { return PathToFile + usage.ToString(); }
		protected ExpandableMemoryMappedFile ShareFile(FileUsage usage)
		{
			ExpandableMemoryMappedFile share;
			share = shareFiles[(int)usage];
			if(share==null)
			{
				// Each map is opened once per instance, at the size filesize gives for its usage.
				share = new ExpandableMemoryMappedFile(ShareFileName(usage), filesize[(int)usage]);
				shareFiles[(int)usage] = share;
			}
			return share;
		}
		/// <summary>
		/// Layout: three Int64 and one Int32 (28 bytes), then 64 bytes (eight Int64) per section.
		/// Section 2 starts at 28 + 2*64 = 156, so the initial 20480 bytes hold at most 319
		/// sections.
		/// </summary>
		protected SyncStatus GetSyncState()
		{
			SyncStatus status = new SyncStatus();
			try
			{
				using (MemoryMappedViewStream stream = ShareFile(FileUsage.Status).CreateViewStream())
				{
					// A shorter view leaves the defaults: change number 0 and no sections.
					if(stream.Length>=24)					// can't read if empty
					{
						using (BinaryReader reader = new BinaryReader(stream))
						{
							status.NextChangeNumber = reader.ReadInt64();
							status.NextOpenGuidLocation = reader.ReadInt64();
							status.NextOpenDataLocation = reader.ReadInt64();
							status.NumberOfSections = reader.ReadInt32();
							for(int i=0;i < status.NumberOfSections; ++i)
							{
								StatusSection sec = new StatusSection();
								sec.FirstChangeNumber = reader.ReadInt64();
								sec.LastChangeNumber = reader.ReadInt64();
								sec.GuidFileOffset = reader.ReadInt64();
								sec.GuidFileLength = reader.ReadInt64();
								sec.DataFileOffset = reader.ReadInt64();
								sec.DataFileLength = reader.ReadInt64();
								sec.NewGuidFileExpandCount = reader.ReadInt64();
								sec.NewDataFileExpandCount = reader.ReadInt64();
								status.Sections.Add(sec);
							}
						}
					}
				}
			}
			catch(Exception)
			{
				throw;
			}
			return status;
		}
		protected void PutSyncState(SyncStatus status)
		{
			try
			{
				using (MemoryMappedViewStream stream = ShareFile(FileUsage.Status).CreateViewStream())
				{
					using (BinaryWriter writer = new BinaryWriter(stream))
					{
						writer.Write(status.NextChangeNumber);
						writer.Write(status.NextOpenGuidLocation);
						writer.Write(status.NextOpenDataLocation);
						// GetSyncState reads back exactly this many sections, so this count has to
						// agree with the list written below.
						writer.Write(status.NumberOfSections);
						foreach (var sec in status.Sections)
						{
							writer.Write(sec.FirstChangeNumber);
							writer.Write(sec.LastChangeNumber);
							writer.Write(sec.GuidFileOffset);
							writer.Write(sec.GuidFileLength);
							writer.Write(sec.DataFileOffset);
							writer.Write(sec.DataFileLength);
							writer.Write(sec.NewGuidFileExpandCount);
							writer.Write(sec.NewDataFileExpandCount);
						}
					}
				}
			}
			catch(Exception)
			{
				throw;
			}
		}
		void GetFileMutex()
		{
			// The base class lock is taken before the named mutex, and ReleaseFileMutex releases
			// them in reverse order.
			TakeMutex();
			if (fileMutex == null)
			{
				string mutexName = ShareFileName(FileUsage.Mutex);
				if (!Mutex.TryOpenExisting(mutexName, out fileMutex))
				{
					if (ShouldWriteSyncStuff) DebugLog.WriteDebug("    Creating Mutex: " + mutexName);
					bool createdNew;
					// A new mutex is already owned through initiallyOwned. If another process
					// created it after TryOpenExisting failed, createdNew is false, ownership is
					// not granted, and we have to wait.
					fileMutex = new Mutex(true, mutexName, out createdNew);
					if (!createdNew)
					{
						fileMutex.WaitOne();
					}
				}
				else
				{
					// The named mutex is shared by every process using the same file name. Each
					// acquire here is matched by one ReleaseMutex in ReleaseFileMutex.
					fileMutex.WaitOne();
					if (ShouldWriteSyncStuff) DebugLog.WriteDebug("    Acquired Mutex: " + mutexName);
				}
			}
			else
			{
				fileMutex.WaitOne();
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("    Acquired Mutex");
			}
		}
		void ReleaseFileMutex()
		{
			if (fileMutex != null)
			{
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("    Releasing Mutex: ");
				fileMutex.ReleaseMutex();
			}
			ReleaseMutex();
		}
		// AdbSynchronize.SyncOut() writes all changes to the share file so another process can see it.  The process has to be single-threaded, so don't need to worry about multiple Top users here
		// The client has to monitor GetChangeNumber and make a decision about when to synchronize out, based on a perceived need to synchronize.  This might be every field write,
		//		but could be less frequently
		[AdbMethodIdent("E57E37A3-EFC3-4A66-AAC3-F74C9357C693")]
		public void SyncOut()
		{
			GetFileMutex();
			try
			{
				myStatus = GetSyncState();
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("     MyNextChange " + Top.NextChangeNumber.ToString() + " fileNextChange " + myStatus.NextChangeNumber.ToString());
				// Say the file's next change is 40 and ours is 45. Then a section covering changes
				// 40 to 44 is appended, and the file's next change becomes 45.
				if (Top.NextChangeNumber > myStatus.NextChangeNumber)
				{   // next change is where I was last time.  If I have a bigger change number, write what I have, from where that place was in the file to where I am log
					Top.PurgeCacheIncremental(myStatus, ShareFileName(FileUsage.Data), ShareFile(FileUsage.Data), ShareFile(FileUsage.GuidCache));
					PutSyncState(myStatus);
					if (ShouldWriteSyncStuff)
					{
						// PurgeCacheIncremental has just appended a section, so the last index
						// exists.
						StatusSection lastSection = myStatus.Sections[myStatus.NumberOfSections - 1];
						DebugLog.WriteDebug("    Wrote section number " + (myStatus.NumberOfSections - 1).ToString() + " from " + lastSection.FirstChangeNumber.ToString() + " to " + lastSection.LastChangeNumber.ToString());
					}

				}
			}
			catch(Exception e)
			{
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("Exception: " + e.Message);
				throw;
			}
			finally
			{
				ReleaseFileMutex();
			}
		}
		// AdbSynchronize.SyncIn() reads all changes in the share file, for other processes, that are newer than what it previously saw
		[AdbMethodIdent("EFB6E63E-D29B-4495-B056-BAA7DF249A1A")]
		public void SyncIn()
		{
			GetFileMutex();
			try
			{
				myStatus = GetSyncState();
				// Passes along the expand count the writer recorded, or 0 when there are no
				// sections, before any section is read at its offsets.
				ShareFile(FileUsage.Data).WasExpanded((myStatus.Sections.Count == 0) ? 0 : myStatus.Sections.Last().NewDataFileExpandCount);
				ShareFile(FileUsage.GuidCache).WasExpanded((myStatus.Sections.Count == 0) ? 0 : myStatus.Sections.Last().NewGuidFileExpandCount);
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("       MyNextChange " + Top.NextChangeNumber.ToString() + " fileNextChange " + myStatus.NextChangeNumber.ToString());
				// Reads only when another process has written changes past our own counter.
				if (myStatus.NextChangeNumber > Top.NextChangeNumber)
				{	// read everything!
					// Sections are read in write order, so a record changed in two sections ends
					// up with the later values.
					foreach (StatusSection sec in myStatus.Sections)
					{
						if (ShouldWriteSyncStuff) DebugLog.WriteDebug("   ReadSection from change " + sec.FirstChangeNumber.ToString() + " to " + sec.LastChangeNumber.ToString());
						Top.Reconnect(sec, ShareFile(FileUsage.Data), ShareFile(FileUsage.GuidCache));
						if (ShouldWriteSyncStuff) DebugLog.WriteDebug("       Now my next change is " + Top.NextChangeNumber.ToString());
					}
					// now that it is read, clear the status so next time it is incremental
					myStatus.NextOpenDataLocation = myStatus.NextOpenGuidLocation = 0;
					myStatus.NumberOfSections = 0;
					myStatus.Sections.Clear();
					PutSyncState(myStatus);				// Last thing is to update the status.  That way when a destructor does an update (in TWO processes), the other process will know not to bother
				}
			}
			catch(Exception e)
			{
				if (ShouldWriteSyncStuff) DebugLog.WriteDebug("Exception: " + e.Message);
				throw;
			}
			finally
			{
				ReleaseFileMutex();
			}
		}
		[AdbMethodIdent("288A4ABC-20D2-4A18-8D99-486ACE375643")]
		public void ShutDown()
		{
			GetFileMutex();
			try
			{
				// Writes all zeros. The next SyncOut then starts from change 0 and writes every
				// record numbered 0 or more. A SyncIn reads nothing while its own counter is 0 or
				// more.
				myStatus = new SyncStatus();						// clear out, tell the other guy there was overflow
				PutSyncState(myStatus);
			}
			finally
			{
				ReleaseFileMutex();
			}
		}
		//
		//	Purge crosses any index file, to remove records that are known but not validly represented on disk.  
		//		It will not remove them from the guid cache or from data store.  
		//		Then it saves the data store.
		// Client must somehow determine if he is REALLY going to close all his connections. Before he does, he should call both of these methods. If Adb
		//		Expert Connections still exist, they will return random or invalid data. They have a pointer to the data in the file.
		[AdbMethodIdent("36CEB77F-CD03-44D0-BAE9-773E6418635C")]
		public int RemoveOrphanRecords()
		{
			int numRemoved = Top.Compact();
			return numRemoved;
		}
	}
}
