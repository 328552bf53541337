using System.Numerics;

namespace GarteDex.Windows.Rendering;

/// <summary>
/// 主按钮的折射色散着色：药丸形铬面、边缘斜面折射出的彩边、扫过的光泽带与指针高光。
/// </summary>
public static class ChromeDispersionEval
{
    /// <summary>
    /// The texture is four times the 132 by 30 button, so BevelWidth is scaled by this.
    /// </summary>
    private const float TexelsPerButtonPixel = 4f;

    public static void Render(byte[] pixels, int width, int height, ChromeDispersionUniforms u, float time)
    {
        // The pill: a rectangle whose ends are half circles of radius height / 2, i.e. the points
        // within that radius of the segment between the two end centres.
        var radius = height * 0.5f;
        var halfSegment = MathF.Max(0f, width * 0.5f - radius);
        var centre = new Vector2(width * 0.5f, height * 0.5f);
        var bevel = MathF.Max(1f, u.BevelWidth * TexelsPerButtonPixel);
        var phase = time * u.Speed;
        // The pointer in texture pixels: -1..1 maps onto the width, and +1 is the top row.
        var mouse = new Vector2((u.MousePos.X + 1f) * 0.5f * width, (1f - u.MousePos.Y) * 0.5f * height);
        var glowRadius = height * 0.45f;

        for (var y = 0; y < height; y++)
        {
            // Pixels are packed 4 bytes each in B, G, R, A order with no row padding.
            var row = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var idx = row + x * 4;
                var p = new Vector2(x + 0.5f, y + 0.5f) - centre;
                var nearest = new Vector2(Math.Clamp(p.X, -halfSegment, halfSegment), 0f);
                var toEdge = p - nearest;
                var dist = toEdge.Length();
                // Signed distance to the outline: negative inside. The coverage ramps over the two
                // pixels around the outline, which softens the edge.
                var edge = dist - radius;
                var alpha = 1f - MeshGradientEval.Smoothstep(-1f, 1f, edge);
                if (alpha <= 0f)
                {
                    pixels[idx + 0] = 0;
                    pixels[idx + 1] = 0;
                    pixels[idx + 2] = 0;
                    pixels[idx + 3] = 0;
                    continue;
                }

                var normal = dist > 0.0001f ? toEdge / dist : Vector2.Zero;
                var uv = new Vector2((x + 0.5f) / width, (y + 0.5f) / height);
                var color = Shade(uv, normal, -edge, bevel, phase, u);

                if (u.MouseActive)
                {
                    // A Gaussian glow about 0.45 of the height wide, strongest under the pointer.
                    var d = (new Vector2(x + 0.5f, y + 0.5f) - mouse) / glowRadius;
                    var glow = MathF.Exp(-d.LengthSquared()) * (u.IsLight ? 0.12f : 0.22f);
                    color += new Vector3(glow, glow, glow * 1.05f);
                }

                if (u.IsProcessing && u.IsEnabled)
                {
                    // Accent-tinted stripes running to the right; their pace follows Speed, which
                    // OuterOrButton raises while processing.
                    var wave = 0.5f + 0.5f * MathF.Sin(6.2831853f * (uv.X * 3f - phase * 6f));
                    var accent = u.IsLight ? new Vector3(0f, 0.4f, 0.75f) : new Vector3(0.38f, 0.8f, 1f);
                    color = Vector3.Lerp(color, accent, 0.14f * wave);
                }

                if (!u.IsEnabled)
                {
                    // Disabled: most of the relief is flattened into a dull grey.
                    var flat = u.IsLight ? 0.84f : 0.22f;
                    color = Vector3.Lerp(color, new Vector3(flat, flat, flat), 0.8f);
                }

                // Premultiplied, as WriteableBitmap expects.
                pixels[idx + 0] = MeshGradientEval.ToByte(color.Z * alpha);
                pixels[idx + 1] = MeshGradientEval.ToByte(color.Y * alpha);
                pixels[idx + 2] = MeshGradientEval.ToByte(color.X * alpha);
                pixels[idx + 3] = MeshGradientEval.ToByte(alpha);
            }
        }
    }

    /// <summary>
    /// The face's colour at uv. Within the bevel (depth below its width) the surface slopes towards
    /// the outline, so the chrome behind it is seen displaced along the outward normal, and each
    /// channel by a different amount: red least, blue most, which gives the coloured fringe.
    /// </summary>
    private static Vector3 Shade(Vector2 uv, Vector2 normal, float depth, float bevel, float phase,
        ChromeDispersionUniforms u)
    {
        // slope is 1 at the outline and 0 at the inner edge of the bevel.
        var slope = 1f - MeshGradientEval.Saturate(depth / bevel);
        var bend = slope * slope * 0.09f;
        // The texture is 4.4 times wider than high, so the same displacement in uv is scaled to
        // look alike in both directions.
        var offset = -new Vector2(normal.X / 4.4f, normal.Y) * bend;

        var r = Chrome(uv + offset * 1.0f, phase, u);
        var g = Chrome(uv + offset * 1.4f, phase, u);
        var b = Chrome(uv + offset * 1.8f, phase, u);
        var color = new Vector3(r, g, b);

        // Light from above: the upper rim catches it and the lower rim falls into shade. Pixel y
        // grows downwards, so an upward normal has a negative y.
        var rim = slope * -normal.Y;
        color += new Vector3(rim * (u.IsLight ? 0.06f : 0.14f));
        return color;
    }

    /// <summary>
    /// Brightness of the chrome reflected at uv: a vertical gradient with soft horizontal bands and
    /// the sheen band that sweeps from left to right once per unit of phase.
    /// </summary>
    private static float Chrome(Vector2 uv, float phase, ChromeDispersionUniforms u)
    {
        var tone = u.IsLight
            ? 0.93f - 0.12f * uv.Y
            : 0.1f + 0.14f * (1f - uv.Y);
        tone += (u.IsLight ? 0.035f : 0.05f) * MathF.Sin(uv.Y * 9.5f + uv.X * 2.2f);

        // The band leans with height and runs from 0.3 before the left end to 0.3 past the right
        // end, so it enters and leaves the face fully.
        var along = uv.X + (uv.Y - 0.5f) * 0.25f;
        var centre = -0.3f + 1.6f * MeshGradientEval.Frac(phase);
        var band = (along - centre) / 0.09f;
        tone += MathF.Exp(-band * band) * u.Sheen * (u.IsLight ? 0.05f : 0.16f);
        return tone;
    }
}
