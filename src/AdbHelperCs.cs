using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// The explicit values fix each member's number regardless of declaration order.
    /// </summary>
    public enum PropDataType
    {
        Int = 0,
        Double = 1,
        String = 2
    }

    /// <summary>
    /// The explicit values fix each member's number regardless of declaration order.
    /// </summary>
    public enum PNodeType
    {
        IdList = 0,
        Property = 1,
        NodeList = 2,
        CrossSet = 3
    }

    /// <summary>
    /// Members without a value count up from the previous one: Area = 1, Composition = 2, and so on
    /// up to Cust1HeatFluxAreaDoNotUse = 95. The EE members are the only negative values.
    /// </summary>
    public enum PhysicalType
    {
        EECostPerTime = -3,
        EECost = -2,
        EEWeight = -1,
        Unitless = 0,
        Area = 1,
        Composition,
        Density,
        Diffusivity,
        Energy,
        Enthalpy,
        Entropy,
        Fiscal,
        Flow,
        MassFlow,
        MoleFlow,
        VolumeFlow,
        EnthalpyFlow,
        Force,
        MoleHeatCapacity,
        HeatTransCoeff,
        Length,
        Mass,
        Power,
        Pressure,
        SurfaceTension,
        Temperature,
        ThermalConductivity,
        Time,
        Velocity,
        Viscosity,
        Volume,
        Frequency,
        UnitPrice,
        EnergyPrice,
        DeltaTemp,
        Angle,
        Head,
        BondWorkIndex,
    FilterResistance,
    SpecificFilterResistance,
    MoleDensity,
    MassDensity,
    MoleEnthalpy,
    MassEnthalpy,
    MoleEntropy,
    MassEntropy,
    MoleVolume,
    Dimensionless,
    DipoleMoment,
    SolubilityParameter,
    ElectricPower,
    ElectricityPrice,
    MassHeatCapacity,
    UA,
    MoleHoldup,
    Work,
    Heat,
    AreaPrice,
    VolumePrice,
    ItemPrice,
    NumConcentration,
    MassConcentration,
    InverseTime,
    LnInverseTime,
    Flux,
    AreaUsage,
    VolumeUsage,
    MoleConcentration,
    PowerVolume,
    MassTransferCoeff,
    SpecificArea,
    InverseLength,
    ChromaticVelocity,
    MassFlux,
    SoventPerm,
    SolutePerm,
    WaterRate,
    PressureDropPerHeight,
    PressureDrop,
    PackFactor,
    NumConcentrationRate,
    InverseArea,
    VolumeHeatCapacity,
    HeatFlux,
    InverseTemperature,
    InversePressure,
    TemperatureVolume,
    VFlowPerLenght,
    Contents,
    PopDensity,
    InverseHeatCapacity,
    VolumeEnthalpy,
    MoleFlowLength,
    MolarPerm,
    Cust1CapacityDoNotUse,
    Cust1GRateDoNotUse,
    DesignPressure,
    Cust1PressureDropPerLengthDoNotUse,
    Cust1HeatFluxAreaDoNotUse,
    /// <summary>
    /// Pinned at 100, leaving 96–99 free. A fifth member inserted before this one would silently
    /// take 100 as well, since C# allows duplicate enum values.
    /// </summary>
    VFlowRPM=100,
    FFactor,
    MassCycl,
    MoleCycl,
    VolumeCycl,
    EnthalpyCycl,
    MassOper,
    MoleOper,
    VolumeOper,
    EnthalpyOper,
    RhoVSqared,
    SoundLevel,
    MomentOfInertia,
    Voltage,
    Current,
    MassVolume,
    MassPerLength,
    EnergyVolume,
    SiemensM,
    CostRate,
    FluxHeatArea,
    FluxMole,
    HeatRateV,
    MoleReactionRate,
    MoleReactionRateW,
    MolePrice,
    VolumeHtrCoeff,
    PowerArea,
    PowerMass,
    MassEmission,
    InverseVelocity,
    SpecMatRes,
    Acceleration,
    MassContent,
    AreaSquaredTime,
    MoleArea,
    WeirLoad,
    DowncomerLoad,
    ShortLength,
    MoleWeight,
    FS,
    MassFlowArea,
    VolumeGFlow,
    /// <summary>
    /// Pinned at 145, after VolumeGFlow = 142, so GrowthRate = 146. A third member added after
    /// VolumeGFlow would duplicate 145.
    /// </summary>
    InverseHeatTransCoeff=145,
    GrowthRate
    }


    /// <summary>
    /// ComVisible(false) keeps this struct out of the COM type library even if the assembly is
    /// COM-visible. Being a struct, it is copied on assignment.
    /// </summary>
    [ComVisible(false)]
    public struct AdbConchk {
        public string name;
        public Boolean isInput;
        public Nullable<Int32> maxConnect;
        public Int32 streamType;
        public string description;
    }

    /// <summary>
    /// Delegate type for call back 
    /// </summary>
    public delegate void AdbSetObjectValueDelegate(Object obj);

    /// <summary>
    /// delegate for caller for requesting value
    /// </summary>
    /// <returns>value</returns>
    public delegate Object AdbGetObjectValueDelegate();

    /// <summary>
    /// for caller for letting the value is being changed
    /// </summary>
    public delegate void AdbOnSetObjectValueDelegate();

    /// <summary>
    /// delegate for locating an object by its path in a summary file
    /// </summary>
    public delegate AdbBase FindAdsObject(AdbSummaryFileReader reader, string path);

    /// <summary>
    /// interface must be implemented for ADB Data Model
    /// </summary>
    public interface IAdbDataModel
    {
        Guid DataModelGuid { get; }

        Guid VersionGuid { get; }

        string[] dllNames { get; } // dll directory where this data model is   

        string topRecordDll { get; } // dll name for top record

        string topRecordClass { get; } // class name for top record

        string cpp_HName { get; }

        string cpp_CppName { get; }

        string cs_Name { get; }

        string c_HName { get; }

        string c_CName { get; }

        string c_IncName { get; }

        string c_FName { get; }

        string c_FIncName { get; }

        string excelReportName { get; }
        
        string xmlReportName { get; }

        string c_F64IncName { get; }

        string c_F64Name { get; }
    }

    /// <summary>
    /// Implemented by a data model to supply the GUID of its top record and to build that record
    /// around a new AdbTop handle.
    /// </summary>
    public interface IAdbTopRecordInfo
    {
        /// <summary>
        /// guid of the top record
        /// </summary>
        /// <returns></returns>
        Guid TopRecordGuid();

        /// <summary>
        /// create a new top record
        /// </summary>
        /// <param name="top">handle to a new top record in ADB</param>
        /// <returns>AdbBaseRecord created</returns>
        AdbBaseRecord CreateTopRecord(AdbTop top);
    }

    /// <summary>
    /// interface for AdbObject in C# layer, which 
    /// should be inherited from by all Object class in C#
    /// </summary>
    public interface IAdbBaseObject
    {
        /// <summary>
        /// Get the value of the node specified by id
        /// </summary>
        /// <param name="id">id of the node</param>
        /// <param name="currentIndex">don't provide this</param>
        /// <returns>Value of the node</returns>
        Object Value(Object[] id, int currentIndex);


        /// <summary>
        /// Set the value of the node specified by id
        /// </summary>
        /// <param name="id">id of the node</param>
        /// <param name="currentIndex">don't take care of this</param>
        /// <param name="newValue">value to set</param>
        void SetValue(Object[] id, int currentIndex, Object newValue);

        /// <summary>
        /// RestoreValue sets the actual value without checking the state 
        /// to determine if this is a legal action to perform and it does
        /// no other work.
        /// </summary>
        /// <param name="id">id of the node</param>
        /// <param name="currentIndex">don't take care of this</param>
        /// <param name="newValue">value to set</param>
        void RestoreValue(Object[] id, int currentIndex, Object newValue);

        /// <summary>
        /// execute a method
        /// </summary>
        /// <param name="id">id of node where the function is defined</param>
        /// <param name="currentIndex">don't take care of this</param>
        /// <param name="arguments">arguments for function call</param>
        /// <returns></returns>
        Object ExecuteMethod(Object[] id, int currentIndex, Object[] arguments);

        /// <summary>
        /// set values inside node by using reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="guidCache"></param>
        void SetValue(XmlReader reader, AdbGuidCache guidCache);

        /// <summary>
        /// create string which will be written into xml file during writing
        /// </summary>
        /// <param name="guidCache"></param>
        /// <returns></returns>
        string OutputString(AdbGuidCache guidCache);

        /// <summary>
        /// traverse all object tree
        /// </summary>
        void Traverse();

        /// <summary>
        /// Delete Output from every cells
        /// </summary>
        bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING);
        

    }

}
