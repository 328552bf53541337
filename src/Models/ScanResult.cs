/*
 * Collects the JPEG and JXL paths found for a primary path, with their byte totals and a savings
 * estimate.
 */
using System.Collections.Generic;

namespace GarteDex.Windows.Models;

public class ScanResult
{
    public string PrimaryPath { get; set; } = string.Empty;
    public List<string> JpegFiles { get; set; } = new();
    public List<string> JxlFiles { get; set; } = new();
    
    public long TotalJpegBytes { get; set; }
    public long TotalJxlBytes { get; set; }
    /// <summary>
    /// A quarter of the JPEG bytes, truncated: 1,000,003 bytes gives 250,000.
    /// </summary>
    public long EstimatedSavedBytes => (long)(TotalJpegBytes * 0.25);
}
