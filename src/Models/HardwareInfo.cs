/*
 * Processor name and logical core count, joined into one display summary.
 */
namespace GarteDex.Windows.Models;

public class HardwareInfo
{
    public string ChipName { get; set; } = "x86_64 Processor";
    public int TotalCores { get; set; } = 1;

    public string SummaryText => $"{ChipName} ({TotalCores} 逻辑核心)";
}
