/*
 * Pairs a record with a Current flag, which starts true on construction.
 */
using System;

namespace BelneLia.Adb.CsLayer
{
    public class AdbRecordRef
    {
        public Boolean Current;
        public AdbBaseRecord Record;
        public AdbRecordRef(AdbBaseRecord record)
        {
            Record = record;
            Current = true;
        }
    }
}
