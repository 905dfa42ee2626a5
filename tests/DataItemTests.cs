/*
 * Checks how the COM server exposes a VI's inputs as typed data items. Each test writes a project
 * with one VI whose body is a string of DataItem elements built by In and Out, and opens it
 * through the shared Application. It then reads or sets items looked up by name in the VI's input
 * collection. Coverage runs through numbers of each width, booleans, strings, enums, paths,
 * refnums, timestamps, variants, arrays, clusters, waveforms and automation references. The last
 * test checks that the read-only default values of connected terminals refuse every setter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so the classes in the "COM server"
    /// collection run one at a time against _fixture.
    /// </summary>
    [Collection("COM server")]
    public class DataItemTests
    {
        /// <summary>
        /// Supplies the Application through which every test here opens its project.
        /// </summary>
        private readonly ComServerFixture _fixture;

        public DataItemTests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Builds one input DataItem element. Type and Default go through SecurityElement.Escape,
        /// because type texts like Enum&lt;UInt16&gt;(...) and defaults with quotes would otherwise
        /// break the XML attribute. Name is inserted as is. The `more` argument is raw attribute
        /// text, such as ElementDefault="7", placed before the closing /&gt;.
        /// </summary>
        private static string In(string name, string type, string value, string more = "") =>
            $"<DataItem Name=\"{name}\" Type=\"{SecurityElement.Escape(type)}\" Direction=\"Input\" Default=\"{SecurityElement.Escape(value)}\" {more}/>";

        /// <summary>
        /// Builds an output DataItem whose Wire names the input it takes its value from. Outputs
        /// are left out of the input collection and only come back from ExecuteVI.
        /// </summary>
        private static string Out(string name, string type, string wire) =>
            $"<DataItem Name=\"{name}\" Type=\"{SecurityElement.Escape(type)}\" Direction=\"Output\" Wire=\"{wire}\"/>";

        /// <summary>
        /// Writes a project holding the single VI V.gvi, whose body is the concatenated elements.
        /// It opens that project through the Application and returns the VI by its
        /// library-qualified name.
        /// </summary>
        private ILVNXGVI Open(params string[] dataItems) =>
            _fixture.Application.OpenProject(ComServerFixture.WriteProject(string.Empty, ("V.gvi", string.Concat(dataItems)))).GetVI("Library.gcomp::V.gvi");

        /// <summary>
        /// Shortcut for the common case where a test only needs the input collection of a newly
        /// opened VI.
        /// </summary>
        private ILVNXGDataItemCollection Inputs(params string[] dataItems) => Open(dataItems).GetInputDataItemCollection();

        /// <summary>
        /// Looks an item up by name and casts it to the interface the test expects; a wrong cast
        /// throws InvalidCastException, which fails the test.
        /// </summary>
        private static T Item<T>(ILVNXGDataItemCollection items, string name) => (T)items.GetNthSubPropertyByName(name);

        [Fact]
        public void AVIsInputsComeAsACollectionOfDataItemsHoldingTheirDefaults()
        {
            // Three inputs plus one output: the output must stay out of the input collection, so
            // NumItems is 3 and the lookup of Result gives null.
            var inputs = Inputs(In("Gain", "Double", "2.5"), In("On", "Boolean", "true"), In("Label", "String", "probe"), Out("Result", "Double", "Gain"));
            Assert.Equal(3, inputs.NumItems);
            // Items keep the order of the DataItem elements in the VI body.
            Assert.Equal(new[] { "Gain", "On", "Label" }, Enumerable.Range(0, 3).Select(inputs.GetNthSubPropertyName));
            // A Double input reports the general Number kind here; its exact width is on
            // ILVNXGNumberDataItem.Type.
            Assert.Equal(new[] { LVNXGDataItemType.Number, LVNXGDataItemType.Boolean, LVNXGDataItemType.String }, Enumerable.Range(0, 3).Select(inputs.GetNthSubPropertyType).ToArray());
            // Name lookup ignores case and returns the very object that lookup by index gives.
            Assert.Same(inputs.GetNthSubProperty(0), inputs.GetNthSubPropertyByName("gAIN"));
            // Each getter returns the Default attribute parsed for its type: "2.5" becomes 2.5 and
            // "true" becomes true.
            Assert.Equal(2.5, Item<ILVNXGNumberDataItem>(inputs, "Gain").GetDouble());
            Assert.True(Item<ILVNXGBooleanDataItem>(inputs, "ON").GetBooleanValue());
            Assert.Equal("probe", Item<ILVNXGStringDataItem>(inputs, "label").GetStringValue());
            Assert.Null(inputs.GetNthSubPropertyByName("Result"));
        }

        [Fact]
        public void NumbersOfEachWidthAndComplexNumbersReadAndSetAndClampWhatOverflows()
        {
            // Each row holds the type text (used as both item name and Type attribute), the
            // expected number width, the default text and that width's maximum. A Max of 0 marks
            // the two floating-point widths, which the clamp loop below skips.
            var widths = new (string Type, LVNXGNumberType Number, string Value, ulong Max)[]
            {
                ("Int8", LVNXGNumberType.Int8, "-5", 127), ("Int16", LVNXGNumberType.Int16, "-300", 32767),
                ("Int32", LVNXGNumberType.Int32, "100000", int.MaxValue), ("Int64", LVNXGNumberType.Int64, "-9000000000", long.MaxValue),
                ("UInt8", LVNXGNumberType.UInt8, "200", byte.MaxValue), ("UInt16", LVNXGNumberType.UInt16, "60000", ushort.MaxValue),
                ("UInt32", LVNXGNumberType.UInt32, "4000000000", uint.MaxValue), ("UInt64", LVNXGNumberType.UInt64, "18000000000000000000", ulong.MaxValue),
                ("Single", LVNXGNumberType.Single, "1.25", 0), ("Double", LVNXGNumberType.Double, "3.5", 0),
            };
            // Besides the ten widths, adds a ComplexDouble input and a Variant holding a
            // ComplexSingle, written in the Type=value form.
            var inputs = Inputs(widths.Select(w => In(w.Type, w.Type, w.Value)).Concat(new[] { In("CDB", "ComplexDouble", "1.5-2i"), In("CSG", "Variant", "ComplexSingle=0.5+1i") }).ToArray());
            foreach (var w in widths)
            {
                var number = Item<ILVNXGNumberDataItem>(inputs, w.Type);
                Assert.Equal(w.Number, number.Type);
                // Every default, parsed with the invariant culture, must equal what GetDouble
                // returns, whatever the width.
                Assert.Equal(double.Parse(w.Value, CultureInfo.InvariantCulture), number.GetDouble());
            }
            // Int64 and UInt64 are read again through their exact integer getters, since a double
            // cannot hold every 64-bit integer.
            Assert.Equal(-9000000000L, Item<ILVNXGNumberDataItem>(inputs, "Int64").GetInt64());
            Assert.Equal(18000000000000000000UL, Item<ILVNXGNumberDataItem>(inputs, "UInt64").GetUInt64());
            foreach (var w in widths.Where(w => w.Max != 0))
            {
                var number = Item<ILVNXGNumberDataItem>(inputs, w.Type);
                // Signed widths are given ulong.MaxValue and must read back their own maximum:
                // Int8 gives 127 and Int16 gives 32767.
                if (w.Type.StartsWith("Int"))
                {
                    number.SetUInt64(ulong.MaxValue);
                    Assert.Equal((long)w.Max, number.GetInt64());
                }
                else
                {
                    // Unsigned widths are given -1 and must read back their own maximum: UInt8
                    // gives 255 and UInt16 gives 65535.
                    number.SetInt64(-1);
                    Assert.Equal(w.Max, number.GetUInt64());
                }
            }
            var dbl = Item<ILVNXGNumberDataItem>(inputs, "Double");
            // An integer set on a Double item reads back as the same value in double form, -7.0.
            dbl.SetInt64(-7);
            Assert.Equal(-7.0, dbl.GetDouble());
            double re = 0, im = 0;
            // Asking a real number for complex parts throws InvalidDataException rather than
            // giving an imaginary part of 0.
            Assert.Throws<System.IO.InvalidDataException>(() => dbl.GetComplexDouble(ref re, ref im));
            foreach (var (name, type, real, imaginary) in new[] { ("CDB", LVNXGNumberType.ComplexDouble, 1.5, -2.0), ("CSG", LVNXGNumberType.ComplexSingle, 0.5, 1.0) })
            {
                // CDB is a number item itself, so the as-cast succeeds. CSG is a Variant, so the
                // cast gives null and the number is taken from the variant's Value.
                var complex = inputs.GetNthSubPropertyByName(name) as ILVNXGNumberDataItem ?? (ILVNXGNumberDataItem)Item<ILVNXGVariantDataItem>(inputs, name).Value;
                complex.GetComplexDouble(ref re, ref im);
                // 1.5-2i parses to real 1.5 and imaginary -2; 0.5+1i parses to 0.5 and 1.
                Assert.Equal((type, real, imaginary), (complex.Type, re, im));
                // A complex item of either width takes a new value and gives it back. 3.25 and -4
                // fit single precision exactly, so the ComplexSingle comparison holds too.
                complex.SetComplexDouble(3.25, -4);
                complex.GetComplexDouble(ref re, ref im);
                Assert.Equal((3.25, -4.0), (re, im));
            }
            // The variant's Type is the kind of what it holds, Number, not Variant.
            Assert.Equal(LVNXGDataItemType.Number, Item<ILVNXGVariantDataItem>(inputs, "CSG").Type);
        }

        [Fact]
        public void BooleansStringsAsUtf8OrAsciiBytesAndEnumsReadAndSet()
        {
            // Text holds "hé", whose é takes two bytes in UTF-8. Each enum default names one of
            // its listed values, on three different underlying widths.
            var inputs = Inputs(In("Bool", "Boolean", "true"), In("Text", "String", "h\u00e9"),
                In("Color", "Enum<UInt16>(Red,Green,Blue)", "Green"), In("Level", "Enum<UInt8>(Low,High)", "High"), In("Mode", "Enum<UInt32>(A,B,C,D)", "D"));
            var boolean = Item<ILVNXGBooleanDataItem>(inputs, "Bool");
            Assert.True(boolean.GetBooleanValue());
            boolean.SetBooleanValue(false);
            Assert.False(boolean.GetBooleanValue());

            var text = Item<ILVNXGStringDataItem>(inputs, "Text");
            // GetString gives UTF-8 bytes (three for these two characters). The ASCII form gives
            // one byte per character, with ? for the character ASCII cannot hold.
            Assert.Equal(new byte[] { 0x68, 0xC3, 0xA9 }, text.GetString());
            Assert.Equal(new byte[] { 0x68, (byte)'?' }, text.GetStringAsASCII());
            // SetString decodes its bytes as UTF-8: 0x41 0xC3 0xA9 becomes "Aé".
            text.SetString(new byte[] { 0x41, 0xC3, 0xA9 });
            Assert.Equal("A\u00e9", text.GetStringValue());
            text.SetStringFromASCII(Encoding.ASCII.GetBytes("abc"));
            Assert.Equal("abc", text.GetStringValue());

            var color = Item<ILVNXGEnumDataItem>(inputs, "Color");
            // GetEnumValues lists the names in declaration order. GetEnumValue is the zero-based
            // index into that list, so the default Green gives 1.
            color.GetEnumValues(out string[] names);
            Assert.Equal(new[] { "Red", "Green", "Blue" }, names);
            // An enum item's Type is its underlying integer width, taken from Enum<UInt16>.
            Assert.Equal((1u, LVNXGNumberType.UInt16), (color.GetEnumValue(), color.Type));
            color.SetEnumValue(2);
            Assert.Equal(2u, color.GetEnumValue());
            // High is index 1 of (Low,High) and D is index 3 of (A,B,C,D), each on its own width.
            Assert.Equal((LVNXGNumberType.UInt8, 1u), (Item<ILVNXGEnumDataItem>(inputs, "Level").Type, Item<ILVNXGEnumDataItem>(inputs, "Level").GetEnumValue()));
            Assert.Equal((LVNXGNumberType.UInt32, 3u), (Item<ILVNXGEnumDataItem>(inputs, "Mode").Type, Item<ILVNXGEnumDataItem>(inputs, "Mode").GetEnumValue()));
        }

        [Fact]
        public void PathsRefnumsTagsAndTimestampsReadAndSet()
        {
            // The defaults are a Windows path, a refnum number, tag names for Tag and TagRefnum,
            // and an ISO 8601 UTC time.
            var inputs = Inputs(In("File", "Path", @"C:\Data\file.txt"), In("Ref", "Refnum", "7"), In("Tag", "Tag", "Tank1"),
                In("TagRef", "TagRefnum", "Tank2"), In("Time", "Timestamp", "2024-05-01T12:00:00.0000000Z"));
            var path = Item<ILVNXGPathDataItem>(inputs, "File");
            Assert.Equal(@"C:\Data\file.txt", path.Path);
            path.Path = @"D:\other.txt";
            Assert.Equal(@"D:\other.txt", path.Path);

            var refnum = Item<ILVNXGReferenceDataItem>(inputs, "Ref");
            // A Refnum holds a number, read and set as a long; its DataItemTypeName is read
            // through the base interface.
            Assert.Equal((7L, "Refnum"), (refnum.GetRefnumValue(), ((ILVNXGDataItem)refnum).DataItemTypeName));
            refnum.SetRefnumValue(9);
            Assert.Equal(9L, refnum.GetRefnumValue());
            // A Tag falls in the Reference kind but keeps its own type name.
            Assert.Equal(("Tag", LVNXGDataItemType.Reference), (inputs.GetNthSubPropertyByName("Tag").DataItemTypeName, inputs.GetNthSubPropertyByName("Tag").DataItemType));
            var tagRefnum = Item<ILVNXGReferenceDataItem>(inputs, "TagRef");
            // A TagRefnum holds a name instead of a number.
            Assert.Equal(("Tank2", "TagRefnum"), (tagRefnum.GetRefnumName(), ((ILVNXGDataItem)tagRefnum).DataItemTypeName));
            tagRefnum.SetRefnumName("Tank3");
            Assert.Equal("Tank3", tagRefnum.GetRefnumName());

            var time = Item<ILVNXGTimestampDataItem>(inputs, "Time");
            // The timestamp is shown in local time in the M/d/yyyy h:mm:ss.fff tt form, so the
            // expected text is worked out from the UTC default in the current time zone. At UTC+2
            // it would be 5/1/2024 2:00:00.000 PM.
            string local = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("M/d/yyyy h:mm:ss.fff tt", CultureInfo.InvariantCulture);
            Assert.Equal(local, time.Timestamp);
            // A value set in that same form reads back unchanged.
            time.Timestamp = "1/2/2030 3:04:05.006 AM";
            Assert.Equal("1/2/2030 3:04:05.006 AM", time.Timestamp);
        }

        [Fact]
        public void AVariantHoldsAnItemOfItsInnerTypeAndChangesType()
        {
            // Variant defaults use the Type=value form. An empty default leaves the variant
            // without a type, and Variant=Double=2.5 nests a variant inside a variant.
            var inputs = Inputs(In("Any", "Variant", "Double=1.5"), In("List", "Variant", "Array<Int32>=[1,2]"), In("None", "Variant", ""),
                In("Wave", "Variant", "AnalogWaveform<Double>={dt:0.5,Y:[1]}"), In("Nested", "Variant", "Variant=Double=2.5"), In("Flags", "Variant", "Array<Boolean>=[true]"));
            var any = Item<ILVNXGVariantDataItem>(inputs, "Any");
            Assert.Equal(LVNXGDataItemType.Number, any.Type);
            Assert.Equal(1.5, ((ILVNXGNumberDataItem)any.Value).GetDouble());
            var list = Item<ILVNXGVariantDataItem>(inputs, "List");
            Assert.Equal(LVNXGDataItemType.Array, list.Type);
            Assert.Equal(new long[] { 1, 2 }, ((ILVNXGArrayDataItem)list.Value).GetInt64Array());
            // An empty variant still has a Value, whose kind is Unknown like the variant's own
            // Type.
            Assert.Equal((LVNXGDataItemType.Unknown, LVNXGDataItemType.Unknown), (Item<ILVNXGVariantDataItem>(inputs, "None").Type, Item<ILVNXGVariantDataItem>(inputs, "None").Value.DataItemType));
            var wave = (ILVNXGClusterDataItem)Item<ILVNXGVariantDataItem>(inputs, "Wave").Value;
            // A Double analog waveform is a cluster with the type name DoubleAnalogWaveform, and
            // its dt field carries the 0.5 from the default.
            Assert.Equal(("DoubleAnalogWaveform", 0.5), (((ILVNXGDataItem)wave).DataItemTypeName, ((ILVNXGNumberDataItem)wave.GetNthSubPropertyByName("dt")).GetDouble()));
            // Two Value steps reach the inner Double of the nested variant.
            Assert.Equal(2.5, ((ILVNXGNumberDataItem)((ILVNXGVariantDataItem)Item<ILVNXGVariantDataItem>(inputs, "Nested").Value).Value).GetDouble());
            // The array's element default is false even though the array holds true.
            Assert.False(((ILVNXGBooleanDataItem)((ILVNXGArrayDataItem)Item<ILVNXGVariantDataItem>(inputs, "Flags").Value).DefaultArrayElementValue).GetBooleanValue());

            // ChangeType puts a new item of the requested kind in the variant and returns it. That
            // item is the variant's Value, so writes through it show in the variant.
            var text = (ILVNXGStringDataItem)any.ChangeType(LVNXGDataItemType.String, string.Empty);
            Assert.Same(text, any.Value);
            text.SetStringValue("now text");
            Assert.Equal("now text", ((ILVNXGStringDataItem)any.Value).GetStringValue());
            // Each kind takes an empty type name except Waveform, which needs the waveform type
            // name. After each change, the return value, the variant's Type and its Value all
            // report the new kind.
            foreach (var (type, typeName) in new[] { (LVNXGDataItemType.Number, ""), (LVNXGDataItemType.Boolean, ""), (LVNXGDataItemType.Path, ""), (LVNXGDataItemType.Timestamp, ""), (LVNXGDataItemType.Variant, ""), (LVNXGDataItemType.Waveform, "DoubleAnalogWaveform") })
            {
                Assert.Equal(type, any.ChangeType(type, typeName).DataItemType);
                Assert.Equal(type, any.Type);
                Assert.Equal(type, any.Value.DataItemType);
            }
            // A Waveform change with a type name that is not a waveform's throws
            // ArgumentException; a change to Enum throws NotImplementedException.
            Assert.Throws<ArgumentException>(() => any.ChangeType(LVNXGDataItemType.Waveform, "Cluster"));
            Assert.Throws<NotImplementedException>(() => any.ChangeType(LVNXGDataItemType.Enum, string.Empty));
        }

        [Fact]
        public void ArraysGiveAndTakeEveryTypedFormWithTheirDimensionsAndElementDefault()
        {
            // ElementDefault is what DefaultArrayElementValue later reports. Numbers and Names are
            // given one; the other arrays keep their type's own element default.
            var inputs = Inputs(In("Numbers", "Array<Int32>", "[1,2,3]", "ElementDefault=\"7\""), In("Matrix", "Array<Double,2>", "[[1,2],[3,4]]"),
                In("Big", "Array<UInt64>", "[18000000000000000000]"), In("Names", "Array<String>", "[\"a\",\"bc\"]", "ElementDefault=\"none\""),
                In("Flags", "Array<Boolean>", "[true,false]"), In("Complexes", "Array<ComplexDouble>", "[1+1i,2-1i]"), In("Singles", "Array<ComplexSingle>", "[1+1i]"),
                In("Colors", "Array<Enum<UInt16>(Red,Green,Blue)>", "[Red,Blue]"), In("Variants", "Array<Variant>", "[\"Int32=4\",\"String=x\"]"));
            var numbers = Item<ILVNXGArrayDataItem>(inputs, "Numbers");
            // A new array is not fixed in size.
            Assert.Equal((LVNXGArrayType.Int32, false), (numbers.Type, numbers.IsFixed));
            Assert.Equal(new long[] { 1, 2, 3 }, numbers.GetInt64Array());
            // Numeric arrays read in any numeric form: the Int32 values also come out as doubles.
            Assert.Equal(new double[] { 1, 2, 3 }, numbers.GetDoubleArray());
            numbers.GetArrayDimensionsandBounds(out long[] sizes, out long[] lower, out long[] upper);
            // Sizes, lower bounds and upper bounds are concatenated. One dimension of size 3 gives
            // lower bound 0 and upper bound 2, that is, size minus one.
            Assert.Equal(new long[] { 3, 0, 2 }, sizes.Concat(lower).Concat(upper));
            Assert.Equal(7, ((ILVNXGNumberDataItem)numbers.DefaultArrayElementValue).GetInt64());
            numbers.SetInt64Array(new long[] { 4, 5 });
            Assert.Equal(new long[] { 4, 5 }, numbers.GetInt64Array());
            // Each Set replaces the whole contents in the form it is given, and the array then
            // reads back in that form.
            numbers.SetDoubleArray(new[] { 0.5 });
            Assert.Equal(new[] { 0.5 }, numbers.GetDoubleArray());
            numbers.SetUInt64Array(new ulong[] { 6 });
            Assert.Equal(new ulong[] { 6 }, numbers.GetUInt64Array());
            // Sizes 2 and 3 are given with no lower bounds. Reading back shows lower bounds 0 and
            // 0 beside the upper bounds 1 and 2 that were passed, and IsFixed stays true once set.
            numbers.SetArrayDimensionsandBounds(new long[] { 2, 3 }, new long[0], new long[] { 1, 2 });
            numbers.IsFixed = true;
            numbers.GetArrayDimensionsandBounds(out sizes, out lower, out upper);
            Assert.Equal(new long[] { 2, 3, 0, 0, 1, 2 }, sizes.Concat(lower).Concat(upper));
            Assert.True(numbers.IsFixed);

            var matrix = Item<ILVNXGArrayDataItem>(inputs, "Matrix");
            matrix.GetArrayDimensionsandBounds(out sizes, out lower, out upper);
            Assert.Equal(LVNXGArrayType.Double, matrix.Type);
            // Only sizes and upper bounds are compared: a 2 by 2 array has upper bounds 1 and 1.
            Assert.Equal(new long[] { 2, 2, 1, 1 }, sizes.Concat(upper));
            // A 2-D array flattens row by row: [[1,2],[3,4]] gives 1, 2, 3, 4.
            Assert.Equal(new double[] { 1, 2, 3, 4 }, matrix.GetDoubleArray());
            // A UInt64 value above long.MaxValue survives when read through GetUInt64Array.
            Assert.Equal(new[] { 18000000000000000000UL }, Item<ILVNXGArrayDataItem>(inputs, "Big").GetUInt64Array());

            var names = Item<ILVNXGArrayDataItem>(inputs, "Names");
            Assert.Equal(new[] { "a", "bc" }, names.GetStringArray());
            // Each string comes back as a variant holding an array of its byte values: "bc" gives
            // 98 and 99.
            Assert.Equal(new long[] { 98, 99 }, ((ILVNXGArrayDataItem)names.GetStringArrayasBytes()[1].Value).GetInt64Array());
            Assert.Equal("none", ((ILVNXGStringDataItem)names.DefaultArrayElementValue).GetStringValue());
            names.SetStringArray(new[] { "z" });
            Assert.Equal(new[] { "z" }, names.GetStringArray());

            var flags = Item<ILVNXGArrayDataItem>(inputs, "Flags");
            Assert.Equal(new[] { true, false }, flags.GetBooleanArray());
            // No ElementDefault was given here, so the Boolean element default is false.
            Assert.False(((ILVNXGBooleanDataItem)flags.DefaultArrayElementValue).GetBooleanValue());
            flags.SetBooleanArray(new[] { false, true, true });
            Assert.Equal(new[] { false, true, true }, flags.GetBooleanArray());

            var complexes = Item<ILVNXGArrayDataItem>(inputs, "Complexes");
            complexes.GetComplexDoubleArray(out double[] re, out double[] im);
            Assert.Equal(LVNXGArrayType.ComplexDouble, complexes.Type);
            // Real parts come first, then imaginary parts: 1+1i and 2-1i give re 1, 2 and im 1,
            // -1.
            Assert.Equal(new double[] { 1, 2, 1, -1 }, re.Concat(im));
            Assert.Equal(LVNXGNumberType.ComplexDouble, ((ILVNXGNumberDataItem)complexes.DefaultArrayElementValue).Type);
            complexes.SetComplexDoubleArray(new double[] { 3 }, new double[] { 4 });
            complexes.GetComplexDoubleArray(out re, out im);
            Assert.Equal(new double[] { 3, 4 }, re.Concat(im));
            var singles = Item<ILVNXGArrayDataItem>(inputs, "Singles");
            // The ComplexSingle array is set and read through the same double-valued calls.
            singles.SetComplexDoubleArray(new double[] { 2 }, new double[] { -3 });
            singles.GetComplexDoubleArray(out re, out im);
            Assert.Equal(new double[] { 2, -3 }, re.Concat(im));

            var colors = Item<ILVNXGArrayDataItem>(inputs, "Colors");
            Assert.Equal(LVNXGArrayType.Enum, colors.Type);
            // An enum array reads as the indices of its names: Red is 0 and Blue is 2.
            Assert.Equal(new ulong[] { 0, 2 }, colors.GetUInt64Array());
            ((ILVNXGEnumDataItem)colors.DefaultArrayElementValue).GetEnumValues(out string[] colorNames);
            Assert.Equal(new[] { "Red", "Green", "Blue" }, colorNames);

            // Each element text of a Variant array uses the Type=value form, so "Int32=4" becomes
            // a variant holding the number 4.
            var variants = Item<ILVNXGArrayDataItem>(inputs, "Variants").GetVariantArray();
            Assert.Equal(4, ((ILVNXGNumberDataItem)variants[0].Value).GetInt64());
            Assert.Equal("x", ((ILVNXGStringDataItem)variants[1].Value).GetStringValue());
        }

        [Fact]
        public void AClusterArraysElementsGiveTheirFieldsByIndexAndNameAndTakeAddedItems()
        {
            // An array of two clusters, each with the fields x, ok and name.
            var inputs = Inputs(In("Points", "Array<Cluster(x:Double,ok:Boolean,name:String)>", "[{x:1,ok:true,name:\"a\"},{x:2,ok:false,name:\"b\"}]"));
            var points = Item<ILVNXGArrayDataItem>(inputs, "Points");
            Assert.Equal(LVNXGArrayType.Cluster, points.Type);
            // GetClusterArray gives one cluster item per element. Fields are found by index or by
            // case-insensitive name, either directly or through GetItems.
            var elements = points.GetClusterArray();
            Assert.Equal(2, elements.Length);
            var second = elements[1];
            Assert.Equal(("x", LVNXGDataItemType.Number, 2.0), (second.GetNthSubPropertyName(0), second.GetNthSubPropertyType(0), ((ILVNXGNumberDataItem)second.GetNthSubProperty(0)).GetDouble()));
            Assert.False(((ILVNXGBooleanDataItem)second.GetNthSubPropertyByName("ok")).GetBooleanValue());
            Assert.Equal("b", ((ILVNXGStringDataItem)second.GetItems().GetNthSubPropertyByName("NAME")).GetStringValue());
            Assert.Equal("a", ((ILVNXGStringDataItem)elements[0].GetNthSubPropertyByName("name")).GetStringValue());

            // Field count taken before fields are added, to the second element only.
            int count = second.NumItems;
            var kinds = new[] { ("gain", LVNXGDataItemType.Number, ""), ("on", LVNXGDataItemType.Boolean, ""), ("unit", LVNXGDataItemType.String, ""),
                ("file", LVNXGDataItemType.Path, ""), ("at", LVNXGDataItemType.Timestamp, ""), ("wave", LVNXGDataItemType.Waveform, "DoubleAnalogWaveform") };
            foreach (var (name, type, typeName) in kinds)
            {
                // AddItem creates a field of the given kind on that element and returns it;
                // Waveform again needs its type name.
                var added = second.AddItem(name, type, typeName);
                Assert.Equal((name, type), (added.Name, added.DataItemType));
                Assert.Same(added, second.GetNthSubPropertyByName(name));
            }
            // Both the element and its item collection grow by the six added fields.
            Assert.Equal(count + kinds.Length, second.NumItems);
            Assert.Equal(count + kinds.Length, second.GetItems().NumItems);
            // The edited elements go back into the array before it is grown to three elements,
            // with no bounds given.
            points.SetClusterArray(elements);
            points.SetArrayDimensionsandBounds(new long[] { 3 }, new long[0], new long[0]);
            var padded = points.GetClusterArray();
            // Growing keeps existing elements, so the first still has the name a.
            Assert.Equal((3, "a"), (padded.Length, ((ILVNXGStringDataItem)padded[0].GetNthSubPropertyByName("name")).GetStringValue()));
            // The new third element has only the three fields of the declared cluster type, not
            // the fields added to the second element.
            Assert.Equal(new[] { "x", "ok", "name" }, Enumerable.Range(0, padded[2].NumItems).Select(padded[2].GetNthSubPropertyName));
            // Adding an Enum field throws NotSupportedException; a Waveform with a non-waveform
            // type name throws ArgumentException, as it does for ChangeType.
            Assert.Throws<NotSupportedException>(() => elements[0].AddItem("e", LVNXGDataItemType.Enum, string.Empty));
            Assert.Throws<ArgumentException>(() => elements[0].AddItem("w", LVNXGDataItemType.Waveform, "Cluster"));
        }

        [Fact]
        public void WaveformsOfEachElementTypeGiveT0DtYAndAttributes()
        {
            var elements = new[] { ("Double", LVNXGArrayType.Double), ("Single", LVNXGArrayType.Single), ("Int8", LVNXGArrayType.Int8), ("Int16", LVNXGArrayType.Int16),
                ("Int32", LVNXGArrayType.Int32), ("Int64", LVNXGArrayType.Int64), ("UInt8", LVNXGArrayType.UInt8), ("UInt16", LVNXGArrayType.UInt16),
                ("UInt32", LVNXGArrayType.UInt32), ("UInt64", LVNXGArrayType.UInt64), ("ComplexSingle", LVNXGArrayType.ComplexSingle), ("ComplexDouble", LVNXGArrayType.ComplexDouble) };
            // One waveform input per element type, named after that type, each with dt 0.5 and one
            // Y sample.
            var inputs = Inputs(elements.Select(e => In(e.Item1, $"AnalogWaveform<{e.Item1}>", "{dt:0.5,Y:[1]}")).ToArray());
            foreach (var (element, arrayType) in elements)
            {
                var wave = Item<ILVNXGClusterDataItem>(inputs, element);
                // Every waveform is of the Waveform kind, with a type name made of its element
                // type followed by AnalogWaveform. Its four fields come in the order t0, dt, Y,
                // attributes.
                Assert.Equal((LVNXGDataItemType.Waveform, element + "AnalogWaveform"), (((ILVNXGDataItem)wave).DataItemType, ((ILVNXGDataItem)wave).DataItemTypeName));
                Assert.Equal(new[] { "t0", "dt", "Y", "attributes" }, Enumerable.Range(0, wave.NumItems).Select(wave.GetNthSubPropertyName).ToArray());
                // Y's array type follows the waveform's element type.
                Assert.Equal(arrayType, ((ILVNXGArrayDataItem)wave.GetNthSubPropertyByName("Y")).Type);
            }
            var doubles = Item<ILVNXGClusterDataItem>(inputs, "Double");
            // Field kinds of the Double waveform, in field order.
            Assert.Equal(new[] { LVNXGDataItemType.Timestamp, LVNXGDataItemType.Number, LVNXGDataItemType.Array, LVNXGDataItemType.Array }, Enumerable.Range(0, 4).Select(doubles.GetNthSubPropertyType).ToArray());
            ((ILVNXGTimestampDataItem)doubles.GetNthSubProperty(0)).Timestamp = "5/1/2024 12:00:00.000 PM";
            ((ILVNXGNumberDataItem)doubles.GetNthSubPropertyByName("dt")).SetDouble(0.25);
            ((ILVNXGArrayDataItem)doubles.GetNthSubPropertyByName("Y")).SetDoubleArray(new[] { 1.0, 2.0 });
            // Values set through the cluster are visible through its item collection, looked up by
            // index or by name in any case.
            var fields = doubles.GetItems();
            Assert.Equal("5/1/2024 12:00:00.000 PM", ((ILVNXGTimestampDataItem)fields.GetNthSubPropertyByName("T0")).Timestamp);
            Assert.Equal(0.25, ((ILVNXGNumberDataItem)fields.GetNthSubProperty(1)).GetDouble());
            Assert.Equal(new[] { 1.0, 2.0 }, ((ILVNXGArrayDataItem)fields.GetNthSubPropertyByName("y")).GetDoubleArray());

            var attributes = (ILVNXGArrayDataItem)doubles.GetNthSubPropertyByName("attributes");
            // The attributes field is an array of clusters and starts empty.
            Assert.Equal((LVNXGArrayType.Cluster, 0), (attributes.Type, attributes.GetClusterArray().Length));
            // Growing it to one element gives a cluster to which a string field can be added and
            // read back.
            attributes.SetArrayDimensionsandBounds(new long[] { 1 }, new long[0], new long[0]);
            var attribute = attributes.GetClusterArray().Single();
            var unit = (ILVNXGStringDataItem)attribute.AddItem("unit", LVNXGDataItemType.String, string.Empty);
            unit.SetStringValue("V");
            Assert.Equal("V", ((ILVNXGStringDataItem)attribute.GetNthSubPropertyByName("unit")).GetStringValue());
            // The attributes array takes only one dimension: asking for two throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => attributes.SetArrayDimensionsandBounds(new long[] { 1, 1 }, new long[0], new long[0]));
        }

        [Fact]
        public void AnAutomationReferenceGoesInAsACOMObjectAndComesBackThroughTheRefnumTable()
        {
            // The output is wired to the input, so a run hands back whatever object the input
            // held.
            var vi = Open(In("COM", "AutomationRefnum", "0"), Out("COM out", "AutomationRefnum", "COM"));
            var inputs = vi.GetInputDataItemCollection();
            var com = Item<ILVNXGAutomationReferenceDataItem>(inputs, "COM");
            // A default of 0 holds no object, so GetValue gives null.
            Assert.Null(com.GetValue());
            var plugins = _fixture.Application.GetPlugins();
            com.SetValue(plugins);
            // The finally block runs CleanupRuntimeReferences even when the assertion inside
            // fails.
            try
            {
                var outputs = vi.ExecuteVI(inputs, default(LVNXGShowFrontPanelOptions), false);
                // The output gives back the same COM object that was set, compared by reference.
                Assert.Same(plugins, Item<ILVNXGAutomationReferenceDataItem>(outputs, "COM out").GetValue());
            }
            finally
            {
                vi.CleanupRuntimeReferences();
            }
            // After cleanup the input's reference no longer resolves, so reading it throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => com.GetValue());
        }

        [Fact]
        public void EverySetOnAReadOnlyItemIsRefused()
        {
            // One input of each kind tested above. GetConnectedTerminals gives the terminals,
            // whose DefaultValue items are read-only.
            var terminals = Open(In("N", "Double", "1"), In("B", "Boolean", "true"), In("S", "String", "s"), In("E", "Enum<UInt8>(A,B)", "A"), In("P", "Path", @"C:\a"),
                In("R", "Refnum", "1"), In("T", "Timestamp", ""), In("V", "Variant", "Double=1"), In("A", "Array<Double>", "[1]"), In("L", "Array<Cluster(x:Double)>", "[{x:1}]"),
                In("W", "AnalogWaveform<Double>", "{Y:[1]}"), In("C", "AutomationRefnum", "0")).GetConnectedTerminals();
            // Looks up a terminal's default item by name and casts it; each call does a new
            // lookup.
            T Default<T>(string name) => (T)terminals.GetItemByName(name).DefaultValue;
            var number = Default<ILVNXGNumberDataItem>("N");
            var text = Default<ILVNXGStringDataItem>("S");
            var variant = Default<ILVNXGVariantDataItem>("V");
            var array = Default<ILVNXGArrayDataItem>("A");
            // Covers every setter of every kind. This includes ChangeType, array retyping and
            // resizing, adding a field to an element of a cluster array, and setting a field
            // nested in a waveform.
            var refusals = new Action[]
            {
                () => number.SetDouble(2), () => number.SetInt64(2), () => number.SetUInt64(2), () => number.SetComplexDouble(1, 2),
                () => Default<ILVNXGBooleanDataItem>("B").SetBooleanValue(false),
                () => text.SetStringValue("t"), () => text.SetString(new byte[0]), () => text.SetStringFromASCII(new byte[0]),
                () => Default<ILVNXGEnumDataItem>("E").SetEnumValue(1), () => Default<ILVNXGPathDataItem>("P").Path = "x",
                () => Default<ILVNXGReferenceDataItem>("R").SetRefnumValue(2), () => Default<ILVNXGTimestampDataItem>("T").Timestamp = "x",
                () => variant.Value = number as ILVNXGDataItem, () => variant.ChangeType(LVNXGDataItemType.String, string.Empty),
                () => array.Type = LVNXGArrayType.Int8, () => array.IsFixed = true, () => array.SetDoubleArray(new double[0]), () => array.SetInt64Array(new long[0]),
                () => array.SetUInt64Array(new ulong[0]), () => array.SetBooleanArray(new bool[0]), () => array.SetComplexDoubleArray(new double[0], new double[0]),
                () => array.SetStringArray(new string[0]), () => array.SetVariantArray(new ILVNXGVariantDataItem[0]), () => array.SetStringArrayasBytes(new ILVNXGVariantDataItem[0]),
                () => array.SetClusterArray(new ILVNXGClusterDataItem[0]), () => array.SetArrayDimensionsandBounds(new long[] { 1 }, new long[0], new long[0]),
                () => Default<ILVNXGArrayDataItem>("L").GetClusterArray()[0].AddItem("y", LVNXGDataItemType.Number, string.Empty),
                () => ((ILVNXGNumberDataItem)Default<ILVNXGClusterDataItem>("W").GetNthSubPropertyByName("dt")).SetDouble(1),
                () => Default<ILVNXGAutomationReferenceDataItem>("C").SetValue(null),
            };
            foreach (var refusal in refusals)
            {
                // Each refusal must throw InvalidOperationException with exactly this message.
                Assert.Equal("Cannot set Value for readonly DataItem", Assert.Throws<InvalidOperationException>(refusal).Message);
            }
        }
    }
}
