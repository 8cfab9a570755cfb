/*
 * Creates a database file, at the path in the first argument or else example.adb in the temp
 * folder, and works a record through the IAdbTop and IAdbRecord interfaces. It prints the top
 * record's guid, sets and reads two scalars of a new record, calls two methods by path on one of
 * its fields, and calls one method by guid on the record itself.
 */
using System;
using System.IO;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Guids in string form, passed wherever the calls below take a class, field or method
        /// guid.
        /// </summary>
        private const string TestStreamClass = "C207F388-5BE1-4AA2-AD7C-357A0731FA7F";
        private const string Temperature = "AF848D7D-586A-4438-9CF5-4F9DC2BDF7BE";
        private const string StreamName = "E6BBA5E6-4CD2-432C-9366-9AC9574E9752";
        private const string TestArray = "333DCD8D-FC3A-406D-8F10-DEA8E75D7EA7";
        private const string ArrayLength = "9C5CDE8A-02AC-4CA7-8E30-7FF416471742";
        private const string ArrayValueAt = "26963576-2743-4DB7-8E48-1FD1949371B4";
        private const string GetStreamID = "24CF9E5F-5A19-4E30-89F6-18FF6156FAB5";

        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example.adb");
            IAdbTop top = new AdbManager().CreateDatabase(path);
            Console.WriteLine("Top record: " + top.TopRecord().RecordGuid());

            IAdbRecord stream = top.CreateRecord(TestStreamClass);
            stream.SetScalarValue(Temperature, 350.5);
            stream.SetScalarValue(StreamName, "FEED");
            string units;
            object temperature = stream.ScalarValue(Temperature, out units);
            Console.WriteLine("Temperature: " + temperature + " (unit row " + units + ")");

            // The path is the TestArray field guid followed by a method guid; "second" here is the
            // same string later passed to ArrayValueAt.
            stream.ExecutePath(new object[] { TestArray, "3F9CB685-35D7-4328-B775-09BD12A7A1AE" }, new object[] { "first", 1 });
            stream.ExecutePath(new object[] { TestArray, "3F9CB685-35D7-4328-B775-09BD12A7A1AE" }, new object[] { "second", 2 });
            Console.WriteLine("TestArray length: " + stream.ExecutePath(new object[] { TestArray, ArrayLength }, null));
            Console.WriteLine("TestArray[second]: " + stream.ExecutePath(new object[] { TestArray, ArrayValueAt }, new object[] { "second" }));

            // Execute takes the method guid alone, with no field path, and null for no arguments.
            Console.WriteLine("GetStreamID: " + stream.Execute(GetStreamID, null));
        }
    }
}
