/*
 * Holds the parameters MeshGradientEval reads each frame: shape, motion and fade scalars, a
 * background, and eight weighted colour slots. Two builders return presets, and CopyFrom copies
 * one set into another.
 */
using System.Numerics;

namespace GarteDex.Windows.Rendering;

/// <summary>
/// 网格渐变着色参数 + 8 槽颜色。
/// </summary>
public sealed class MeshGradientUniforms
{
    /// <summary>
    /// Count is a float that the renderer truncates to an int; it picks how many Colors slots are
    /// blended.
    /// </summary>
    public float Count;
    public float Distortion;
    public float Swirl;
    public float Speed;
    public float Seed;
    public float Stretch;
    public float OffsetX;
    public float OffsetY;
    public float Power;
    public float Sheen;
    public float FadeStart;
    public float FadeEnd;
    public float RightBias;
    public Vector4 Bg;

    /// <summary>仅首 <see cref="Count"/> 项参与；xyz 为 0–1 颜色，w 为权重。</summary>
    public Vector4[] Colors = new Vector4[8];

    /// <summary>
    /// Copies colours element by element into this instance's own array, so afterwards the two
    /// objects do not share Colors; src.Colors needs at least as many entries as this array.
    /// </summary>
    public void CopyFrom(MeshGradientUniforms src)
    {
        Count = src.Count;
        Distortion = src.Distortion;
        Swirl = src.Swirl;
        Speed = src.Speed;
        Seed = src.Seed;
        Stretch = src.Stretch;
        OffsetX = src.OffsetX;
        OffsetY = src.OffsetY;
        Power = src.Power;
        Sheen = src.Sheen;
        FadeStart = src.FadeStart;
        FadeEnd = src.FadeEnd;
        RightBias = src.RightBias;
        Bg = src.Bg;
        for (var i = 0; i < Colors.Length; i++)
        {
            Colors[i] = src.Colors[i];
        }
    }

    /// <summary>
    /// Polar has a dark background and six colours; Vercel has a white background and five; the
    /// remaining slots stay zero.
    /// </summary>
    public static MeshGradientUniforms Polar()
    {
        var u = new MeshGradientUniforms
        {
            Count = 6, Distortion = 0.92f, Swirl = 0.28f, Speed = 2, Seed = 0.55f,
            Stretch = 1.62f, OffsetX = -0.04f, OffsetY = 0.02f, Power = 3.35f, Sheen = 0.42f,
            FadeStart = 0.6f, FadeEnd = 0.82f, RightBias = 0.8f,
            Bg = Hex(0x0b0b0d),
        };
        u.Colors[0] = HexW(0x4a0a2c, 0.85f);
        u.Colors[1] = HexW(0xff1a86, 1.35f);
        u.Colors[2] = HexW(0xff4eb0, 1.4f);
        u.Colors[3] = HexW(0xff5318, 1.15f);
        u.Colors[4] = HexW(0xffc43a, 1.4f);
        u.Colors[5] = HexW(0xfff4c4, 1.3f);
        return u;
    }

    public static MeshGradientUniforms Vercel()
    {
        var u = new MeshGradientUniforms
        {
            Count = 5, Distortion = 0.74f, Swirl = 0.2f, Speed = 1.9f, Seed = 2.15f,
            Stretch = 1.7f, OffsetX = -0.04f, OffsetY = 0.04f, Power = 2.9f, Sheen = 0.14f,
            FadeStart = 0.6f, FadeEnd = 0.82f, RightBias = 0.8f,
            Bg = Hex(0xffffff),
        };
        u.Colors[0] = HexW(0xffe08c, 1.1f);
        u.Colors[1] = HexW(0xffd045, 1.25f);
        u.Colors[2] = HexW(0xffc078, 1.05f);
        u.Colors[3] = HexW(0xff8aa6, 1.2f);
        u.Colors[4] = HexW(0xffd0e0, 0.85f);
        return u;
    }

    private static Vector4 Hex(int rgb) => HexW(rgb, 1f);
    /// <summary>
    /// Unpacks 0xRRGGBB into 0–1 channels with w as the weight, e.g. 0xff8000 gives (1, 0.502, 0,
    /// w).
    /// </summary>
    private static Vector4 HexW(int rgb, float w) =>
        new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, w);
}
