using System.Numerics;

namespace GarteDex.Windows.Rendering;

/// <summary>
/// 折射色散着色参数，OuterOrButton 每帧更新，渲染线程读取其快照。
/// </summary>
public sealed class ChromeDispersionUniforms
{
    /// <summary>
    /// Light face with a near-black title over it when true, dark face with a white title when
    /// false.
    /// </summary>
    public bool IsLight;
    public bool IsEnabled;
    public bool IsProcessing;
    public bool MouseActive;
    /// <summary>
    /// Sheen sweeps per second: at 0.12 the band crosses the face about every 8.3 seconds.
    /// </summary>
    public float Speed;
    /// <summary>
    /// Sheen band strength; 1.4 is the button's resting value, 0.4 its disabled one.
    /// </summary>
    public float Sheen;
    /// <summary>
    /// Bevel width in button pixels (132 by 30); the texture is four times larger.
    /// </summary>
    public float BevelWidth;
    /// <summary>
    /// Pointer position, -1..1 across the button's width and height, +1 at the top edge.
    /// </summary>
    public Vector2 MousePos;

    public void CopyFrom(ChromeDispersionUniforms src)
    {
        IsLight = src.IsLight;
        IsEnabled = src.IsEnabled;
        IsProcessing = src.IsProcessing;
        MouseActive = src.MouseActive;
        Speed = src.Speed;
        Sheen = src.Sheen;
        BevelWidth = src.BevelWidth;
        MousePos = src.MousePos;
    }
}
