/*
 * Exception whose message is the given error text prefixed with "Adb Exception: ".
 */
using System;

namespace BelneLia.Adb.CsLayer
{
	public class AdbException : Exception
	{
		public AdbException(object source, string error)
			:
			base("Adb Exception: " + error)
		{ }
	}
}
