// Stand-in for LabVIEW NXG (not the real product): value classes (clusters, lists of clusters, paths, variants, refnums).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataTypes;

namespace NationalInstruments.DataValues
{
    // A cluster value: its field values in order, enumerable, and by field name.
    public interface ICluster : IEnumerable<object>
    {
        IEnumerable<string> Names { get; }
        object this[string name] { get; }
    }

    public class DynamicCluster : ICluster
    {
        private readonly List<string> _names;
        private readonly List<object> _values;

        public DynamicCluster(IEnumerable<string> names, IEnumerable<object> values)
        {
            _names = names.ToList();
            _values = values.ToList();
        }

        // The cluster type when the value was made for one (DataServices), else null.
        public NIType Type { get; internal set; }

        public IEnumerable<string> Names => _names;

        public object this[string name]
        {
            get => _values[IndexOf(name)];
            set => _values[IndexOf(name)] = value;
        }

        private int IndexOf(string name)
        {
            int index = _names.IndexOf(name);
            if (index < 0)
            {
                throw new KeyNotFoundException($"The cluster has no field '{name}'.");
            }
            return index;
        }

        public IEnumerator<object> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => Type != null ? DataServices.FormatValue(Type, this) : "{" + string.Join(",", _names.Zip(_values, (n, v) => n + ":" + v)) + "}";
    }

    // An array of clusters (any rank, elements in row-major order).
    public class ClusterFieldCollection : IEnumerable<ICluster>
    {
        private readonly ICluster[] _items;
        private readonly int[] _lengths;

        public ClusterFieldCollection(NIType arrayType, int[] lengths, IEnumerable<ICluster> items)
        {
            Type = arrayType;
            _lengths = lengths;
            _items = items.ToArray();
        }

        public NIType Type { get; }
        public int Rank => _lengths.Length;
        public int Count => _items.Length;
        public int GetLength(int dimension) => _lengths[dimension];
        public ICluster this[int index] => _items[index];

        public IEnumerator<ICluster> GetEnumerator() => ((IEnumerable<ICluster>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => DataServices.FormatValue(Type, this);
    }

    public static class ListHelper
    {
        public static int GetRank(object list) => list is Array a ? a.Rank : list is ClusterFieldCollection c ? c.Rank : 1;

        public static int GetLength(object list) => list is ClusterFieldCollection c ? c.Count : list is ICollection col ? col.Count : 0;

        public static int GetLength(object list, int dimension) =>
            list is Array a ? a.GetLength(dimension) : list is ClusterFieldCollection c ? c.GetLength(dimension) : GetLength(list);

        public static long GetUpperBound(object list, int dimension) => GetLength(list, dimension) - 1L;
    }

    public class NIPath : IEquatable<NIPath>
    {
        private readonly string _path;

        public NIPath()
            : this(string.Empty)
        {
        }

        internal NIPath(string path)
        {
            _path = path;
        }

        public string ToWindowsPath() => _path;
        public override string ToString() => _path;
        public bool Equals(NIPath other) => other != null && string.Equals(_path, other._path, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => Equals(obj as NIPath);
        public override int GetHashCode() => _path.ToUpperInvariant().GetHashCode();
    }

    public class WindowsPathParser
    {
        public static WindowsPathParser Instance { get; } = new WindowsPathParser();

        // Separators become '\', repeated separators one (a leading "\\" of a UNC path stays), no trailing separator but a root's.
        public NIPath ParsePath(string path)
        {
            path = (path ?? string.Empty).Trim().Replace('/', '\\');
            bool unc = path.StartsWith(@"\\");
            while (path.Contains(@"\\"))
            {
                path = path.Replace(@"\\", @"\");
            }
            if (path.Length > 1 && path.EndsWith(@"\") && !path.EndsWith(@":\"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            return new NIPath(unc ? @"\" + path : path);
        }
    }

    // A value together with its type; the data is converted to the type when it can be.
    public class NIVariant
    {
        public NIVariant(object data, NIType type)
        {
            InnerType = type ?? NIType.Scalar("Unknown");
            Data = data != null && DataServices.TryConvertData(data, InnerType, out var converted) ? converted : data;
        }

        public object Data { get; }
        public NIType InnerType { get; }
        public override string ToString() => DataServices.FormatValue(NIType.Scalar("Variant"), this);
    }

    public struct Refnum
    {
        public Refnum(long value)
        {
            Value = value;
        }

        public long Value { get; set; }
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct TagRefnum : IEquatable<TagRefnum>
    {
        private string _value;

        public TagRefnum(string value)
        {
            _value = value;
        }

        public string Value
        {
            get => _value ?? string.Empty;
            set => _value = value;
        }

        public bool Equals(TagRefnum other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TagRefnum other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }
}
