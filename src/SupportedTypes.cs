/*
 * Maps set headers, given as a keyword and type pair, to functions that find or create the
 * matching object in the reader's record tree. Each SupportedType pairs a DSetHeader with a
 * FindAdsObject delegate and an object name. Every finder starts from the reader's top record and
 * follows fixed Guid-string references or executes fixed Guid-string operations, passing the set
 * path where it is used. The Supported table covers several BLOCK types along with UTILITY and
 * SENSITIVITY.
 */
using BelneLia.Adb.Interfaces;


namespace BelneLia.Adb.CsLayer
{
    public class SupportedType
    {
        public DSetHeader Match { get; set; }
        public FindAdsObject GetObj { get; set; }
        public string ObjectName { get; set; }
        public Request StructuredRequest { get; set; }
    }

    class SupportedTypes
    {
        /// <summary>
        /// Follows a scalar reference from the top record and executes an operation on it with the
        /// path as the only argument. The result is null when it is not an AdbBase.
        /// </summary>
        private static AdbBase FindBlock(AdbSummaryFileReader reader, string path)
        { return reader.Top.TopRecord().ScalarReference("149049BB-DB00-453C-9F0A-CE5F829DFA6A").Execute("2E57A94E-2E85-45CC-AFC7-5CEF4B87AC24", new object[] { path }) as AdbBase; }
        /// <summary>
        /// Returns the same referenced record that FindBlock starts from, without using path.
        /// </summary>
        private static AdbBase FindFlowsheet(AdbSummaryFileReader reader, string path)
        { return reader.Top.TopRecord().ScalarReference("149049BB-DB00-453C-9F0A-CE5F829DFA6A") as AdbBase; }
        /// <summary>
        /// Looks up the utility by path. When nothing is found, it creates a record and passes the
        /// path and the new record to ExecutePath, then returns that new record.
        /// </summary>
        private static AdbBase FindUtility(AdbSummaryFileReader reader, string path)
        {
            IAdbRecord tr = reader.Top.TopRecord();
            IAdbRecord ut = tr.Reference(new object[] { "33e94165-5c8b-440a-ba1c-a454c994b8ae", path });
            if (ut == null)
            {
                ut = reader.Top.CreateRecord("257c8c40-c2b9-4637-b569-06ae41819899");
                tr.ExecutePath(new object[] { "33e94165-5c8b-440a-ba1c-a454c994b8ae", "3F9CB685-35D7-4328-B775-09BD12A7A1AE" },
                               new object[] { path, ut });

            }
            return ut as AdbBase;
        }

        /// <summary>
        /// Follows the same pattern as FindBlock but executes a different operation with the path.
        /// </summary>
        private static AdbBase FindSensitivity(AdbSummaryFileReader reader, string path)
        { return reader.Top.TopRecord().ScalarReference("149049BB-DB00-453C-9F0A-CE5F829DFA6A").Execute("0A576EED-2ABC-42FB-BEBB-C20C1EE53849", new object[] { path }) as AdbBase; }

        /// <summary>
        /// The two UTILITY entries have identical headers and differ only in their finder, so a
        /// lookup by header alone cannot tell them apart and the order of this array decides which
        /// one a search meets first. StructuredRequest is left unset in every entry.
        /// </summary>
        public static SupportedType[] Supported = {
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="RADFRAC"},  
                GetObj = FindBlock, 
                ObjectName="BLOCK_RADFRAC",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="UTILITY", pkwType=""}, 
                GetObj = FindUtility, 
                ObjectName="UTILITY",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="UTILITY", pkwType=""}, 
                GetObj = FindFlowsheet, 
                ObjectName="UTILITY",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="COMPR"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_COMPR",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="MCOMPR"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_MCOMPR",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="PUMP"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_PUMP",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="HEATX"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_HEATX",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="PETROFRAC"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_PETROFRAC",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="SENSITIVITY", pkwType=""}, 
                GetObj = FindSensitivity, 
                ObjectName="SENSITIVITY",
            },
            new SupportedType{
                Match = new DSetHeader(){pkw="BLOCK", pkwType="VALVE"}, 
                GetObj = FindBlock, 
                ObjectName="BLOCK_VALVE",
            },
            new SupportedType{
	        Match = new DSetHeader(){pkw="BLOCK", pkwType="FLASH2"},
		GetObj = FindBlock, 
		ObjectName="BLOCK_FLASH2",
	    },
            new SupportedType{
	        Match = new DSetHeader(){pkw="BLOCK", pkwType="HEATER"},
		GetObj = FindBlock, 
		ObjectName="BLOCK_HEATER",
	    }
	};
    };
}
