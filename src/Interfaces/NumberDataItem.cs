/*
 * Wraps one numeric data item as a COM object that holds its value as an object, together with a
 * LVNXGNumberType fixed at construction. Getters convert the stored value with System.Convert or
 * unbox complex structs, and Type decides how they behave. Setters refuse read-only items and
 * otherwise replace the stored value. Setters never change Type, so Type keeps describing the
 * original item while the stored value may become a double, long, ulong or complex struct.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using ComplexSingle = NationalInstruments.Core.ComplexSingle;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class NumberDataItem : Disposable, ILVNXGDataItem, ILVNXGNumberDataItem
    {
        internal const string InterfaceId = "7F613291-295C-4B12-B773-94F5023D2E60";
        internal const string NumberDataItemInterfaceId = "C8AF15A7-74C8-4A2A-B7D0-0C36C06E7101";

        /// <summary>
        /// Type is taken from the niTypeKind argument, not from currentValue, and any kind not
        /// listed in the switch gives Unknown.
        /// </summary>
        internal NumberDataItem(ICompositionHost host, string name, NITypeKind niTypeKind, bool isReadOnly,
            object currentValue)
        {
            _host = host;
            Name = name;
            _isReadOnly = isReadOnly;
            DataItemType = LVNXGDataItemType.Number;
            _currentValue = currentValue;
            switch (niTypeKind)
            {
                case NITypeKind.Single:
                    Type = LVNXGNumberType.Single;
                    break;

                case NITypeKind.Double:
                    Type = LVNXGNumberType.Double;
                    break;

                case NITypeKind.UInt8:
                    Type = LVNXGNumberType.UInt8;
                    break;

                case NITypeKind.UInt16:
                    Type = LVNXGNumberType.UInt16;
                    break;

                case NITypeKind.UInt32:
                    Type = LVNXGNumberType.UInt32;
                    break;

                case NITypeKind.UInt64:
                    Type = LVNXGNumberType.UInt64;
                    break;

                case NITypeKind.Int8:
                    Type = LVNXGNumberType.Int8;
                    break;

                case NITypeKind.Int16:
                    Type = LVNXGNumberType.Int16;
                    break;

                case NITypeKind.Int32:
                    Type = LVNXGNumberType.Int32;
                    break;

                case NITypeKind.Int64:
                    Type = LVNXGNumberType.Int64;
                    break;
                case NITypeKind.ComplexSingle:
                    Type = LVNXGNumberType.ComplexSingle;
                    break;
                case NITypeKind.ComplexDouble:
                    Type = LVNXGNumberType.ComplexDouble;
                    break;
                case NITypeKind.ComplexExtended:
                    Type = LVNXGNumberType.ComplexExtended;
                    break;
                default:
                    Type = LVNXGNumberType.Unknown;
                    break;
            }
        }

        public string Name { get; }

        public LVNXGDataItemType DataItemType { get; }

        public LVNXGNumberType Type { get; }

        public string DataItemTypeName => string.Empty;

        /// <summary>
        /// Converts any IConvertible stored value; for example, a stored byte 200 returns 200.0.
        /// </summary>
        public double GetDouble()
        {
            return Convert.ToDouble(_currentValue);
        }

        /// <summary>
        /// Overflow is clamped by Type instead of being thrown. A stored ulong 2^63 with Type Int32
        /// returns int.MaxValue (2147483647), and Int64 or any unlisted Type returns long.MaxValue.
        /// A stored double -1e30 with Type Int8 also returns 127.
        /// </summary>
        public long GetInt64()
        {
            long result = 0;
            try
            {
                result = Convert.ToInt64(_currentValue);
            }
            catch (OverflowException exception)
            {
                // The overflow is only written to the console and is not passed on.
                Console.WriteLine(exception);
                switch (Type)
                {
                    case LVNXGNumberType.Int8:
                        result = sbyte.MaxValue;
                        break;
                    case LVNXGNumberType.Int16:
                        result = short.MaxValue;
                        break;
                    case LVNXGNumberType.Int32:
                        result = int.MaxValue;
                        break;
                    case LVNXGNumberType.Int64:
                    default:
                        result = long.MaxValue;
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Mirrors GetInt64 for unsigned types. A stored long -1 with Type UInt8 overflows and
        /// returns 255, and UInt64 or any unlisted Type returns ulong.MaxValue.
        /// </summary>
        public ulong GetUInt64()
        {
            ulong result = 0;
            try
            {
                result = Convert.ToUInt64(_currentValue);
            }
            catch (OverflowException exception)
            {
                switch (Type)
                {
                    case LVNXGNumberType.UInt8:
                        result = byte.MaxValue;
                        break;
                    case LVNXGNumberType.UInt16:
                        result = ushort.MaxValue;
                        break;
                    case LVNXGNumberType.UInt32:
                        result = uint.MaxValue;
                        break;
                    case LVNXGNumberType.UInt64:
                    default:
                        result = ulong.MaxValue;
                        break;
                }
                Console.WriteLine(exception);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Setters box the argument exactly as given. After SetDouble(2.5) on an Int32 item,
        /// GetInt64 gives 2 through Convert.ToInt64's rounding, and Type still reads Int32.
        /// </summary>
        public void SetDouble(double value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = value;
        }

        public void SetInt64(long value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = value;
        }

        public void SetUInt64(ulong value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = value;
        }

        /// <summary>
        /// Only ComplexSingle and ComplexDouble are read, and each unboxing cast needs the stored
        /// value to be exactly that struct. ComplexExtended is mapped in the constructor, but here
        /// it throws InvalidDataException like every other Type.
        /// </summary>
        public void GetComplexDouble(ref double real, ref double imaginary)
        {
            switch (Type)
            {
                case LVNXGNumberType.ComplexSingle:
                    var complexSingle = (ComplexSingle) _currentValue;
                    real = complexSingle.Real;
                    imaginary = complexSingle.Imaginary;
                    break;
                case LVNXGNumberType.ComplexDouble:
                    var complexDouble = (ComplexDouble) _currentValue;
                    real = complexDouble.Real;
                    imaginary = complexDouble.Imaginary;
                    break;
                default:
                    throw new InvalidDataException("Unsupported Complext DataItem Type");
            }
        }

        /// <summary>
        /// The read-only check comes first. For a ComplexSingle item both parts are narrowed to
        /// float, so 0.1 is kept only at single precision.
        /// </summary>
        public void SetComplexDouble(double real, double imaginary)
        {
            if (!_isReadOnly)
            {
                switch (Type)
                {
                    case LVNXGNumberType.ComplexSingle:
                        var complexSingle = new ComplexSingle((float) real, (float) imaginary);
                        _currentValue = complexSingle;
                        break;
                    case LVNXGNumberType.ComplexDouble:
                        var complexDouble = new ComplexDouble(real, imaginary);
                        _currentValue = complexDouble;
                        break;
                    default:
                        throw new InvalidDataException("Unsupported Complext DataItem Type");
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }
        }

        private ICompositionHost _host;
        private readonly bool _isReadOnly;
        /// <summary>
        /// Holds whatever boxed value was supplied last, and every getter reads from it.
        /// </summary>
        private object _currentValue;
    }
}
