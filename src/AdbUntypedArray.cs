/*
 * Abstract base for arrays handled without their element types. It declares value access through
 * an id array and position, XML loading and output, traversal, output deletion and argument
 * extraction, all for derived arrays to implement.
 */
using System;
using System.Xml.Linq;



using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
	public abstract class UnTypedArray : IAdbBaseObject
	{
		public abstract object Value(object[] id, int currentIndex);
		public abstract void SetValue(object[] id, int currentIndex, object newValue);
		public abstract void RestoreValue(object[] id, int currentIndex, object newValue);
		public abstract object ExecuteMethod(object[] id, int currentIndex, object[] arguments);
		public abstract void SetValue(System.Xml.XmlReader reader, AdbGuidCache guidCache);
		public abstract string OutputString(AdbGuidCache guidCache);
		public abstract void Traverse();
		public abstract bool DeleteAllOutput(Int32 mask = (Int32)TraverseMask.TR_EVERYTHING);

		public abstract IArgumentData GetArgs(XElement elemData, string datatype);
		/// <summary>
		/// The default ignores includeNullData and defers to the two-argument overload; a derived
		/// array must override this to make use of the flag.
		/// </summary>
		public virtual BelneLia.Adb.Interfaces.IArgumentData GetArgs(XElement elemData, string datatype, bool includeNullData)
		{
			return GetArgs(elemData, datatype);
		}

	}
}
