/*
 * Converts the documented factory-default text of each writable parameter into a FactoryDefault
 * holding a raw 16-bit register value. Build walks regs.All and looks up the text through
 * DefaultText. Parse then tries its cases in a fixed order: undetermined text, a bracketed integer
 * tag, a binary literal, a leading decimal number scaled by the parameter, and an enum label
 * match. If none of these fits, it falls back to raw 0. The second constructor argument is false
 * when no reliable value was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BriteDor.Core.Drive;

public static class FactoryDefaults
{
    /// <summary>True when there is no determined default: blank cell, "-" and prose that is obviously not a number.</summary>
    private static bool IsUndetermined(string s)
    {
        // Blank cells count as undetermined.
        if (string.IsNullOrWhiteSpace(s)) return true;
        string t = s.Trim();
        if (t == "-" || t == "—") return true;
        string low = t.ToLowerInvariant();
        // These are plain substring checks, so any lowercased text containing one of these
        // fragments yields no default at all.
        return low.Contains("завис") || low.Contains("model") || low.Contains("depend") || low.Contains("correlation");
    }

    /// <summary>
    /// Not anchored, so the tag may sit anywhere in the text. For example, "Выкл. = [0]" captures
    /// 0.
    /// </summary>
    private static readonly Regex BracketRe = new Regex(@"(?:=\s*)?\[\s*(-?\d+)\s*\]", RegexOptions.Compiled);
    private static readonly Regex BinaryRe = new Regex(@"^([01]{2,})b$", RegexOptions.Compiled);   // "1010b" — binary value
    /// <summary>
    /// Anchored at the start, so "28.8Гц" yields 28.8 and the unit is ignored. Only a dot works as
    /// the decimal separator.
    /// </summary>
    private static readonly Regex NumberRe = new Regex(@"^(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);

    private static string Despace(string s) => s.Replace(" ", "");

    /// <summary>"Out of Range" -> "outofrange", "Выкл." -> "выкл".</summary>
    private static string NormEnum(string s)
    {
        // Stripping punctuation and spaces lets enum labels match despite differences in spacing,
        // case or dots.
        return new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>"28. 8Гц" -> "28.8Гц", repeated whitespace collapsed.</summary>
    private static string CleanText(string s)
    {
        s = Regex.Replace(s, @"(?<=\d)\.\s+(?=\d)", ".");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        return s;
    }

    /// <summary>
    /// Clamps to the signed 16-bit range and then reinterprets the bits. For example, -1 becomes
    /// 65535 and 40000 becomes 32767.
    /// </summary>
    private static ushort ClampToRaw(int v) => unchecked((ushort)(short)Math.Clamp(v, short.MinValue, short.MaxValue));

    /// <summary>Strips a trailing "= [123]"/"[123]" tag from a factory value.</summary>
    public static string StripValueTag(string? s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, @"\s*=?\s*\[\s*-?\d+\s*\]\s*$", "").Trim();

    /// <returns>null -> no default determined.</returns>
    public static FactoryDefault? Parse(string? defaultText, ParameterInfo p, EnumCatalog? enums = null)
    {
        if (defaultText == null || IsUndetermined(defaultText)) return null;

        string text = defaultText.Trim();

        Match br = BracketRe.Match(text);
        // The bracket tag takes priority over any number in the text, so "50 Гц [500]" yields 500.
        if (br.Success && int.TryParse(br.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bracket))
        {
            return new FactoryDefault(ClampToRaw(bracket), true, true, CleanText(text));
        }

        string ns = Despace(text);

        Match bin = BinaryRe.Match(ns);
        // Literals longer than 16 digits cannot fit a ushort, so they fall through to the numeric
        // branch.
        if (bin.Success && bin.Groups[1].Value.Length <= 16)
        {
            return new FactoryDefault(Convert.ToUInt16(bin.Groups[1].Value, 2), true, false, ns);
        }

        Match num = NumberRe.Match(ns);
        if (num.Success && double.TryParse(num.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            // The raw value from the parameter's scale is checked against the signed 16-bit range
            // before p.FromDisplay produces the stored value.
            int unclampedRaw = p.Scale.FromDisplay(val, 0);
            bool inRange = unclampedRaw >= short.MinValue && unclampedRaw <= short.MaxValue;
            ushort raw = p.FromDisplay(val);
            if (inRange)
            {
                double roundTrip = p.ToDisplay(raw);
                // The tolerance is the larger of 0.01 and 0.01% of the value. For val 1000 that is
                // 0.1; for val 50 it is 0.01.
                inRange = Math.Abs(roundTrip - val) <= Math.Max(0.01, Math.Abs(val) * 0.0001);
            }
            return new FactoryDefault(raw, inRange, false, CleanText(text));
        }

        // Enum labels are tried only when the text does not begin with a number.
        if (enums != null && enums.IsEnum(p.Address))
        {
            string want = NormEnum(text);
            EnumOption? opt = enums.Options(p.Address)
                .FirstOrDefault(o => NormEnum(o.TextEn) == want || NormEnum(o.Text) == want);
            if (opt != null)
            {
                return new FactoryDefault(ClampToRaw(opt.Value), true, true, CleanText(text));
            }
        }

        // The text is kept but the value is 0 and flagged unreliable, so callers can still show
        // the documented wording.
        return new FactoryDefault(0, false, true, CleanText(text));
    }

    /// <summary>Factory default text documented for the parameter code, or null if there is none.</summary>
    public static string? DefaultText(ParamDocs docs, string code)
    {
        // A dot at index 1 means a one-digit group, as in "5.1".
        if (docs.For(code) is (_, var def, _) && def.Length > 0) return def;
        // single-digit group codes ("5.1") may be documented with a leading zero ("05.1").
        if (code.IndexOf('.') == 1 && docs.For("0" + code) is (_, var def2, _) && def2.Length > 0)
        {
            return def2;
        }
        return null;
    }

    public static IReadOnlyDictionary<ushort, FactoryDefault> Build(RegisterMap regs, ParamDocs docs, EnumCatalog enums)
    {
        Dictionary<ushort, FactoryDefault> byAddress = new();
        foreach (ParameterInfo p in regs.All)
        {
            if (!p.Writable) continue;
            string? def = DefaultText(docs, p.Code);
            // Null parse results are skipped, so parameters without a determinable default are
            // absent from the map.
            if (def != null && Parse(def, p, enums) is { } fd) byAddress[p.Address] = fd;
        }
        return byAddress;
    }
}
