using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALRINO.Scheduler
{
  /// <summary>
  /// Client-side conversions between Sexagesimal and double precision values.
  /// </summary>
  public class Sexagesimal
  {
    /// <summary>
    /// Private constructor: only the static members are meant to be used.
    /// </summary>
    private Sexagesimal() { }
    /// <summary>
    /// Conversion of Sexagesimals to double precision, which can be used for calculations.
    /// </summary>
    /// <param name="SexagesimalString">Sexagesimal string</param>
    /// <returns>Double precision equivalent of a sexagesimal</returns>
    /// <example>
    /// Conversion of a string value representing the right ascension
    /// of the celestial object CZ CANIS MAJORIS to double precision.
    /// <code>
    /// 
    /// Object Obj = new Object("CZ CANIS MAJORIS");
    /// string RAString = Obj.RA;
    /// double dRA = Sexagesimal.Parse(RAString);
    /// </code>
    /// </example>
    public static double Parse(string SexagesimalString)
    {
      // Empty or blank input yields 0 rather than an error.
      string Value = SexagesimalString.Trim();
      if (Value == "")
      {
        return 0.0;
      }
      int Sign = 1;
      // The sign is taken only from a leading minus, because the number pattern below drops '-';
      // "-00:30" still gives -0.5.
      if (Value[0] == '-')
      {
        Sign = -1;
        Value = Value.Substring(1);
      }

      Regex r;
      MatchCollection m;

      // Any run of digits and dots is a field, so colons, spaces or degree marks all work as
      // separators: "12 30 36" gives 12.51.
      r = new Regex(@"[0-9\.]+");
      m = r.Matches(Value);

      if (m.Count == 0)
      {
        return 0.0;
      }

      // Read with the invariant culture, so the decimal mark is a dot on every machine.
      double Result = Convert.ToDouble(m[0].Value, CultureInfo.InvariantCulture);
      if (m.Count > 1)
      {
        Result += (Convert.ToDouble(m[1].Value, CultureInfo.InvariantCulture) / 60.0);
        if (m.Count > 2)
        {
          Result += (Convert.ToDouble(m[2].Value, CultureInfo.InvariantCulture) / 3600.0);
        }
      }

      // Fields after the third are ignored.
      return Result * Sign;
    }
    /// <summary>
    /// Conversion of double precision value to a sexagesimal string, with
    /// delimiter characters specified for each field.
    /// </summary>
    /// <param name="Value">Double precision value to be coverted</param>
    /// <param name="Delimiter1">First field delimiter</param>
    /// <param name="Delimiter2">Second field delimiter</param>
    /// <param name="Delimiter3">Third field delimiter</param>
    /// <param name="DecimalDigits">Number of decimal places in third field.</param>
    /// <returns>Sexagesimal string</returns>
    public static string Format(double Value, string Delimiter1,
        string Delimiter2, string Delimiter3, int DecimalDigits)
    {
      int Sign = 1;
      // Work on the magnitude so floor rounds toward zero; the sign is re-added as text, which
      // keeps "-00" for values between -1 and 0.
      if (Value < 0.0)
      {
        Sign = -1;
        Value = -Value;
      }
      int iValue = (int)Math.Floor(Value);
      // Fraction times 60 gives minutes, then again for seconds: 1.5125 is 1, 30, 45.
      double dValue = ((Value - iValue) * 60.0);
      int iValue2 = (int)Math.Floor(dValue);
      dValue = ((dValue - iValue2) * 60.0);

      string DoubleFormat = "00";
      int i;
      if (DecimalDigits > 0)
      {
        DoubleFormat += '.';
        for (i = 0; i < DecimalDigits; i++)
        {
          DoubleFormat += '0';
        }
      }
      // Rounding the seconds to the chosen digits can yield "60", e.g. 59.7 with no decimals.
      // The decimal mark is a dot, as Parse reads it.
      string ThirdField = dValue.ToString(DoubleFormat, CultureInfo.InvariantCulture);
      // Carry a rounded 60 seconds into minutes, and 60 minutes into the first field, so 0.99999
      // prints 01:00:00, not 00:59:60.
      if (ThirdField.Substring(0, 2) == "60")
      {
        dValue = 0.0;
        ThirdField = dValue.ToString(DoubleFormat, CultureInfo.InvariantCulture);
        iValue2 += 1;

        if (iValue2 == 60)
        {
          iValue2 = 0;
          iValue += 1;
        }
      }
      // The first field is never wrapped, so 24 hours or 360 degrees print as is.
      string FirstField = iValue.ToString("00");
      if (Sign < 0)
      {
        FirstField = "-" + FirstField;
      }

      return FirstField + Delimiter1 + iValue2.ToString("00") + Delimiter2 + ThirdField + Delimiter3;
    }
    /// <summary>
    /// Converts a double precision value to a sexagesimal string delimited
    /// by colons.
    /// </summary>
    /// <param name="Value">Double precision value to be converted.</param>
    /// <param name="DecimalDigits">Number of decimal places in third field.</param>
    /// <returns>Sexagesimal string with colon delimiters.</returns>
    /// <example>
    /// A right ascension or hour angle in double precision to a sexagesimal string.
    /// <code>
    /// Double dRA = Object.RA;
    /// string RAString = Sexagesimal.FormatHMS(dRA,3);
    /// </code>
    /// </example>
    public static string FormatHMS(double Value, int DecimalDigits)
    {
      return Format(Value, ":", ":", "", DecimalDigits);
    }
    /// <summary>
    /// Converts a double precision value to a sexagesimal string delimited
    /// by colons with no decimal places set for the third field.
    /// </summary>
    /// <param name="Value">Double precision value to be converted.</param>
    /// <returns>Sexagesimal string with colon delimiters.</returns>
    /// <example>
    /// A right ascension or hour angle in double precision to a sexagesimal string.
    /// <code>
    /// Double dRA = Object.RA;
    /// string RAString = Sexagesimal.FormatHMS(dRA);
    /// </code>
    /// </example>
    public static string FormatHMS(double Value)
    {
      return Format(Value, ":", ":", "", 0);
    }
    /// <summary>
    /// Converts a double precision value to a sexagesimal string delimited
    /// by degrees, minutes and seconds.
    /// </summary>
    /// <param name="Value">Double precision value to be converted.</param>
    /// <param name="DecimalDigits">Number of decimal places in third field.</param>
    /// <returns>Sexagesimal string with degree, minute and second delimiters.</returns>
    /// <example>
    /// A declination in double precision to a sexagesimal string.
    /// <code>
    /// Double dDec = Object.Dec;
    /// string DecString = Sexagesimal.FormatDMS(dDec,3);
    /// </code>
    /// </example>
    public static string FormatDMS(double Value, int DecimalDigits)
    {
      return Format(Value, "° ", "' ", "\" ", DecimalDigits);
    }
    /// <summary>
    /// Converts a double precision value to a sexagesimal string delimited
    /// by degrees, minutes and seconds with no decimal places set for the third field.
    /// </summary>
    /// <param name="Value">Double precision value to be converted.</param>
    /// <returns>Sexagesimal string with degree, minute and second delimiters.</returns>
    /// <example>
    /// A declination in double precision to a sexagesimal string.
    /// <code>
    /// Double dDec = Object.Dec;
    /// string DecString = Sexagesimal.FormatDMS(dDec);
    /// </code>
    /// </example>
    public static string FormatDMS(double Value)
    {
      return Format(Value, "° ", "' ", "\" ", 0);
    }
  }
}
