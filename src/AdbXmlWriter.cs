/*
 * Builds an XML description of a record data model by reflection over the executing assembly and
 * the assemblies loaded from the given paths. Generate adds the root, date, prefix, description
 * and an Objects container to the passed document, then calls GenerateXml for AdbBaseRecord and
 * each type derived from it. GenerateXml writes an Object with its name, guid and parent links,
 * and a Variable for each qualifying field. AddDatatype fills in each variable's datatype,
 * recursing into generic arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace BelneLia.Adb.CsLayer
{
    public class AdbXmlWriter
    {
        // defines the "PropertyHolder = [A generic array of properties string, object]" field id
        private static Guid PropertyHolderPropArray = new Guid("B604BBC7-C614-4D3B-A770-B8E207D5CD83");

        // generate an XML description of this data model
        public void Generate(string[] dllNames, XDocument doc)
        {
            XElement rootElement = new XElement("ADSDataModel");
            // XDocument allows one root element, so a document that already has one makes this
            // throw.
            doc.Add(rootElement);

            // Local time formatted with the current culture, so the text differs between machines.
            rootElement.Add(new XElement("Date", System.DateTime.Now.ToString()));

            rootElement.Add(new XAttribute("Prefix", "Ads"));
            
            XElement descElement = new XElement("Description", "Data Share data model");
            rootElement.Add(descElement);

            XElement objsElement = new XElement("Objects");
            rootElement.Add(objsElement);

            // load the assemblies
            List<Assembly> assemblies = new List<Assembly>();
            assemblies.Add(Assembly.GetExecutingAssembly());
            foreach (String dllName in dllNames)
            {
                // A missing or invalid file throws here and stops the whole generation.
                Assembly assembly = Assembly.LoadFrom(dllName);
                if (assembly != null)
                {
                    assemblies.Add(assembly);
                }
            }

            // load the objects and generate XML objects
            foreach (Assembly assembly in assemblies)
            {
                // Types are emitted in assembly order, executing assembly first.
                foreach (Type myType in assembly.GetTypes())
                {
                    // AdbBaseRecord itself is emitted as well as every direct or indirect
                    // subclass.
                    if (myType.Equals(typeof(AdbBaseRecord)) || myType.IsSubclassOf(typeof(AdbBaseRecord)))
                    {
                        GenerateXml(myType, objsElement);
                    }
                }
            }            
        }

        private void AddDatatype(XElement varNode, Type tp)
        {
            // IsSubclassOf excludes AdbBaseRecord itself, so a field typed AdbBaseRecord falls to
            // the catch-all and gets datatype "AdbBaseRecord".
            if (tp.IsSubclassOf(typeof(AdbBaseRecord)))
            {
                varNode.Add(new XAttribute("datatype", "Reference"));
                object[] guids = tp.GetCustomAttributes(typeof(GuidAttribute), false);
                // The target is named only when the type itself carries exactly one GuidAttribute;
                // inherit is false, so a guid on a base class does not count.
                if (guids.Length == 1)
                {
                    varNode.Add(new XAttribute("targetname", tp.Name));
                    varNode.Add(new XAttribute("targetguid", ((GuidAttribute)guids[0]).Value));
                }
            }
            else if (tp.IsGenericType && (tp.GetGenericTypeDefinition() == typeof(Nullable<>)))
            {
                Type[] typeArgs = tp.GetGenericArguments();
                // For example, int? gives "Int32?".
                varNode.Add(new XAttribute("datatype", typeArgs[0].Name + "?"));
            }
            else if (tp.IsGenericType)
            {
                // is this an array?
                varNode.Add(new XAttribute("datatype", "Array"));
                // Any other generic type is treated as an array, with argument 0 as the id type
                // and argument 1 as the value type, so it needs two type arguments.
                Type[] typeArgs = tp.GetGenericArguments();

                // add the id type if it is not a NoId
                if (!typeArgs[0].Name.Equals("AdbNoId"))
                {
                    XElement varId = new XElement("Id");
                    // Recursion lets nested generic arguments produce nested Id and Value
                    // elements.
                    AddDatatype(varId, typeArgs[0]);
                    varNode.Add(varId);
                }

                // add the value type
                XElement varVal = new XElement("Value");
                AddDatatype(varVal, typeArgs[1]);
                varNode.Add(varVal);                
            }
            else
            {
                // shortname catch all
                varNode.Add(new XAttribute("datatype", tp.Name));
            }
        }

        private void GenerateXml(Type T, XElement objectsNode)
        {
            XElement objectElement = new XElement("Object");
            objectsNode.Add(objectElement);
            objectElement.Add(new XAttribute("name", T.Name));
            
            // handle class hierarchy info
            Type parentType = T.BaseType;
            String parentName = null;
            String parentGuid = null;
            if (parentType != null)
            {
                // A parent is written only when the base type is itself a record type carrying
                // exactly one GuidAttribute; AdbBaseRecord gets no parent because its base is not
                // a record.
                if (parentType.Equals(typeof(AdbBaseRecord)) || parentType.IsSubclassOf(typeof(AdbBaseRecord)))
                {
                    // get the parent type guid
                    object[] guids = parentType.GetCustomAttributes(typeof(GuidAttribute), false);
                    if (guids.Length == 1)
                    {
                        parentName = parentType.Name;
                        parentGuid = ((GuidAttribute)guids[0]).Value;
                    }
                }
            }
            if (parentName != null)
            {
                objectElement.Add(new XAttribute("parent", parentName));
            }


            object[] cGuidAttribute = T.GetCustomAttributes(typeof(GuidAttribute), false);

            if (cGuidAttribute.Length == 1)
            {
                objectElement.Add(new XAttribute("guid", ((GuidAttribute)cGuidAttribute[0]).Value));
            }

            if (parentGuid != null)
            {
                objectElement.Add(new XAttribute("parentguid", parentGuid));
            }

            XElement classVars = new XElement("Variables");
            objectElement.Add(classVars);
            // DeclaredOnly keeps inherited fields under the parent's Object rather than repeating
            // them here.
            FieldInfo[] fields = T.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);

            foreach (FieldInfo info in fields)
            {
                object[] guids2 = info.GetCustomAttributes(typeof(AdbFieldIdent), false);
                // Fields without exactly one AdbFieldIdent are left out of the model.
                if (guids2.Length == 1)
                {
                    AdbFieldIdent thisfield = (AdbFieldIdent)guids2[0];
                    // skip the PropHolderProp
                    if (thisfield.Id.Equals(PropertyHolderPropArray))
                    {
                        continue;
                    }
                    // The guid uses the default Guid format: lowercase hex with hyphens.
                    XElement varNode = new XElement("Variable", new XAttribute("name", info.Name), new XAttribute("guid", thisfield.Id.ToString()));
                    AddDatatype(varNode, info.FieldType);
                    classVars.Add(varNode);
                }
            }
        }
    }
}
