/*
 * A button control that draws a shaded backdrop. The backdrop is rendered into a 528×120 buffer
 * with four bytes per pixel on a thread-pool task, then copied into a WriteableBitmap on the UI
 * thread. Dependency properties and pointer handlers set target values for sheen, speed and scale.
 * A 16 ms DispatcherTimer eases the live values toward those targets and asks for a new frame on
 * every tick. The _renderGate flag allows only one frame in flight, and _drawUniforms is the
 * snapshot the worker reads. Loaded starts the clock and timer, and Unloaded stops them.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GarteDex.Windows.Rendering;
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;

namespace GarteDex.Windows.Controls
{
    /// <summary>
    /// 外层主按钮组件。
    /// 叠加在后台线程上逐帧计算的折射色散着色效果。
    /// </summary>
    public sealed partial class OuterOrButton : UserControl
    {
        /// <summary>
        /// Title's change callback copies the new string into TitleTextBlock. A non-string value
        /// such as null fails the pattern match, so the old text stays.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(OuterOrButton), new PropertyMetadata("无损瘦身", OnTitleChanged));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// Changing IsProcessing re-derives the targets. While enabled, processing multiplies the
        /// base speed by 2.4 and switches the bars to random heights.
        /// </summary>
        public static readonly DependencyProperty IsProcessingProperty =
            DependencyProperty.Register(nameof(IsProcessing), typeof(bool), typeof(OuterOrButton), new PropertyMetadata(false, OnIsProcessingChanged));

        public bool IsProcessing
        {
            get => (bool)GetValue(IsProcessingProperty);
            set => SetValue(IsProcessingProperty, value);
        }

        /// <summary>
        /// UpdateVisualState mirrors this onto RootButton.IsEnabled. When false, the non-hover
        /// targets drop to sheen 0.4 and speed 0.06.
        /// </summary>
        public static readonly DependencyProperty IsButtonEnabledProperty =
            DependencyProperty.Register(nameof(IsButtonEnabled), typeof(bool), typeof(OuterOrButton), new PropertyMetadata(true, OnIsButtonEnabledChanged));

        public bool IsButtonEnabled
        {
            get => (bool)GetValue(IsButtonEnabledProperty);
            set => SetValue(IsButtonEnabledProperty, value);
        }

        /// <summary>
        /// The buffer allocation and both Render size arguments come from these constants, for
        /// example 528 × 120 × 4 = 253,440 bytes.
        /// </summary>
        private const int ShaderWidth = 528;
        private const int ShaderHeight = 120;

        private readonly WriteableBitmap _shaderBitmap;
        private readonly byte[] _pixelBuffer;
        /// <summary>
        /// Handlers and the tick edit _uniforms on the UI thread. _drawUniforms is refilled only
        /// after the gate is taken, so it cannot change while a worker is rendering from it.
        /// </summary>
        private readonly ChromeDispersionUniforms _uniforms = new();
        private readonly ChromeDispersionUniforms _drawUniforms = new();
        /// <summary>
        /// Supplies the shader time and the bar phase. It restarts on each Loaded, so both start
        /// again from zero.
        /// </summary>
        private readonly Stopwatch _clock = new();
        private readonly DispatcherTimer _animationTimer;

        private const float BaseSpeed = 0.12f;
        private const float BaseSheen = 1.4f;
        /// <summary>
        /// Targets that the tick eases toward. UpdateVisualState and the pointer handlers write
        /// them.
        /// </summary>
        private float _targetSheen = BaseSheen;
        private float _targetSpeed = BaseSpeed;

        private bool _isHovered;
        private double _currentScale = 1.0;
        private double _targetScale = 1.0;

        /// <summary>
        /// Counts ticks so the bars update every fourth tick. After wrapping to int.MinValue the
        /// count is still a multiple of 4, so the cadence holds.
        /// </summary>
        private int _equalizerStep;
        /// <summary>
        /// 0 means no render is in flight and 1 means one is. CompareExchange sets it, and every
        /// exit path of the worker clears it.
        /// </summary>
        private int _renderGate;

        /// <summary>
        /// Raised from OnButtonClick with this control as the sender instead of the inner button.
        /// </summary>
        public event RoutedEventHandler? Click;

        public OuterOrButton()
        {
            this.InitializeComponent();

            _shaderBitmap = new WriteableBitmap(ShaderWidth, ShaderHeight);
            _pixelBuffer = new byte[ShaderWidth * ShaderHeight * 4];
            this.ShaderImage.Source = _shaderBitmap;

            // DispatcherTimer ticks on the UI thread, so OnAnimationTick can touch elements and
            // _uniforms directly.
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _animationTimer.Tick += OnAnimationTick;

            this.ActualThemeChanged += (_, _) => ApplyPresetForTheme();
            this.Loaded += (_, _) =>
            {
                // The preset is applied before the first frame so the uniforms match the theme.
                // The clock restarts so time begins near zero, and one render is queued so the
                // image isn't blank before the first tick.
                ApplyPresetForTheme();
                _clock.Restart();
                QueueShaderRender();
                _animationTimer.Start();
            };
            this.Unloaded += (_, _) =>
            {
                // A render already in flight still finishes and releases the gate after the timer
                // stops.
                _animationTimer.Stop();
                _clock.Stop();
            };
        }

        /// <summary>
        /// Sets speed and sheen to their base values at once, without easing, and fixes the bevel
        /// width. UpdateVisualState then recomputes the targets, so the tick eases from the base
        /// values toward, for example, the disabled values.
        /// </summary>
        private void ApplyPresetForTheme()
        {
            bool isLight = this.ActualTheme == ElementTheme.Light;
            _uniforms.IsLight = isLight;
            _uniforms.Speed = BaseSpeed;
            _uniforms.Sheen = BaseSheen;
            _uniforms.BevelWidth = 5.6f;
            UpdateVisualState();
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OuterOrButton btn && e.NewValue is string str)
            {
                btn.TitleTextBlock.Text = str;
            }
        }

        private static void OnIsProcessingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OuterOrButton btn)
            {
                btn.UpdateVisualState();
            }
        }

        private static void OnIsButtonEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OuterOrButton btn)
            {
                btn.UpdateVisualState();
            }
        }

        /// <summary>
        /// Derives targets from the enabled, processing and hover flags. For example, enabled,
        /// processing and not hovered gives speed 0.12 × 2.4 = 0.288 and sheen 1.4. Hovering
        /// overrides this with 0.22 and 1.85 regardless of processing.
        /// </summary>
        private void UpdateVisualState()
        {
            this.RootButton.IsEnabled = IsButtonEnabled;

            bool isLight = this.ActualTheme == ElementTheme.Light;
            _uniforms.IsLight = isLight;
            _uniforms.IsEnabled = IsButtonEnabled;
            _uniforms.IsProcessing = IsProcessing;

            float baseSheenTarget = IsButtonEnabled ? BaseSheen : 0.4f;
            float baseSpeedTarget = IsButtonEnabled
                ? BaseSpeed * (IsProcessing ? 2.4f : 1.0f)
                : 0.06f;

            _targetSheen = _isHovered ? (IsButtonEnabled ? 1.85f : 0.65f) : baseSheenTarget;
            _targetSpeed = _isHovered ? (IsButtonEnabled ? 0.22f : 0.1f) : baseSpeedTarget;

            // Fresh brushes are built on every call. The disabled branch reuses the same accent
            // colours at alpha 140.
            if (IsButtonEnabled)
            {
                TitleTextBlock.Foreground = new SolidColorBrush(isLight ? ColorHelper.FromArgb(255, 10, 11, 13) : Colors.White);
                var accentColor = isLight ? ColorHelper.FromArgb(255, 0, 103, 192) : ColorHelper.FromArgb(255, 96, 205, 255);
                StarTextBlock.Foreground = new SolidColorBrush(accentColor);
                Bar1.Background = new SolidColorBrush(accentColor);
                Bar2.Background = new SolidColorBrush(accentColor);
                Bar3.Background = new SolidColorBrush(accentColor);

                ToolTipService.SetToolTip(this.RootButton, IsProcessing ? "正在多核转码中..." : "开始执行处理");
            }
            else
            {
                TitleTextBlock.Foreground = new SolidColorBrush(isLight ? ColorHelper.FromArgb(255, 113, 118, 125) : ColorHelper.FromArgb(255, 161, 161, 170));
                var dimmedAccentColor = isLight
                    ? ColorHelper.FromArgb(140, 0, 103, 192)
                    : ColorHelper.FromArgb(140, 96, 205, 255);
                StarTextBlock.Foreground = new SolidColorBrush(dimmedAccentColor);
                Bar1.Background = new SolidColorBrush(dimmedAccentColor);
                Bar2.Background = new SolidColorBrush(dimmedAccentColor);
                Bar3.Background = new SolidColorBrush(dimmedAccentColor);

                ToolTipService.SetToolTip(this.RootButton, "请先拖入或导入照片");
            }
        }

        private void OnAnimationTick(object? sender, object e)
        {
            // 缓动动画 1：缩放倍率平滑过渡（缓动系数 0.42）
            if (Math.Abs(_currentScale - _targetScale) > 0.0005)
            {
                // Each tick closes 42% of the gap. Pressing from 1.0 toward 0.982 gives 0.99244,
                // then 0.98806, and so on; after about seven ticks the remaining gap falls under
                // 0.0005 and the value snaps.
                _currentScale += (_targetScale - _currentScale) * 0.42;
                ButtonScale.ScaleX = _currentScale;
                ButtonScale.ScaleY = _currentScale;
            }
            else if (_currentScale != _targetScale)
            {
                // Snapping leaves the exact target, so both branches stop writing ScaleX and
                // ScaleY until the target changes.
                _currentScale = _targetScale;
                ButtonScale.ScaleX = _currentScale;
                ButtonScale.ScaleY = _currentScale;
            }

            // 缓动动画 2：光泽光斑 Sheen 与流光速度 Speed 平滑跟随状态插值（缓动系数 0.22）
            _uniforms.Sheen += (_targetSheen - _uniforms.Sheen) * 0.22f;
            // This step has no snap, so sheen approaches its target without ever landing exactly.
            // From 1.4 toward 1.85 it reaches 1.499 after one tick, and about 8% of the gap
            // remains after ten ticks.
            _uniforms.Speed += (_targetSpeed - _uniforms.Speed) * 0.22f;
            // The flags are copied every tick so the snapshot taken in QueueShaderRender matches
            // the current properties.
            _uniforms.IsEnabled = IsButtonEnabled;
            _uniforms.IsProcessing = IsProcessing;

            // Called on every tick. If the previous frame is still in flight the call does
            // nothing, so frames are dropped rather than queued.
            QueueShaderRender();

            _equalizerStep++;
            if (_equalizerStep % 4 != 0)
            {
                return;
            }

            double elapsedSec = _clock.Elapsed.TotalSeconds;
            if (IsProcessing)
            {
                // Next's upper bound is exclusive, so the heights range over 3–7, 4–10 and 3–8.
                // The 2–12 clamp never binds here.
                var rnd = System.Random.Shared;
                Bar1.Height = Math.Clamp(3.0 + rnd.Next(0, 5), 2, 12);
                Bar2.Height = Math.Clamp(4.0 + rnd.Next(0, 7), 2, 12);
                Bar3.Height = Math.Clamp(3.0 + rnd.Next(0, 6), 2, 12);
            }
            else if (IsButtonEnabled)
            {
                // Enabled and idle, the phase advances 1.5 rad/s, a period of about 4.2 s. The
                // heights stay within 2.3–4.7, 4.5–8.5 and 3–6.
                double phase = elapsedSec * 1.5;
                Bar1.Height = Math.Clamp(3.5 + 1.2 * Math.Sin(phase), 2, 12);
                Bar2.Height = Math.Clamp(6.5 + 2.0 * Math.Cos(phase + 0.6), 2, 12);
                Bar3.Height = Math.Clamp(4.5 + 1.5 * Math.Sin(phase + 1.2), 2, 12);
            }
            else
            {
                // Disabled, the phase advances 0.8 rad/s, a period of about 7.9 s, with small
                // swings such as 2.5–3.5 for Bar1.
                double slowPhase = elapsedSec * 0.8;
                Bar1.Height = Math.Clamp(3.0 + 0.5 * Math.Sin(slowPhase), 2, 12);
                Bar2.Height = Math.Clamp(5.0 + 0.8 * Math.Cos(slowPhase), 2, 12);
                Bar3.Height = Math.Clamp(4.0 + 0.6 * Math.Sin(slowPhase + 0.5), 2, 12);
            }
        }

        private void QueueShaderRender()
        {
            // Only the caller that flips the gate from 0 to 1 continues; any other call returns at
            // once.
            if (Interlocked.CompareExchange(ref _renderGate, 1, 0) != 0)
            {
                return;
            }

            // Time and the uniform snapshot are taken on the UI thread before the hand-off, so the
            // worker never reads _uniforms while handlers are writing it.
            float time = (float)_clock.Elapsed.TotalSeconds;
            _drawUniforms.CopyFrom(_uniforms);
            var pixels = _pixelBuffer;
            // The DispatcherQueue is captured here because the worker needs it to get back to the
            // UI thread.
            var queue = DispatcherQueue;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Render writes into the single shared buffer. The gate stays closed until the
                    // UI copy finishes, so the buffer isn't overwritten while it is being copied.
                    ChromeDispersionEval.Render(pixels, ShaderWidth, ShaderHeight, _drawUniforms, time);
                    // If TryEnqueue returns false the callback never runs. The gate must then be
                    // released below, or no frame would ever render again.
                    bool queued = queue.TryEnqueue(() =>
                    {
                        try
                        {
                            // Copies the bytes into the bitmap, and Invalidate makes it redraw.
                            // The finally block releases the gate even if the copy throws.
                            pixels.AsBuffer().CopyTo(_shaderBitmap.PixelBuffer);
                            _shaderBitmap.Invalidate();
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _renderGate, 0);
                        }
                    });

                    if (!queued)
                    {
                        Interlocked.Exchange(ref _renderGate, 0);
                    }
                }
                catch
                {
                    // Exceptions from Render or the enqueue are swallowed here. Resetting the gate
                    // lets the next tick try again.
                    Interlocked.Exchange(ref _renderGate, 0);
                }
            });
        }

        private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(this.ButtonContainer);
            // Maps the pointer around the point (66, 15) with Y flipped so up is positive: (66,
            // 15) becomes (0, 0) and (0, 0) becomes (−1, 1). Values are not clamped.
            float normalizedX = (float)((point.Position.X - 66.0) / 66.0);
            float normalizedY = (float)(-(point.Position.Y - 15.0) / 15.0);
            _uniforms.MousePos = new Vector2(normalizedX, normalizedY);
            _uniforms.MouseActive = true;
        }

        private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Uses the same hover targets as UpdateVisualState. _isHovered makes later state
            // changes keep them.
            _isHovered = true;
            _uniforms.MouseActive = true;
            _targetSheen = IsButtonEnabled ? 1.85f : 0.65f;
            _targetSpeed = IsButtonEnabled ? 0.22f : 0.1f;
        }

        private void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            _isHovered = false;
            _uniforms.MouseActive = false;
            _uniforms.MousePos = Vector2.Zero;
            // Restores the non-hover targets with the same formulas as UpdateVisualState.
            _targetSheen = IsButtonEnabled ? BaseSheen : 0.4f;
            _targetSpeed = IsButtonEnabled ? BaseSpeed * (IsProcessing ? 2.4f : 1.0f) : 0.06f;
        }

        private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Shrinks the button slightly while pressed. Release and capture loss both restore
            // 1.0, so dragging off the button doesn't leave it shrunk.
            _targetScale = 0.982;
        }

        private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _targetScale = 1.0;
        }

        private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            _targetScale = 1.0;
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            Click?.Invoke(this, e);
        }
    }
}
