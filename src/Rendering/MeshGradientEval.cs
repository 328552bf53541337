/*
 * Renders an animated mesh gradient on the CPU into a 32-bit BGRA byte buffer. Render turns the
 * time into a phase t and places the colour spots once per frame. For each visible pixel,
 * EvaluateVisible warps the coordinate with value noise and swirls, blends the spot colours by
 * inverse-distance weights, and fades the result into the background towards the left. The helpers
 * are pure functions, so equal uniforms and time give equal images.
 */
using System.Numerics;

namespace GarteDex.Windows.Rendering;

public static class MeshGradientEval
{
    /// <summary>
    /// pixels must hold width*height*4 bytes, row-major with no row padding. Count is truncated to
    /// an int and indexes the eight-slot spans and Colors.
    /// </summary>
    public static void Render(byte[] pixels, int width, int height, MeshGradientUniforms u, float time)
    {
        // Seed also shifts the phase, so presets with equal Speed start at different points; for
        // example time 0 with Seed 0.55 gives t = 0.5*(41.5+3.85) = 22.675.
        var t = 0.5f * (time * u.Speed + 41.5f + u.Seed * 7f);
        var count = (int)u.Count;
        Span<Vector2> spots = stackalloc Vector2[8];
        Span<Vector3> rgb = stackalloc Vector3[8];
        Span<float> weights = stackalloc float[8];
        for (var i = 0; i < count; i++)
        {
            spots[i] = SpotPosition(i, t, u);
            rgb[i] = new Vector3(u.Colors[i].X, u.Colors[i].Y, u.Colors[i].Z);
            weights[i] = u.Colors[i].W;
        }

        var bg = new Vector3(u.Bg.X, u.Bg.Y, u.Bg.Z);
        var smoke = Vector3.Lerp(bg, rgb[0], 0.7f);
        var bgB = ToByte(bg.Z);
        var bgG = ToByte(bg.Y);
        var bgR = ToByte(bg.X);

        var invW = 1f / width;
        var invH = 1f / height;

        // 左侧近乎全背景的区域整行直接填背景，无需逐像素求值。
        var fadeZeroMax = (int)((u.FadeStart - 0.12f) * width) - 1;
        // Left of FadeStart-0.12, both smokeMix and fade are zero, so EvaluateVisible would return
        // only background plus dither; those columns get the plain background bytes instead. The
        // -1 keeps their pixel centres left of that edge, so with FadeStart 0.6 and width 1000
        // roughly the first 479 columns are filled this way.
        var x0 = Math.Clamp(fadeZeroMax, 0, width);

        for (var y = 0; y < height; y++)
        {
            var row = y * width * 4;
            var vy = (y + 0.5f) * invH;

            for (var x = 0; x < x0; x++)
            {
                var idx = row + x * 4;
                pixels[idx + 0] = bgB;
                pixels[idx + 1] = bgG;
                pixels[idx + 2] = bgR;
                pixels[idx + 3] = 255;
            }

            for (var x = x0; x < width; x++)
            {
                var uv = new Vector2((x + 0.5f) * invW, vy);
                var fragPx = new Vector2(x + 0.5f, y + 0.5f);
                var result = EvaluateVisible(uv, fragPx, u, t, count, spots, rgb, weights, bg, smoke);

                var idx = row + x * 4;
                pixels[idx + 0] = ToByte(result.Z);
                pixels[idx + 1] = ToByte(result.Y);
                pixels[idx + 2] = ToByte(result.X);
                pixels[idx + 3] = 255;
            }
        }
    }

    /// <summary>单片段可见求值。</summary>
    private static Vector3 EvaluateVisible(Vector2 uv0, Vector2 fragPx, MeshGradientUniforms u,
        float t, int count, Span<Vector2> spots, Span<Vector3> rgb, Span<float> weight, Vector3 bg, Vector3 smoke)
    {
        var uv = uv0;
        var x01 = uv.X;
        // x01 keeps the unwarped x so the fade follows the screen rather than the distorted field;
        // Stretch scales x about the centre, e.g. Stretch 1.62 maps x 0.8 to 0.986.
        uv.X = (uv.X - 0.5f) * u.Stretch + 0.5f;
        uv.X += u.OffsetX;
        uv.Y += u.OffsetY;

        var distX = VNoise(uv * 1.35f + new Vector2(t * 0.11f, -t * 0.07f));
        var distY = VNoise(uv * 2.1f + new Vector2(-t * 0.08f, t * 0.1f) + new Vector2(3.7f, 3.7f));
        // Both noise samples are mapped from 0–1 to -1–1, with the y sample shifting x and the x
        // sample shifting y.
        var distortOffset = new Vector2(distY * 2f - 1f, distX * 2f - 1f);
        uv += u.Distortion * 0.18f * distortOffset;

        // swirlMask rises from 0 at the centre to 1 at distance 1, so the sine warp below is
        // strongest near the centre and the vortex rotation strongest away from it.
        var swirlMask = Smoothstep(0f, 1f, (uv - new Vector2(0.5f)).Length());
        var swirlFactor = 1f - swirlMask;
        for (var i = 1; i <= 2; i++)
        {
            var base1 = (float)i;
            uv.X += u.Distortion * swirlFactor / base1 *
                    MathF.Sin(t + base1 * 0.4f * Smoothstep(0f, 1f, uv.Y)) *
                    MathF.Cos(0.2f * t + base1 * 2.4f * Smoothstep(0f, 1f, uv.Y));
            uv.Y += u.Distortion * swirlFactor / base1 *
                    MathF.Cos(t + base1 * 2f * Smoothstep(0f, 1f, uv.X));
        }

        var vortexUV = Rotate(uv - new Vector2(0.5f), -3f * u.Swirl * swirlMask) + new Vector2(0.5f);
        var vortexAmount = u.Swirl * 0.32f;
        const int polarIter = 4;
        for (var i = 1; i <= polarIter; i++)
        {
            var ii = (float)i;
            var cvx = MathF.Cos(t + ii * 1.5f * vortexUV.Y);
            vortexUV.X += vortexAmount / ii * cvx;
            var cvy = MathF.Cos(t + ii * vortexUV.X);
            vortexUV.Y += vortexAmount / ii * cvy;
        }

        var color = Vector3.Zero;
        var totalWeight = 0f;
        for (var i = 0; i < count; i++)
        {
            // Raising the distance to Power sharpens each spot: with Power 3.35 a spot at distance
            // 0.25 gets about ten times the influence of one at 0.5. The 0.0001 and 0.001 floors
            // keep a pixel on a spot centre finite.
            var distance = MathF.Pow(MathF.Max((vortexUV - spots[i]).Length(), 0.0001f), u.Power);
            var influence = weight[i] / (distance + 0.001f);
            color += rgb[i] * influence;
            totalWeight += influence;
        }
        // With positive weights this is a weighted average, so the colour stays within the range
        // of the spot colours.
        color /= MathF.Max(totalWeight, 0.0001f);

        // Rec. 601 luminance raised to 2.8 makes the sheen lift only bright areas towards a warm
        // white.
        var lum = Vector3.Dot(color, new Vector3(0.299f, 0.587f, 0.114f));
        var warmSheen = MathF.Pow(Saturate(lum), 2.8f) * u.Sheen;
        color = Vector3.Lerp(color, new Vector3(1f, 0.94f, 0.72f), warmSheen * 0.55f);
        color += warmSheen * 0.22f * new Vector3(1f, 0.92f, 0.62f);

        var fade = Smoothstep(u.FadeStart, u.FadeEnd, x01);
        fade = fade * fade * (3f - 2f * fade);
        // smokeMix starts 0.12 before fade does, so the background turns to smoke before the
        // gradient shows.
        var smokeMix = Smoothstep(MathF.Max(0f, u.FadeStart - 0.12f), u.FadeEnd, x01);
        color = Vector3.Lerp(Vector3.Lerp(bg, smoke, smokeMix), color, fade);

        // A per-pixel offset of up to half an 8-bit step breaks up banding in smooth ramps.
        var dither = (Hash21(fragPx) - 0.5f) / 255f;
        color += new Vector3(dither, dither, dither);

        return color;
    }

    private static Vector2 SpotPosition(float i, float t, MeshGradientUniforms u)
    {
        var p = (i + u.Seed) * 0.37f;
        var baseFreq = 0.6f + Frac((i + u.Seed) / 3f) * 0.9f;
        var yFreq = 0.8f + Frac((i + u.Seed + 1f) / 4f);
        var x = MathF.Sin(t * baseFreq + p);
        var y = MathF.Cos(t * yFreq + p * 1.5f);
        // Spots orbit (RightBias, 0.5) with half-ranges 0.36 and 0.44, so with RightBias 0.8 their
        // x spans 0.44 to 1.16 and the colour sits on the right.
        return new Vector2(u.RightBias, 0.5f) + new Vector2(0.36f, 0.44f) * new Vector2(x, y);
    }

    private static Vector2 Rotate(Vector2 p, float th)
    {
        var c = MathF.Cos(th);
        var s = MathF.Sin(th);
        return new Vector2(c * p.X - s * p.Y, s * p.X + c * p.Y);
    }

    private static float Hash21(Vector2 p)
    {
        p = Frac(p * new Vector2(0.3183099f, 0.3678794f) + new Vector2(0.1f));
        var dot = Vector2.Dot(p, p + new Vector2(19.19f));
        p += new Vector2(dot);
        return Frac(p.X * p.Y);
    }

    private static Vector2 Frac(Vector2 p) => new(Frac(p.X), Frac(p.Y));

    private static float VNoise(Vector2 st)
    {
        var p = new Vector2(MathF.Floor(st.X), MathF.Floor(st.Y));
        var f = Frac(st);
        var a = Hash21(p);
        var b = Hash21(p + new Vector2(1f, 0f));
        var c = Hash21(p + new Vector2(0f, 1f));
        var d = Hash21(p + new Vector2(1f, 1f));
        // Value noise blends hashes from the four cell corners with the curve 3f²-2f³, so the
        // result is continuous across cells.
        var i = f * f * (new Vector2(3f) - 2f * f);
        return Lerp(Lerp(a, b, i.X), Lerp(c, d, i.X), i.Y);
    }

    internal static float Smoothstep(float edge0, float edge1, float x)
    {
        var t = Saturate((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    internal static byte ToByte(float x) => (byte)(Math.Clamp(x, 0f, 1f) * 255f);

    internal static float Saturate(float x) => Math.Clamp(x, 0f, 1f);

    internal static float Frac(float x) => x - MathF.Floor(x);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
