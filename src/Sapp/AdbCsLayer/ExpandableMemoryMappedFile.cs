using System.IO.MemoryMappedFiles;
using Belnelia.Adb.AdbConfigOptions;

namespace BelneLia.Adb.CsLayer
{
	public class ExpandableMemoryMappedFile
	{
		protected MemoryMappedFile _file;
		protected long _size;
		protected string _name;
		protected long _numExpansions;
		public long ExpandCount { get { return _numExpansions; } }
		public ExpandableMemoryMappedFile(string shareName, long initialSize)
		{
			_size = initialSize;
			_name = shareName;
			_file = MemoryMappedFile.CreateOrOpen(_name, _size);
		}
		public MemoryMappedFile File { get { return _file; } }
		public MemoryMappedViewStream CreateViewStream()
		{
			return _file.CreateViewStream();
		}
		public void Expand()
		{
			_size *= 2;
			_file.Dispose();
			++_numExpansions;
			string name = _name + _numExpansions.ToString();
			if (AdbSynchronizer.ShouldWriteSyncStuff)
				DebugLog.WriteDebug("    Expanding file: " + name + " to " + _size.ToString() + " bytes");
			_file = MemoryMappedFile.CreateOrOpen(name, _size);
		}
		public void WasExpanded(long expandCount)
		{
			if(_numExpansions<expandCount)
			{
				while(_numExpansions<expandCount)
				{
					_size *= 2;
					++_numExpansions;
				}
				_file.Dispose();
				string name = _name + _numExpansions.ToString();
				_file = MemoryMappedFile.OpenExisting(name);
			}
		}
	}
}
