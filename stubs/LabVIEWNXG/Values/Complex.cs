// Stand-in for LabVIEW NXG (not the real product): the complex number values ComplexSingle and ComplexDouble.
using System.Globalization;

namespace NationalInstruments.Core
{
    public struct ComplexSingle
    {
        public ComplexSingle(float real, float imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        public float Real { get; }
        public float Imaginary { get; }

        public static ComplexSingle[] ComposeArray(float[] real, float[] imaginary)
        {
            var result = new ComplexSingle[real.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new ComplexSingle(real[i], i < imaginary.Length ? imaginary[i] : 0);
            }
            return result;
        }

        public override string ToString() => ComplexDouble.Format(Real.ToString("R", CultureInfo.InvariantCulture), Imaginary.ToString("R", CultureInfo.InvariantCulture));
    }

    public struct ComplexDouble
    {
        public ComplexDouble(double real, double imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        public double Real { get; }
        public double Imaginary { get; }

        public static ComplexDouble[] ComposeArray(double[] real, double[] imaginary)
        {
            var result = new ComplexDouble[real.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new ComplexDouble(real[i], i < imaginary.Length ? imaginary[i] : 0);
            }
            return result;
        }

        public override string ToString() => Format(Real.ToString("R", CultureInfo.InvariantCulture), Imaginary.ToString("R", CultureInfo.InvariantCulture));

        // "re+imi" / "re-imi", invariant culture.
        internal static string Format(string re, string im) => re + (im.StartsWith("-") ? "" : "+") + im + "i";

        internal static bool TryParse(string text, out ComplexDouble value)
        {
            value = default(ComplexDouble);
            text = text.Trim();
            var style = NumberStyles.Float;
            if (!text.EndsWith("i"))
            {
                bool ok = double.TryParse(text, style, CultureInfo.InvariantCulture, out double real);
                value = new ComplexDouble(real, 0);
                return ok;
            }
            text = text.Substring(0, text.Length - 1);
            for (int i = text.Length - 1; i > 0; i--)
            {
                if ((text[i] == '+' || text[i] == '-') && char.ToUpperInvariant(text[i - 1]) != 'E')
                {
                    if (double.TryParse(text.Substring(0, i), style, CultureInfo.InvariantCulture, out double re)
                        && double.TryParse(text.Substring(i), style, CultureInfo.InvariantCulture, out double im))
                    {
                        value = new ComplexDouble(re, im);
                        return true;
                    }
                    return false;
                }
            }
            bool imOnly = double.TryParse(text, style, CultureInfo.InvariantCulture, out double imaginary);
            value = new ComplexDouble(0, imaginary);
            return imOnly;
        }
    }
}
