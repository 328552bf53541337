namespace GarteDex.Windows.Helpers;

/// <summary>
/// The secondary transform animation that AnimatedIconBehavior plays on each visual state.
/// </summary>
public enum AnimatedIconTransformMode
{
    None = 0,
    Rotate90,
    TachometerSweep,
    Pulse,
    SubtlePress,
}
