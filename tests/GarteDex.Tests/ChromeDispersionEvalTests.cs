using System.Numerics;
using GarteDex.Windows.Rendering;
using Xunit;

namespace GarteDex.Tests;

/// <summary>
/// The main button's shader at OuterOrButton's texture size.
/// </summary>
public class ChromeDispersionEvalTests
{
    private const int Width = 528;
    private const int Height = 120;
    // Half a sweep at the resting speed: the sheen band crosses the middle of the face.
    private const float Time = 0.5f / 0.12f;

    private static byte[] Render(Action<ChromeDispersionUniforms>? change = null)
    {
        var u = new ChromeDispersionUniforms { IsEnabled = true, Speed = 0.12f, Sheen = 1.4f, BevelWidth = 5.6f };
        change?.Invoke(u);
        var pixels = new byte[Width * Height * 4];
        ChromeDispersionEval.Render(pixels, Width, Height, u, Time);
        return pixels;
    }

    private static int Brightness(byte[] pixels, int x, int y)
    {
        var i = (y * Width + x) * 4;
        return pixels[i] + pixels[i + 1] + pixels[i + 2];
    }

    [Fact]
    public void CornersAreTransparent_AndTheCentreOpaque()
    {
        var pixels = Render();

        foreach (var (x, y) in new[] { (0, 0), (Width - 1, 0), (0, Height - 1), (Width - 1, Height - 1) })
        {
            Assert.Equal(0, pixels[(y * Width + x) * 4 + 3]);
        }
        Assert.Equal(255, pixels[(Height / 2 * Width + Width / 2) * 4 + 3]);
    }

    [Fact]
    public void PointerHighlight_BrightensTheFaceUnderThePointer()
    {
        var pointer = new Vector2(0.5f, 0.2f);
        var without = Render(u => u.MousePos = pointer);
        var with = Render(u => { u.MousePos = pointer; u.MouseActive = true; });

        // MousePos maps -1..1 onto the width and the height, +1 at the top.
        int x = (int)(0.75f * Width), y = (int)(0.4f * Height);
        Assert.True(Brightness(with, x, y) > Brightness(without, x, y));
    }

    [Fact]
    public void DisabledFace_VariesLessAcrossItsWidth()
    {
        static double Spread(byte[] pixels)
        {
            // The middle row between the two rounded ends.
            var row = Enumerable.Range(Height / 2, Width - Height)
                .Select(x => (double)Brightness(pixels, x, Height / 2))
                .ToArray();
            var mean = row.Average();
            return Math.Sqrt(row.Average(v => (v - mean) * (v - mean)));
        }

        Assert.True(Spread(Render(u => u.IsEnabled = false)) < Spread(Render()));
    }
}
