using System;
using System.Runtime.InteropServices;
using BelneLia.Adb.CsLayer;

namespace BelneLia.Adb.DataModel
{
    /// <summary>
    /// The top record of every database
    /// </summary>
    [ComVisible(true)]
    [Guid("fb058446-e81c-4e84-a1c6-57d0a3202bbe")]
    public class AdbDataModelTopRecord : AdbBase
    {
        public AdbDataModelTopRecord(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }
}
