/*
 * Declares the record classes for blocks, utilities and sensitivities, and the flowsheet that
 * holds them. Scalar fields are nullable, so a value that was never set stays null instead of
 * reading as zero or false. Fields that hold physical quantities name their PhysicalType in
 * AdbFieldIdent beside their guid. The flowsheet keeps its blocks and sensitivities in
 * string-keyed arrays and looks them up by path through FindBlock and FindSensitivity.
 */
using System;
using System.Runtime.InteropServices;
using BelneLia.Adb.CsLayer;

namespace BelneLia.Adb.DataModel
{
    /// <summary>
    /// A block of the simulation, filled from the summary file through the data map
    /// </summary>
    [ComVisible(true)]
    [Guid("26B15ED0-DA20-44BD-84ED-CB1D59CD5CF0")]
    public class AdbBlock : AdbBase
    {
        [AdbFieldIdent("9F54C472-2224-4C7D-8E62-07A6303DB4BF")]
        public String Name;

        [AdbFieldIdent("7B2065EE-3522-4EC6-A0B0-5123D680C764", PhysicalType = PhysicalType.Temperature)]
        public Double? Temperature;

        [AdbFieldIdent("E7898927-4761-4189-983B-0EB113F02200", PhysicalType = PhysicalType.Pressure)]
        public Double? Pressure;

        [AdbFieldIdent("00CB4134-C026-4123-A12E-47E075D9402B")]
        public Int32? NumberOfStages;

        [AdbFieldIdent("DFA9569D-8C1C-4090-9911-E245C203BFB9")]
        public Boolean? Converged;

        /// <summary>
        /// Values keyed by string, tagged with the same physical type as Temperature above.
        /// </summary>
        [AdbFieldIdent("8D23E72A-4D26-48FD-84B0-EB26E1FE2A6A", PhysicalType = PhysicalType.Temperature)]
        public AdbBaseArray<String, Double> StageTemperatures;

        public AdbBlock(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }

    /// <summary>
    /// A utility as the top record holds it, in its string-keyed Utilities array.
    /// </summary>
    [ComVisible(true)]
    [Guid("257c8c40-c2b9-4637-b569-06ae41819899")]
    public class AdbUtility : AdbBase
    {
        [AdbFieldIdent("F9812322-EFCD-4CE6-932E-344333287229")]
        public String Name;

        [AdbFieldIdent("0360BF10-9523-4BAD-9083-DD1F0C86FA6D", PhysicalType = PhysicalType.Power)]
        public Double? Duty;

        public AdbUtility(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }

    [ComVisible(true)]
    [Guid("67739DA2-5166-46CC-85F9-3D5B34ED483B")]
    public class AdbSensitivity : AdbBase
    {
        [AdbFieldIdent("90A02F2E-715E-4A0B-A54D-10B001AE98CB")]
        public AdbBaseArray<String, Double> Results;

        public AdbSensitivity(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }
    }

    /// <summary>
    /// The flowsheet: its blocks and sensitivities by path
    /// </summary>
    [ComVisible(true)]
    [Guid("684B9501-9916-4824-9534-3E8D68815E41")]
    public class AdbFlowsheet : AdbBase
    {
        [AdbFieldIdent("1393C50D-7926-4009-88C7-8C72AE087656")]
        public AdbBaseArray<String, AdbBlock> Blocks;

        [AdbFieldIdent("F8BBCA20-6528-437E-88B4-A862A5462D30")]
        public AdbBaseArray<String, AdbSensitivity> Sensitivities;

        public AdbFlowsheet(AdbTop top, Guid? existingGuid)
            : base(top, existingGuid)
        {
        }

        /// <summary>
        /// Gives null when Blocks is null, and, through the as cast, when ValueAt gives null or a
        /// value that is not an AdbBlock.
        /// </summary>
        [AdbMethodIdent("2E57A94E-2E85-45CC-AFC7-5CEF4B87AC24")]
        public AdbBlock FindBlock(string path)
        {
            return Blocks == null ? null : Blocks.ValueAt(path) as AdbBlock;
        }

        /// <summary>
        /// Same lookup as FindBlock, over Sensitivities.
        /// </summary>
        [AdbMethodIdent("0A576EED-2ABC-42FB-BEBB-C20C1EE53849")]
        public AdbSensitivity FindSensitivity(string path)
        {
            return Sensitivities == null ? null : Sensitivities.ValueAt(path) as AdbSensitivity;
        }
    }
}
