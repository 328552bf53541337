/*
 * Turns a byte count into text in binary units from B to TB with one decimal, either as one string
 * or as a separate number and unit.
 */
namespace GarteDex.Windows.Helpers;

public static class ByteSizeFormatter
{
    private static readonly string[] SizeSuffixes = { "B", "KB", "MB", "GB", "TB" };

    public static string Format(long bytes)
    {
        // Negative counts are shown as zero.
        if (bytes < 0)
            bytes = 0;

        if (bytes == 0)
            return "0 B";

        // The unit index is the floor of the base-1024 logarithm. For example, 1536 bytes gives
        // 1.06, so order 1 and "1.5 KB". Counts of 1024^5 and above stay in TB.
        int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        if (order >= SizeSuffixes.Length)
            order = SizeSuffixes.Length - 1;

        // Rounding to one decimal can reach 1024.0 just under the next unit, e.g. 1,048,575 bytes;
        // that value moves up a unit and shows "1.0 MB".
        double val = Math.Round((double)bytes / Math.Pow(1024, order), 1);
        if (val >= 1024 && order < SizeSuffixes.Length - 1)
            val = Math.Round((double)bytes / Math.Pow(1024, ++order), 1);
        return $"{val:F1} {SizeSuffixes[order]}";
    }
    
    /// <summary>
    /// 返回拆分后的数值与单位，方便用户调整每一部分的字号样式
    /// </summary>
    public static (string valueString, string suffix) FormatParts(long bytes)
    {
        if (bytes < 0)
            bytes = 0;

        // Zero gives the number "0" without a decimal, unlike the "0 B" from Format.
        if (bytes == 0)
            return ("0", "B");

        int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        if (order >= SizeSuffixes.Length)
            order = SizeSuffixes.Length - 1;

        double val = Math.Round((double)bytes / Math.Pow(1024, order), 1);
        if (val >= 1024 && order < SizeSuffixes.Length - 1)
            val = Math.Round((double)bytes / Math.Pow(1024, ++order), 1);
        return ($"{val:F1}", SizeSuffixes[order]);
    }
}
