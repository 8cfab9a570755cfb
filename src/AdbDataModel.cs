/*
 * Describes the data model to its host through IAdbDataModel, using fixed values: two constant
 * Guids, the DLL list, the assembly and class of the top record, the names of the generated C++,
 * C#, C and include files, and the names of an Excel report and an XML report. Every property is a
 * read-only getter, and the class holds no state.
 */
using System;
using BelneLia.Adb.Interfaces;
using AdsDataMap;

namespace BelneLia.Adb.CsLayer
{
    internal class AdbDataModel : IAdbDataModel
    {
        #region IAdbDataModel Members

        public Guid DataModelGuid
        {
            get { return new Guid("44DF08D2-406F-486D-9D84-3BFA30AB03EB"); }
        }

        public Guid VersionGuid
        {
            get { return new Guid("6C01DFE5-6750-49DD-AB52-CE82EC548E69"); }
        }

        /// <summary>
        /// A new array is built on each call, so a caller that changes its element does not affect
        /// what later calls return.
        /// </summary>
        public string[] dllNames
        {
            get { return new string[] { "AdbDataModel.dll" }; }
        }

        public string topRecordDll
        {
            get { return "AdbDataModel.dll"; }
        }

        /// <summary>
        /// This is a namespace-qualified class name, paired with the assembly file named by
        /// topRecordDll.
        /// </summary>
        public string topRecordClass
        {
            get { return "BelneLia.Adb.DataModel.AdbDataModelTopRecord"; }
        }

        public string cpp_HName
        {
            get { return "AcppWritten.h"; }
        }
        public string cpp_CppName
        {
            get { return "AcppWritten.cpp"; }
        }
        public string cs_Name
        {
            get { return "AcsWritten.cs"; }
        }
        public string c_HName
        {
            get { return "AcWritten.h"; }
        }
        public string c_CName
        {
            get { return "AcWritten.cpp"; }
        }
        public string c_IncName
        {
            get { return "AcWritten.inc"; }
        }
        public string c_FName
        {
            get { return "AfWritten.cpp"; }
        }
        public string c_F64Name
        {
            get { return "Af64Written.cpp"; }
        }
        public string c_FIncName
        {
            get { return "AfWritten.inc"; }
        }
        public string c_F64IncName
        {
            get { return "Af64Written.inc"; }
        }
        public string excelReportName
        {
            get { return "AspenDataShare_DataModel.xlsx"; }
        }
        public string xmlReportName
        {
            get { return "AspenDataShare_DataModel.xml"; }
        }
        #endregion
    }

}
