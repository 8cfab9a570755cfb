/*
 * Parses one DSET record of a summary file and reads its values. Finish reads the header: keyword,
 * type, path, dataset name and the @-prefixed LSET name. It then registers the set with the
 * reader's DsetMap when that LSET is already known. Values after the header are read in order by a
 * caller that passes one position through NextValue for wanted properties and SkipValue for the
 * rest. Both methods work on a single token array built on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    public class DSet : SummarySet
    {
        /// <summary>
        /// Index in the tokenized record where the first value sits. ParseHeader sets it, and
        /// NextValue and SkipValue use it as the lowest position they will read from.
        /// </summary>
        int _firstValue;
        private static char[] trimChars = new char[] { '>', '<' };

        public DSetHeader Header { get; protected set; }

        public DSet(AdbSummaryFileReader rdr, string line)
            : base(rdr, line)
        {
        }

        protected DSetHeader ParseHeader()
        {
            DSetHeader header = null;

            // At most nine pieces are split off, so every header shape below, which needs up to
            // eight tokens, is found while the rest of the record stays in the last piece.
            // Branches are tried from the longest shape down, checking token index 7, then 6, down
            // to 2, for a leading @. The tokens between index 1 and that one fill pkw, pkwType,
            // path and the dataset name, which joins up to three tokens with dots.
            string[] tokens = SetAsString.Split(blankSeparator, 9, StringSplitOptions.RemoveEmptyEntries);
            header = new DSetHeader();
            if (tokens.Length >= 8 && tokens[7].StartsWith("@"))
            {
                header.pkw = tokens[1];
                header.pkwType = tokens[2];
                header.path = tokens[3];
                header.dsetName = tokens[4] + "." + tokens[5] + "." + tokens[6];
                header.lsetName = tokens[7].Substring(1);
                _firstValue = 9;
            }
            else if (tokens.Length >= 7 && tokens[6].StartsWith("@"))
            {
                header.pkw = tokens[1];
                header.pkwType = tokens[2];
                header.path = tokens[3];
                header.dsetName = tokens[4] + "." + tokens[5];
                header.lsetName = tokens[6].Substring(1);
                _firstValue = 8;
            }
            else if (tokens.Length >= 6 && tokens[5].StartsWith("@"))
            {
                // E.g. tokens X kw T p N @L give pkw kw, pkwType T, path p, dsetName N, lsetName L
                // and a value start of 7, always two past the index of the @ token.
                header.pkw = tokens[1];
                header.pkwType = tokens[2];
                header.path = tokens[3];
                header.dsetName = tokens[4];
                header.lsetName = tokens[5].Substring(1);
                _firstValue = 7;
            }
            else if (tokens.Length >= 5 && tokens[4].StartsWith("@"))
            {
                // With five leading tokens there is no type token, so pkwType stays empty and the
                // path moves to index 2.
                header.pkw = tokens[1];
                header.pkwType = "";
                header.path = tokens[2];
                header.dsetName = tokens[3];
                header.lsetName = tokens[4].Substring(1);
                _firstValue = 6;
            }
            else if (tokens.Length >= 4 && tokens[3].StartsWith("@"))
            {
                header.pkw = tokens[1];
                header.pkwType = "";
                header.path = "";
                header.dsetName = tokens[2];
                header.lsetName = tokens[3].Substring(1);
                _firstValue = 5;
            }
            else if (tokens.Length >= 3 && tokens[2].StartsWith("@"))
            {
                header.pkw = "";
                header.pkwType = "";
                header.path = "";
                header.dsetName = tokens[1];
                header.lsetName = tokens[2].Substring(1);
                _firstValue = 4;
            }
            else
            {
                //I'm not dealing with old style case where IDSET is inline
                throw new Exception("Unknown DSET header format: " + SetAsString.Substring(0, Math.Min(60, SetAsString.Length)));
            }
            return header;
        }

        public override void Finish()
        {
            base.Finish();
            Header = ParseHeader();
            // Only DSETs whose LSET is already in the static LSetMap are registered, so an LSET
            // must be finished before the DSETs that name it. Any other DSET is not added.
            if (AdbSummaryFileReader.LSetMap.ContainsKey(this.Header.lsetName))
            {
                this.Reader.DsetMap.AddDSet(this);
            }
        }

        /// <summary>
        /// Token array shared by SkipValue and NextValue, built once from SetAsString.
        /// </summary>
        string[] _tokens;
        /// <summary>
        /// Moves past one value without reading it: one token, plus a following token that starts
        /// with &lt;, whatever the property type. At a ) or past the end, curloc is left unchanged.
        /// </summary>
        public void SkipValue(ref int curloc)
        {
            if (_tokens == null)
            {
                _tokens = Tokenizer.MySplit(SetAsString).ToArray();
            }
            if (curloc < _firstValue)
            {
                curloc = _firstValue;
            }
            if (curloc < _tokens.Length && !_tokens[curloc].Equals(")"))
            {
                curloc++;
                if (_tokens[curloc].StartsWith("<"))
                {
                    curloc++;
                }
            }
        }

        /// <summary>
        /// Reads the value at curloc as the property's data type and advances curloc past it and
        /// any unit token, so consecutive calls walk the record. Returns null for a missing (*)
        /// value, an unparseable number, a ) or the end of the tokens. Only in the last two cases
        /// does curloc stay put.
        /// </summary>
        public IArgumentData NextValue(ref int curloc, KeyValuePair<PropertyNode, RequestProperty> property)
        {
            IArgumentData dt = null;
            if (_tokens == null)
            {
                _tokens = Tokenizer.MySplit(SetAsString).ToArray();
            }
            if (curloc < _firstValue)
            {
                curloc = _firstValue;
            }
            if (curloc < _tokens.Length && !_tokens[curloc].Equals(")"))
            {
                if (_tokens[curloc].Equals("*"))
                {
                    //missing value
                    curloc++;
                    // A unit token after a missing value is skipped only for Double properties.
                    if (_tokens[curloc].StartsWith("<") && property.Key.DataType == PropDataType.Double)
                    {
                        curloc++;
                    }
                }
                else if (property.Key.DataType == PropDataType.Double)
                {
                    // Fortran-style exponents are accepted by turning D into E, e.g. 2.5D0 becomes
                    // 2.5E0.
                    string ds = _tokens[curloc].Replace('D', 'E');
                    curloc++;
                    double val;
                    int rowsource = 0;
                    // When the property has a unit row, the next token is always taken as the row
                    // source. E.g. UnitRow 3 with tokens 2.5D0 <4> gives value 2.5 and row source
                    // 4. It then calls ConvertValueToSI(3, 2.5, 4) and leaves curloc two tokens
                    // further on.
                    if (property.Key.UnitRow > 0 || (_tokens[curloc].StartsWith("<") && _tokens[curloc].EndsWith(">")))
                    {
                        rowsource = int.Parse(_tokens[curloc].Trim(trimChars));
                        curloc++;
                    }
                    // A number that fails to parse yields null, but curloc has already moved past
                    // it and any unit token.
                    if (Double.TryParse(ds, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    {
                        if (property.Key.UnitRow > 0 && rowsource > 0)
                        {
                            val = Reader.Top.ConvertValueToSI(property.Key.UnitRow,
                                val, rowsource);
                        }
                        dt = new AdsDataMap.ArgumentRealData(val);
                    }
                }
                else if (property.Key.DataType == PropDataType.String)
                {
                    dt = new AdsDataMap.ArgumentStringData(_tokens[curloc]);
                    curloc++;
                }
                else if (property.Key.DataType == PropDataType.Int)
                {
                    int val;
                    // An unparseable integer yields null while still advancing curloc.
                    if (int.TryParse(_tokens[curloc], out val))
                    {
                        dt = new AdsDataMap.ArgumentIntData(val);
                    }
                    curloc++;
                }
            }
            return dt;
        }
    }

    public class DSetValue
    {
        public double? Rval { get; set; }
        public string Sval { get; set; }
        public int? Ival { get; set; }
        public bool Missing { get; set; }
        public int _unitCol;
    }
}
