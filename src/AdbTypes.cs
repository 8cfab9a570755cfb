/*
 * Shared types for the record layer: a marker id type for arrays without ids, a traversal mask,
 * the kinds of change a record reports, the delegate that receives batched notifications, a map
 * from .NET types to one-character type codes, and a real value with separate calculated and input
 * parts. AdbIOReal is reached through id paths whose elements are part names. SetValue(XmlReader)
 * reads back the element form that OutputString writes, once that form sits inside a Value
 * element.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// The id type of arrays without ids
    /// </summary>
    public struct AdbNoId
    {
    }

    public enum TraverseMask
    {
        TR_EVERYTHING = 3
    }

    public enum AdbChangeType
    {
        ValueChanged,
        ArrayAppendValued,
        ArrayInsertBeforeValued,
        ArrayRemove,
        ArraySetIdAt,
        ArraySetValueAt,
        RecordDeleted,
        RecordRefresh,
        RecordRefreshNoDirty
    }

    /// <summary>
    /// What a notification bucket calls with the notifications it sends
    /// </summary>
    public delegate void AdbNotifyTarget(IAdbNotificationHolder notifies);

    public static class AdbCppWriter
    {
        /// <summary>
        /// The type code of VariableTypeAtLocation: int "i", bool "b", double "r", string "c", reference "f", no id " "
        /// </summary>
        public static string CppTypePrefix(Type type)
        {
            // Any type not matched below, such as long or float, yields the empty string.
            // AdbBaseRecord itself also yields it, because IsSubclassOf is false for the type
            // itself.
            string ret = "";
            if (type == typeof(int))
            {
                ret = "i";
            }
            else if (type == typeof(bool))
            {
                ret = "b";
            }
            else if (type == typeof(double))
            {
                ret = "r";
            }
            else if (type == typeof(string))
            {
                ret = "c";
            }
            else if (type.IsSubclassOf(typeof(AdbBaseRecord)))
            {
                ret = "f";
            }
            else if (type == typeof(AdbNoId))
            {
                ret = " ";
            }
            return ret;
        }
    }

    /// <summary>
    /// A real with a calculated and an input part, reached by the part names "Calculated" and "Input"
    /// </summary>
    public class AdbIOReal : IAdbBaseObject
    {
        public const string CalculatedPart = "Calculated";
        public const string InputPart = "Input";

        public double? Calculated { get; set; }
        public double? Input { get; set; }

        /// <summary>
        /// String.Equals on the constant is an exact, case-sensitive match, and a non-string name
        /// never matches, so any other name gives null.
        /// </summary>
        private double? Part(object name)
        {
            double? ret = null;
            if (CalculatedPart.Equals(name))
            {
                ret = Calculated;
            }
            else if (InputPart.Equals(name))
            {
                ret = Input;
            }
            return ret;
        }

        /// <summary>
        /// The first of the parts named in id that has a value; this object when id names no part
        /// </summary>
        public object Value(object[] id, int currentIndex)
        {
            // Scans the whole id and ignores currentIndex; the first named part that has a value
            // wins. For id { "Calculated", "Input" } with only Input = 4.0, the result is 4.0. If
            // part names occur but every named part is null, the result is null, not this.
            object ret = this;
            foreach (object name in id)
            {
                if (CalculatedPart.Equals(name) || InputPart.Equals(name))
                {
                    ret = Part(name);
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        public void SetValue(object[] id, int currentIndex, object newValue)
        {
            // Only id[currentIndex] is read; an index past the end, or a name that is no part,
            // changes nothing.
            if (currentIndex < id.Length)
            {
                // The conversion runs before the name check, so a value that cannot become a
                // double throws even when no part matches. Null clears the part.
                double? value = newValue == null ? (double?)null : Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
                if (CalculatedPart.Equals(id[currentIndex]))
                {
                    Calculated = value;
                }
                else if (InputPart.Equals(id[currentIndex]))
                {
                    Input = value;
                }
            }
        }

        public void RestoreValue(object[] id, int currentIndex, object newValue)
        {
            SetValue(id, currentIndex, newValue);
        }

        public object ExecuteMethod(object[] id, int currentIndex, object[] arguments)
        {
            return null;
        }

        public void SetValue(XmlReader reader, AdbGuidCache guidCache)
        {
            // Both parts are cleared first, so a part with no element in the XML ends up null.
            Calculated = null;
            Input = null;
            // Stops at the closing Value element or at the end of input, so the reader must
            // already be inside that element.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("Value")))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    string part = reader.Name;
                    // Moves onto the element's text. A non-number throws on parsing, and an
                    // element whose name is no part is parsed but stored nowhere.
                    reader.Read();
                    SetValue(new object[] { part }, 0, double.Parse(reader.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        public string OutputString(AdbGuidCache guidCache)
        {
            StringBuilder ret = new StringBuilder();
            if (Calculated.HasValue)
            {
                // The R format keeps enough digits for the text to parse back to the same double.
                ret.AppendFormat(CultureInfo.InvariantCulture, "<{0}>{1:R}</{0}>", CalculatedPart, Calculated.Value);
            }
            if (Input.HasValue)
            {
                ret.AppendFormat(CultureInfo.InvariantCulture, "<{0}>{1:R}</{0}>", InputPart, Input.Value);
            }
            return ret.ToString();
        }

        public void Traverse()
        {
        }

        public bool DeleteAllOutput(int mask = (int)TraverseMask.TR_EVERYTHING)
        {
            return false;
        }
    }
}
