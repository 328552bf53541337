namespace GarteDex.Windows.Models;

/// <summary>
/// What happens to a source photo once its conversion completed. SettingsDialog casts the combo
/// box index to this, so the order of the members is the order of its items.
/// </summary>
public enum DeleteStrategy
{
    KeepOriginal = 0,
    MoveToTrash = 1,
    DeleteImmediately = 2,
}
