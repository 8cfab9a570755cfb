/*
 * Builds an XML fragment describing one database change, for the change objects that
 * AdbNotifyBucket fills through object initializers and AdbRecordNotifyList queues. Description
 * formats the fragment on first read, choosing a template by changeType and filling it from the
 * record's GUID, the field attribute's name and the id, value or old value. Four helpers turn
 * those objects into typed XML elements. They escape strings, write ints and doubles in the
 * invariant culture, and write records as their runtime type name plus RecordGuid.
 */
using System;
using System.Linq;
using System.Globalization;
using System.ComponentModel;
using System.Security;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Contains details about a change that occured in a database
    /// </summary>
    public class AdbChange : IAdbChange
    {
        /// <summary>
        /// Cached XML text; null means it has not been built yet or was set to null.
        /// </summary>
        private string _description = null;

        public AdbChange()
        {
        }

        /// <summary>
        /// Name of the variable that was changed
        /// </summary>
        public string VariableName { get; set; }

        /// <summary>
        /// GUID of the variable that was changed
        /// </summary>
        public Guid VariableGuid { get; set; }

        /// <summary>
        /// Change type
        /// </summary>
        public AdbChangeType changeType { get; set; }

        /// <summary>
        /// index where the array changed
        /// </summary>
        public int currentLocation { get; set; }

        /// <summary>
        /// The Record that this change applies to
        /// </summary>
        internal IAdbRecord record { get; set; }

        /// <summary>
        /// Variable details from the Adb file
        /// </summary>
        internal AdbFieldAttribute attr { get; set; }

        /// <summary>
        /// Value changed
        /// </summary>
        internal object value { get; set; }

        /// <summary>
        /// Id for array details
        /// </summary>
        internal object id { get; set; }

        /// <summary>
        /// Old value before change
        /// </summary>
        internal object old { get; set; }

        /// <summary>
        /// XML description of change
        /// </summary>
        public string Description
        {
            get
            {
                // Once built, the text is kept, so later changes to changeType, value or id are
                // not reflected unless Description is set again.
                if (_description == null)
                {
                    // Every case dereferences record, and all but RecordDeleted also dereference
                    // attr. Change types not listed here, such as RecordRefresh, leave the cache
                    // null, so each read returns null and tries again.
                    switch (changeType)
                    {
                        case AdbChangeType.ValueChanged:
                            // The variable name comes from attr.F.Name, not from the VariableName
                            // property. Example: value "x" with old null yields
                            // <ValueChange><NewValue datatype="string">x</NewValue></ValueChange>,
                            // with no OldValue element.
                            _description = String.Format(CultureInfo.InvariantCulture,
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ValueChange>{3}{4}</ValueChange></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(),
                                FormatNewValue(value), FormatOldValue(old));
                            break;
                        // An append carries no Location, only the optional Id element followed by
                        // the Value element.
                        case AdbChangeType.ArrayAppendValued:
                            _description = String.Format(
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ArrayAppend>{3}{4}</ArrayAppend></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(), FormatID(id), FormatValue(value));
                            break;
                        // currentLocation defaults to 0, and the bucket also stores 0 when the
                        // caller's location was null, so such an insert reads as Location 0.
                        case AdbChangeType.ArrayInsertBeforeValued:
                            _description = String.Format(CultureInfo.InvariantCulture,
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ArrayInsertBefore><Location>{3}</Location>{4}{5}</ArrayInsertBefore></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(), currentLocation, FormatID(id), FormatValue(value));
                            break;
                        // A removal reports the index and id only; there is no Value element.
                        case AdbChangeType.ArrayRemove:
                            _description = String.Format(CultureInfo.InvariantCulture,
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ArrayRemove><Location>{3}</Location>{4}</ArrayRemove></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(), currentLocation, FormatID(id));
                            break;
                        case AdbChangeType.ArraySetIdAt:
                            _description = String.Format(CultureInfo.InvariantCulture,
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ArraySetId><Location>{3}</Location>{4}</ArraySetId></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(), currentLocation, FormatID(id));
                            break;
                        // Set-value carries no Id. AdbRecordNotifyList keys these changes by
                        // variable GUID plus location, so only the latest one per index stays
                        // queued.
                        case AdbChangeType.ArraySetValueAt:
                            _description = String.Format(CultureInfo.InvariantCulture,
                                "<SingleChange record=\"{0}\"><Variable name=\"{1}\" guid=\"{2}\" /><Change><ArraySetValue><Location>{3}</Location>{4}</ArraySetValue></Change></SingleChange>",
                                record.RecordGuid(), attr.F.Name, VariableGuid.ToString(), currentLocation, FormatValue(value));
                            break;
                        // A deletion has no Variable or Change element, only the record GUID.
                        case AdbChangeType.RecordDeleted:
                            _description = String.Format(
                                "<DeleteRecord record=\"{0}\"/>",
                                record.RecordGuid());
                            break;
                    }
                }
                return _description;
            }
            // Lets a caller supply or replace the text; a non-null value is returned as is from
            // then on.
            set { _description = value; }
        }

        /// <summary>
        /// Types are tested in order. Null, AdbNoId and any unlisted type such as a boxed long all
        /// return an empty string, so the Id element is simply left out.
        /// </summary>
        private static string FormatID(object id)
        {
            if (id != null)
            {
                if (id is AdbNoId)
                {
                    return ""; // no id needed here
                }
                else if (id is string)
                {
                    // SecurityElement.Escape turns &, <, >, " and ' into entities, so "a<b" is
                    // written as a&lt;b.
                    return String.Format("<Id datatype=\"string\">{0}</Id>", SecurityElement.Escape((string)id));
                }
                else if (id is int)
                {
                    return String.Format(CultureInfo.InvariantCulture, "<Id datatype=\"int\">{0}</Id>", id);
                }
                else if (id is double)
                {
                    // The invariant culture makes 1.5 come out as "1.5" regardless of the
                    // machine's locale.
                    return String.Format(CultureInfo.InvariantCulture, "<Id datatype=\"double\">{0}</Id>", id);
                }
                else if (id is AdbBaseRecord)
                {
                    // The datatype is the runtime type name, so a subclass of AdbBaseRecord
                    // reports its own name rather than the base name.
                    return String.Format("<Id datatype=\"{0}\">{1}</Id>",
                        id.GetType().Name, (id as AdbBaseRecord).RecordGuid());
                }
            }
            return "";
        }

        /// <summary>
        /// A null value is written as an explicit element with datatype {x:Null}, while an
        /// unsupported type gives an empty string and no element at all.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null)
            {
                return "<Value datatype=\"{x:Null}\" />";
            }
            else if (value is string)
            {
                return String.Format("<Value datatype=\"string\">{0}</Value>", SecurityElement.Escape((string)value));
            }
            else if (value is int)
            {
                return String.Format(CultureInfo.InvariantCulture, "<Value datatype=\"int\">{0}</Value>", value);
            }
            else if (value is double)
            {
                return String.Format(CultureInfo.InvariantCulture, "<Value datatype=\"double\">{0}</Value>", value);
            }
            else if (value is AdbBaseRecord)
            {
                return String.Format("<Value datatype=\"{0}\">{1}</Value>",
                    value.GetType().Name, (value as AdbBaseRecord).RecordGuid());
            }
            return "";
        }

        /// <summary>
        /// Same rules as FormatValue, but with NewValue element names; a null new value is still
        /// written out explicitly.
        /// </summary>
        private static string FormatNewValue(object value)
        {
            if (value == null)
            {
                return "<NewValue datatype=\"{x:Null}\" />";
            }
            else if (value is string)
            {
                return String.Format("<NewValue datatype=\"string\">{0}</NewValue>", SecurityElement.Escape((string)value));
            }
            else if (value is int)
            {
                return String.Format(CultureInfo.InvariantCulture, "<NewValue datatype=\"int\">{0}</NewValue>", value);
            }
            else if (value is double)
            {
                return String.Format(CultureInfo.InvariantCulture, "<NewValue datatype=\"double\">{0}</NewValue>", value);
            }
            else if (value is AdbBaseRecord)
            {
                return String.Format("<NewValue datatype=\"{0}\">{1}</NewValue>",
                    value.GetType().Name, (value as AdbBaseRecord).RecordGuid());
            }
            return "";
        }

        /// <summary>
        /// Unlike FormatNewValue, a null old value gives an empty string, so a change without a
        /// known previous value simply has no OldValue element.
        /// </summary>
        private static string FormatOldValue(object value)
        {
            if (value == null)
            {
                return "";
            }
            else if (value is string)
            {
                return String.Format("<OldValue datatype=\"string\">{0}</OldValue>", SecurityElement.Escape((string)value));
            }
            else if (value is int)
            {
                return String.Format(CultureInfo.InvariantCulture, "<OldValue datatype=\"int\">{0}</OldValue>", value);
            }
            else if (value is double)
            {
                return String.Format(CultureInfo.InvariantCulture, "<OldValue datatype=\"double\">{0}</OldValue>", value);
            }
            else if (value is AdbBaseRecord)
            {
                return String.Format("<OldValue datatype=\"{0}\">{1}</OldValue>",
                    value.GetType().Name, (value as AdbBaseRecord).RecordGuid());
            }
            // Reached for types other than string, int, double or AdbBaseRecord, for example a
            // boxed bool, which leaves out the OldValue element.
            return "";

        }

    }
}
