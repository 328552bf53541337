/*
 * Holds the user's conversion preferences and gives each delete strategy a display title and
 * description. An unrecognized strategy gets the keep-original title but an empty description.
 */
using System;

namespace GarteDex.Windows.Models;

public static class DeleteStrategyExtensions
{
    public static string GetTitle(this DeleteStrategy strategy)
    {
        return strategy switch
        {
            DeleteStrategy.KeepOriginal => "保留原始照片",
            DeleteStrategy.MoveToTrash => "移至回收站",
            DeleteStrategy.DeleteImmediately => "永久删除",
            _ => "保留原始照片"
        };
    }

    public static string GetDescription(this DeleteStrategy strategy)
    {
        return strategy switch
        {
            DeleteStrategy.KeepOriginal => "在原文件同目录下输出新照片，完整保留原件。",
            DeleteStrategy.MoveToTrash => "转码完成后，自动将原始照片移入系统回收站。",
            DeleteStrategy.DeleteImmediately => "转码完成后，直接彻底删除原始照片。",
            _ => ""
        };
    }
}

public class AppSettings
{
    public DeleteStrategy DeleteStrategy { get; set; }
    /// <summary>
    /// Defaults to one less than the logical processor count, never below 1: 8 processors give 7,
    /// and 1 processor gives 1.
    /// </summary>
    public int Concurrency { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);
    public int CompressionEffort { get; set; } = 7;
    public string CustomCjxlPath { get; set; } = "";
    public string CustomDjxlPath { get; set; } = "";
    public bool AutoCheckForUpdates { get; set; } = true;
    public string CustomUpdateFeedURL { get; set; } = "";
    public DateTime? LastCheckedDate { get; set; }
}
