/*
 * Generates C# wrapper classes from the data-model assembly, compiles them in memory with Roslyn
 * and drives a database through the loaded wrappers. It also checks the XML description of the
 * same assembly. A failed build in Compile stops the test with the compiler errors as its message.
 * Wrapper values are checked both through the wrappers and on the underlying records found through
 * the top.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class GeneratorTests
    {
        private const string TopRecordClass = "fb058446-e81c-4e84-a1c6-57d0a3202bbe";
        private static readonly string DataModelDll = Path.Combine(AppContext.BaseDirectory, "AdbDataModel.dll");

        /// <summary>
        /// Every trusted platform assembly of the running process is passed as a reference, so the
        /// generated code binds against the same assemblies the test uses. The image is emitted to
        /// memory and loaded from its bytes, so no file is written.
        /// </summary>
        private static Assembly Compile(string code)
        {
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Select(p => MetadataReference.CreateFromFile(p));
            var compilation = CSharpCompilation.Create("AcsWritten", new[] { CSharpSyntaxTree.ParseText(code) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (MemoryStream stream = new MemoryStream())
            {
                var result = compilation.Emit(stream);
                // Only error diagnostics go into the failure message; warnings do not fail the
                // build.
                Assert.True(result.Success, string.Join("\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
                return Assembly.Load(stream.ToArray());
            }
        }

        [Fact]
        public void GeneratedWrappersCompileAndWorkOnTheDatabase()
        {
            StringBuilder code = new StringBuilder();
            new AdbCsWriter().Generate(new[] { DataModelDll }, code, new Guid(TopRecordClass));
            Assembly acs = Compile(code.ToString());

            IAdbTop top = NewDatabase();
            Type streamType = acs.GetType("BelneLia.Adb.Acs.AcsTestStream");
            // Each wrapper is built with only the top. The enumeration at the end expects exactly
            // two streams, so each construction adds a record.
            dynamic stream = Activator.CreateInstance(streamType, top);
            dynamic other = Activator.CreateInstance(streamType, top);
            stream.Temperature = 320.5;
            stream.StreamName = "S1";
            stream.ConnectedStream = other;
            stream.SetPressure(2.5);
            Assert.Equal(320.5, (double?)stream.Temperature);
            Assert.Equal("S1", (string)stream.GetStreamID());
            Assert.Equal(2.5, (double)stream.GetPressure());
            // Wrappers are compared through their Record, since reading ConnectedStream gives a
            // wrapper that need not be the same object as other.
            Assert.Same(other.Record, stream.ConnectedStream.Record);
            // Reading the concrete record found by its identifier shows that the wrapper setter
            // wrote into the database, not only into the wrapper.
            Assert.Equal(320.5, ((AdbTestStream)((AdbTop)top).FindRecord(((IAdbRecord)stream.Record).RecordGuid())).Temperature);

            dynamic topWrapper = Activator.CreateInstance(acs.GetType("BelneLia.Adb.Acs.AcsDataModelTopRecord"), top);
            Assert.Same(top.TopRecord(), topWrapper.Record);
            IEnumerable streams = (IEnumerable)acs.GetType("BelneLia.Adb.Acs.AdbTopEnums").GetMethod("AcsTestStreams").Invoke(null, new object[] { top });
            Assert.Equal(2, streams.Cast<object>().Count());
        }

        [Fact]
        public void XmlDescriptionListsClassesWithTheirVariables()
        {
            XDocument doc = new XDocument();
            new AdbXmlWriter().Generate(new[] { DataModelDll }, doc);
            // Objects are Object elements with name, parent and guid attributes. Each Variable has
            // a datatype, and references also name their target class. Arrays describe their ID
            // and value types in Id and Value child elements.
            XElement stream = doc.Root.Element("Objects").Elements("Object").Single(o => (string)o.Attribute("name") == "AdbTestStream");
            Assert.Equal("AdbBase", (string)stream.Attribute("parent"));
            Assert.Equal("C207F388-5BE1-4AA2-AD7C-357A0731FA7F", (string)stream.Attribute("guid"));
            XElement[] variables = stream.Element("Variables").Elements("Variable").ToArray();
            Assert.Equal("Double?", (string)variables.Single(v => (string)v.Attribute("name") == "Temperature").Attribute("datatype"));
            XElement connected = variables.Single(v => (string)v.Attribute("name") == "ConnectedStream");
            Assert.Equal("Reference", (string)connected.Attribute("datatype"));
            Assert.Equal("AdbTestStream", (string)connected.Attribute("targetname"));
            XElement array = variables.Single(v => (string)v.Attribute("name") == "TestArray");
            Assert.Equal("Array", (string)array.Attribute("datatype"));
            Assert.Equal("String", (string)array.Element("Id").Attribute("datatype"));
            Assert.Equal("Int32", (string)array.Element("Value").Attribute("datatype"));
            Assert.Contains(doc.Root.Element("Objects").Elements("Object"), o => (string)o.Attribute("name") == "AdbBlock");
        }
    }
}
