/*
 * Wraps a named memory-mapped region that can be replaced by a larger one. Each expansion doubles
 * the size and opens a new name made of the base name plus the expansion count. Another process
 * that learns the count through WasExpanded can then reach the same region. For example, "XData"
 * at 5000000 bytes becomes "XData2" at 20000000 bytes after two expansions.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Belnelia.Adb.AdbConfigOptions;

namespace BelneLia.Adb.CsLayer
{
	public class ExpandableMemoryMappedFile
	{
		protected MemoryMappedFile _file;
		protected long _size;
		protected string _name;
		/// <summary>
		/// Also the suffix of the current map's name. It is 0 for the original, unsuffixed name.
		/// </summary>
		protected long _numExpansions;
		public long ExpandCount { get { return _numExpansions; } }
		public ExpandableMemoryMappedFile(string shareName, long initialSize)
		{
			_size = initialSize;
			_name = shareName;
			_file = CreateOrOpen(_name, _size);
		}
		// named maps exist only on Windows; elsewhere the name is a file in the temp folder that the processes share
		static MemoryMappedFile CreateOrOpen(string name, long size)
		{
			return OperatingSystem.IsWindows() ? MemoryMappedFile.CreateOrOpen(name, size)
				: MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, null, size);
		}
		public MemoryMappedFile File { get { return _file; } }
		public MemoryMappedViewStream CreateViewStream()
		{
			return _file.CreateViewStream();
		}
		public void Expand()
		{
			// The old map is disposed before the new one is created, and nothing here copies the
			// old contents across.
			_size *= 2;
			_file.Dispose();
			++_numExpansions;
			string name = _name + _numExpansions.ToString();
			if (AdbSynchronizer.ShouldWriteSyncStuff)
				DebugLog.WriteDebug("    Expanding file: " + name + " to " + _size.ToString() + " bytes");
			_file = CreateOrOpen(name, _size);
		}
		public void WasExpanded(long expandCount)
		{
			if(_numExpansions<expandCount)
			{
				// Replays the doublings another process already made, so the size and name match
				// its map. A count at or below the local one changes nothing.
				while(_numExpansions<expandCount)
				{
					_size *= 2;
					++_numExpansions;
				}
				_file.Dispose();
				string name = _name + _numExpansions.ToString();
				// On Windows, OpenExisting throws if no process still holds the map under that
				// name.
				_file = OperatingSystem.IsWindows() ? MemoryMappedFile.OpenExisting(name) : CreateOrOpen(name, _size);
			}
		}
	}
}
