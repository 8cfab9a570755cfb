/*
 * Holds the values moved into records as IArgumentData. Most scalar classes fill every typed view
 * (string, int, real, bool) from one value through a single protected setter, and the OrDefault
 * variants fall back to a default text when the value is missing. Non-scalar data is a matrix kept
 * as one row-major array with an id array per dimension; ValueAt and IdValues hand out views that
 * share that array instead of copying it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;

namespace AdsDataMap
{
    /// <summary>
    /// Something that stores argument data at the end of a path
    /// </summary>
    public interface IAdsDataStorer
    {
        bool StoreData(StorePathNode path, IArgumentData data, StringBuilder formatted);
    }

    /// <summary>
    /// One step of the path to where data is stored: a field (ConstantValue its guid),
    /// the record itself (ConstantValue Empty), or each id of an array (IsEnumerator)
    /// </summary>
    public class StorePathNode
    {
        /// <summary>
        /// The following step; the last step has null.
        /// </summary>
        public StorePathNode Next { get; set; }
        public bool IsEnumerator { get; set; }
        public string NodeName { get; set; }
        public Guid ConstantValue { get; set; }
    }

    public class ArgTreeNode
    {
    }

    /// <summary>
    /// A scalar, carrying its value in every form
    /// </summary>
    public class ArgumentScalarData : IArgumentData
    {
        public string sVal { get; protected set; }
        public int? iVal { get; protected set; }
        public double? rVal { get; protected set; }
        public bool? bVal { get; protected set; }
        public object ScalarValue { get; protected set; }

        public bool IsScalar
        {
            get { return true; }
        }

        public IEnumerable<KeyValuePair<string, IArgumentData>> IdValues
        {
            get { return Enumerable.Empty<KeyValuePair<string, IArgumentData>>(); }
        }

        /// <summary>
        /// iVal truncates: 2.9 gives 2 and -2.9 gives -2. sVal uses the invariant culture, so 350.5
        /// reads "350.5" whatever the machine's locale.
        /// </summary>
        protected void SetReal(double value)
        {
            ScalarValue = value;
            rVal = value;
            iVal = (int)value;
            bVal = value != 0;
            sVal = value.ToString(CultureInfo.InvariantCulture);
        }

        protected void SetInt(int value)
        {
            ScalarValue = value;
            iVal = value;
            rVal = value;
            bVal = value != 0;
            sVal = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// sVal is lower-case "true" or "false", not the "True" or "False" of bool.ToString.
        /// </summary>
        protected void SetBool(bool value)
        {
            ScalarValue = value;
            bVal = value;
            iVal = value ? 1 : 0;
            rVal = value ? 1 : 0;
            sVal = value ? "true" : "false";
        }

        /// <summary>
        /// Only what parses is filled: "1e3" gives rVal 1000, iVal 1000 and bVal true; "True" fails
        /// the number parse and sets only bVal; other text, or null, leaves rVal, iVal and bVal
        /// null.
        /// </summary>
        protected void SetString(string value)
        {
            ScalarValue = value;
            sVal = value;
            double real;
            if (value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
            {
                rVal = real;
                iVal = (int)real;
                bVal = real != 0;
            }
            bool flag;
            if (bool.TryParse(value, out flag))
            {
                bVal = flag;
            }
        }
    }

    public class ArgumentRealData : ArgumentScalarData
    {
        public ArgumentRealData(double value)
        {
            SetReal(value);
        }
    }

    public class ArgumentIntData : ArgumentScalarData
    {
        public ArgumentIntData(int value)
        {
            SetInt(value);
        }
    }

    public class ArgumentStringData : ArgumentScalarData
    {
        public ArgumentStringData(string value)
        {
            SetString(value);
        }
    }

    public class ArgumentBoolData : ArgumentScalarData
    {
        public ArgumentBoolData(bool value)
        {
            SetBool(value);
        }
    }

    /// <summary>
    /// A real, or when it has no value the default text
    /// </summary>
    public class ArgumentRealDataOrDefault : ArgumentScalarData
    {
        public ArgumentRealDataOrDefault(double? value, string defaultValue)
        {
            if (value.HasValue)
            {
                SetReal(value.Value);
            }
            else
            {
                // Without a value only sVal is set; ScalarValue, rVal, iVal and bVal stay null, so
                // the default is text only.
                sVal = defaultValue;
            }
        }
    }

    public class ArgumentIntDataOrDefault : ArgumentScalarData
    {
        public ArgumentIntDataOrDefault(int? value, string defaultValue)
        {
            if (value.HasValue)
            {
                SetInt(value.Value);
            }
            else
            {
                sVal = defaultValue;
            }
        }
    }

    public class ArgumentStringDataOrDefault : ArgumentScalarData
    {
        public ArgumentStringDataOrDefault(string value, string defaultValue)
        {
            // Unlike the other OrDefault classes, the default is parsed like any string, so a
            // default of "0" gives rVal 0 and bVal false.
            SetString(value ?? defaultValue);
        }
    }

    public class ArgumentBoolDataOrDefault : ArgumentScalarData
    {
        public ArgumentBoolDataOrDefault(bool? value, string defaultValue)
        {
            if (value.HasValue)
            {
                SetBool(value.Value);
            }
            else
            {
                sVal = defaultValue;
            }
        }
    }

    /// <summary>
    /// A record as argument data
    /// </summary>
    public class ArgumentObjectData : ArgumentScalarData
    {
        /// <summary>
        /// The numeric and bool views stay null; only ScalarValue and sVal are set.
        /// </summary>
        public ArgumentObjectData(AdbBaseRecord record)
        {
            ScalarValue = record;
            sVal = record.RecordGuid();
        }
    }

    /// <summary>
    /// Values held by position, each dimension with its ids
    /// </summary>
    public abstract class ArgumentNonScalarData : IArgumentData
    {
        public string sVal { get { return null; } }
        public int? iVal { get { return null; } }
        public double? rVal { get { return null; } }
        public bool? bVal { get { return null; } }
        public bool IsScalar { get { return false; } }
        public object ScalarValue { get { return null; } }

        public abstract IArgumentData ValueAt(int index);
        public abstract IEnumerable<KeyValuePair<string, IArgumentData>> IdValues { get; }
    }

    /// <summary>
    /// A matrix of values; IdValues gives, for each id of the first dimension, its value
    /// or the matrix of the other dimensions
    /// </summary>
    public class ArgumentMatrixData : ArgumentNonScalarData
    {
        private int[] _dims;
        private string[][] _ids;
        private IArgumentData[] _values;
        private int _offset;

        /// <summary>
        /// One id array per dimension and one value array as long as the product of the dimensions:
        /// dims {2,3} give id arrays of 2 and 3 and six value slots, all null until set.
        /// </summary>
        public ArgumentMatrixData(int[] dims)
            : this(dims, dims.Select(d => new string[d]).ToArray(), new IArgumentData[dims.Aggregate(1, (a, d) => a * d)], 0)
        {
        }

        /// <summary>
        /// Keeps the given arrays, so a view made by ValueAt reads the same slots as the matrix it
        /// came from.
        /// </summary>
        private ArgumentMatrixData(int[] dims, string[][] ids, IArgumentData[] values, int offset)
        {
            _dims = dims;
            _ids = ids;
            _values = values;
            _offset = offset;
        }

        /// <summary>
        /// Slots spanned by one step of the first dimension: 3 for dims {2,3}, and 1 for a single
        /// dimension, since the product of no terms is the seed 1.
        /// </summary>
        private int Stride
        {
            get { return _dims.Skip(1).Aggregate(1, (a, d) => a * d); }
        }

        /// <summary>
        /// Row-major position relative to this view's offset; index needs an entry per dimension.
        /// Dims {2,3} and index {1,2} give (0*2+1)*3+2 = 5.
        /// </summary>
        public void SetValue(int[] index, IArgumentData data)
        {
            int position = 0;
            for (int i = 0; i < _dims.Length; i++)
            {
                position = position * _dims[i] + index[i];
            }
            _values[_offset + position] = data;
        }

        public void SetId(int dimension, int index, string id)
        {
            _ids[dimension][index] = id;
        }

        /// <summary>
        /// With one dimension gives the stored slot, null if never set, which
        /// AdbDataMover.PutDataLocal skips; otherwise a view of the remaining dimensions, index *
        /// Stride further on. Dims {2,3}: ValueAt(1) has dims {3} at offset 3, and its ValueAt(2)
        /// reads slot 5.
        /// </summary>
        public override IArgumentData ValueAt(int index)
        {
            IArgumentData ret;
            if (_dims.Length == 1)
            {
                ret = _values[_offset + index];
            }
            else
            {
                ret = new ArgumentMatrixData(_dims.Skip(1).ToArray(), _ids.Skip(1).ToArray(), _values, _offset + index * Stride);
            }
            return ret;
        }

        /// <summary>
        /// Yielded lazily: each id of the first dimension, null if never set, paired with ValueAt
        /// of its index, so dims {2,3} give two pairs of three-slot views.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, IArgumentData>> IdValues
        {
            get
            {
                for (int i = 0; i < _dims[0]; i++)
                {
                    yield return new KeyValuePair<string, IArgumentData>(_ids[0][i], ValueAt(i));
                }
            }
        }
    }

    /// <summary>
    /// A list of values with ids
    /// </summary>
    public class ArgumentArrayData : ArgumentMatrixData
    {
        public ArgumentArrayData(int count)
            : base(new int[] { count })
        {
        }

        public void SetValue(int index, IArgumentData data)
        {
            SetValue(new int[] { index }, data);
        }

        public void SetId(int index, string id)
        {
            SetId(0, index, id);
        }
    }
}
