/*
 * Declares record classes of the data model, each derived from AdbBase and built from the owning
 * AdbTop and an optional existing guid, which every constructor passes straight to the base. The
 * top record links to the flowsheet, a string-keyed array of AdbUtility records, the component
 * list and the case; each linked field carries its own AdbFieldIdent guid.
 */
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
        [AdbFieldIdent("149049BB-DB00-453C-9F0A-CE5F829DFA6A")]
        public AdbFlowsheet Flowsheet;

        /// <summary>
        /// Keyed by string, with AdbUtility records as values; AdbSummaryRecords.cs declares
        /// AdbUtility.
        /// </summary>
        [AdbFieldIdent("33e94165-5c8b-440a-ba1c-a454c994b8ae")]
        public AdbBaseArray<String, AdbUtility> Utilities;

        [AdbFieldIdent("6139AB55-36B8-4F11-B965-BE9AF1398548")]
        public AdbComponents Components;

        [AdbFieldIdent("0B6F4A61-7C2E-4E8D-9B3A-5D1C2E7F8A90")]
        public AdbCase Case;

        public AdbDataModelTopRecord(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }

    /// <summary>
    /// The components of the simulation
    /// </summary>
    [ComVisible(true)]
    [Guid("E44746EA-FB18-47FA-8D47-975D3ABFBE06")]
    public class AdbComponents : AdbBase
    {
        [AdbFieldIdent("C833291D-678B-43FB-BEE6-DDA52261EFCC")]
        public AdbBaseArray<String, String> Names;

        public AdbComponents(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }

    /// <summary>
    /// The case as an SQL case store knows it
    /// </summary>
    [ComVisible(true)]
    [Guid("cb4da740-f76b-47f8-bfc5-824bffbc77dc")]
    public class AdbCase : AdbBase
    {
        public AdbCase(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }

        /// <summary>
        /// Unlike the fields above, this property has no AdbFieldIdent guid.
        /// </summary>
        public string DBGuid { get; set; }
    }
}
