/*
 * Runs a screen eyedropper that returns either one pixel's color or the average of a dragged
 * rectangle. StartAsync starts a timer that feeds the live callback with the pixel under the
 * cursor until a left press records _startPoint. Global mouse events then resize a
 * ScreenEyedropperArea overlay during the drag, and the release computes the color. The release or
 * Escape handler completes a TaskCompletionSource, after which Stop clears the timer, overlay,
 * hook and static state and passes the result to the final callback.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using CalsaVel.RaldaVo.VideoEffectsUI;
using CalsaVel.Vegas.Utilities.Extension.CSharp;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using SysCursor = System.Windows.Forms.Cursor;
using SysPoint = System.Drawing.Point;

public static class ColorPicker
{
    /// <summary>
    /// Kept so Stop can hand the result, including null after Escape, to the caller's callback.
    /// </summary>
    private static Action<MediaColor?> _finalColorPickedCallback;
    private static UserActivity _userActivity;
    private static DispatcherTimer _colorPickerTimer;
    private static bool _isRunning = false;
    /// <summary>
    /// Screen position of the left press that begins a selection; null until then and reset by
    /// Stop. While it is set, the timer stops reporting live colors and mouse events drive the
    /// drag.
    /// </summary>
    private static SysPoint? _startPoint;
    /// <summary>
    /// Created on the first drag movement or on a release away from the start point, and closed by
    /// Stop.
    /// </summary>
    private static ScreenEyedropperArea _overlayForm = null;

    public static bool IsRunning => _isRunning;

    /// <summary>
    /// Starts the color picker asynchronously. Can be called again after it completes.
    /// </summary>
    public static async Task<System.Windows.Media.Color?> StartAsync(TimeSpan interval, Action<System.Windows.Media.Color> liveUpdateCallback = null, Action<System.Windows.Media.Color?> finalColorPickedCallback = null)
    {
        // _isRunning is set before the first await, so a second call during a run throws instead
        // of replacing the shared static state.
        if (_isRunning)
            throw new InvalidOperationException("Color picker is already running.");

        _isRunning = true;
        _finalColorPickedCallback = finalColorPickedCallback;
        var tcs = new TaskCompletionSource<System.Windows.Media.Color?>();

        // Setup Timer
        _colorPickerTimer = new DispatcherTimer { Interval = interval };
        _colorPickerTimer.Tick += (sender, args) =>
        {
            // Live sampling happens only before the press, so the live callback gets no further
            // updates once a drag has begun.
            if (!_startPoint.HasValue)
            {
                System.Windows.Media.Color color = GetColorUnderMouse();
                liveUpdateCallback?.Invoke(color);
            }
        };
        _colorPickerTimer.Start();

        HookGlobalEvents(
            onMouseClick: () =>
            {
                if (!_startPoint.HasValue)
                {
                    var currentPoint = System.Windows.Forms.Cursor.Position;
                    _startPoint = currentPoint; // First click defines start point
                    return;
                }

                var currentPointEnd = System.Windows.Forms.Cursor.Position;
                if (_startPoint.HasValue && _startPoint != currentPointEnd)
                {
                    if (_overlayForm == null)
                    {
                        _overlayForm = new ScreenEyedropperArea();
                        _overlayForm.Show();
                    }
                    SysPoint start = _startPoint.Value;
                    SysPoint end = currentPointEnd;
                    // Example: start (300,200) and end (100,250) give Rectangle(100,200,200,50),
                    // so dragging in any direction yields a positive size.
                    _overlayForm.Bounds = new System.Drawing.Rectangle(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));

                    // Second click ends area selection
                    var avgColor = GetAverageColorOfRegion(_startPoint.Value, currentPointEnd);
                    // Example: start (100,50) and end (100,80) differ, so this branch runs, but
                    // the width is zero, GetAverageColorOfRegion returns null and the pixel at
                    // (100,80) is used instead.
                    if (!avgColor.HasValue)
                        avgColor = GetColorUnderMouse(currentPointEnd);

                    // TrySetResult is used because Escape may already have completed the task; a
                    // later result is then ignored.
                    tcs.TrySetResult(avgColor); // Return the computed color
                }
                else
                {
                    // Start and end point are equal, thus user clicked on single point
                    var color = GetColorUnderMouse(currentPointEnd);
                    tcs.TrySetResult(color);
                }
            },
            onEscapeKey: () => tcs.TrySetResult(null) // Escape key cancels selection
        );

        // Ensure we stop correctly regardless of how the task completes
        var result = await tcs.Task;
        // Reached whether a click or Escape completed the task, so cleanup and the final callback
        // happen on both paths.
        Stop(result);
        return result;
    }

    /// <summary>
    /// Stops color picker and resets state.
    /// </summary>
    private static void Stop(System.Windows.Media.Color? outputColor = null)
    {
        _colorPickerTimer?.Stop();
        _colorPickerTimer = null;
        if (_overlayForm != null)
        {
            _overlayForm.Close();
            _overlayForm = null;
        }

        // _isRunning is still true at this point, so the final callback fires once per run before
        // the flag is cleared.
        if (_isRunning)
            _finalColorPickedCallback?.Invoke(outputColor);

        _isRunning = false;
        _startPoint = null; // Reset start point
        // Dropping the hook lets the next StartAsync create a fresh UserActivity with new
        // handlers.
        UnhookGlobalEvents(); // Unsubscribe from global events to allow future runs
    }

    /// <summary>
    /// Gets the color under the current mouse position.
    /// </summary>
    private static System.Windows.Media.Color GetColorUnderMouse(SysPoint mousePosition = default)
    {
        // Capture the current mouse position each time
        if (mousePosition == default)
            mousePosition = SysCursor.Position;

        // Create bitmap for single pixel
        using (Bitmap bitmap = new Bitmap(1, 1))
        {
            // Copy pixel color under cursor
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Because the default argument means "use the cursor", an explicit screen origin
                // (0,0) also reads the current cursor position rather than the origin.
                g.CopyFromScreen(mousePosition.X, mousePosition.Y, 0, 0, new Size(1, 1));
            }
            var pixelColor = bitmap.GetPixel(0, 0); // Get color of the single pixel
            // The captured alpha is discarded; FromRgb returns an opaque color.
            return System.Windows.Media.Color.FromRgb(pixelColor.R, pixelColor.G, pixelColor.B);  // Return as WPF color
        }
    }

    /// <summary>
    /// Computes the average color of a screen region.
    /// </summary>
    private static System.Windows.Media.Color? GetAverageColorOfRegion(SysPoint startPoint, SysPoint endPoint)
    {
        int x = Math.Min(startPoint.X, endPoint.X);
        int y = Math.Min(startPoint.Y, endPoint.Y);
        // Sizes are plain differences, so the end row and column are excluded: start (10,10) to
        // end (13,12) samples 3 x 2 pixels, x 10 to 12 and y 10 to 11.
        int width = Math.Abs(endPoint.X - startPoint.X);
        int height = Math.Abs(endPoint.Y - startPoint.Y);

        // A selection that is flat in either axis returns null, so the caller falls back to a
        // single pixel.
        if (width < 1 || height < 1)
            return null;

        using (Bitmap bitmap = new Bitmap(width, height))
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(x, y, 0, 0, new Size(width, height));
            }

            System.Drawing.Imaging.BitmapData bd = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            IntPtr ptr = bd.Scan0;
            // Rows may be padded beyond width * 4 bytes, so each row is addressed through the
            // stride.
            int stride = bd.Stride;
            int bytesPerPixel = 4;
            byte[] pixelData = new byte[stride * bd.Height];
            Marshal.Copy(ptr, pixelData, 0, pixelData.Length);

            // long totals keep the sums from overflowing; an int total would overflow past about
            // 8.4 million pixels of 255.
            long totalR = 0, totalG = 0, totalB = 0;
            int pixelCount = bitmap.Width * bitmap.Height;

            for (int row = 0; row < bd.Height; row++)
            {
                for (int col = 0; col < bd.Width; col++)
                {
                    int index = row * stride + col * bytesPerPixel;
                    // Format32bppArgb is laid out in memory as B, G, R, A bytes, hence offsets 0,
                    // 1 and 2.
                    totalB += pixelData[index + 0];
                    totalG += pixelData[index + 1];
                    totalR += pixelData[index + 2];
                }
            }

            bitmap.UnlockBits(bd);
            // Integer division truncates: a red total of 1000 over 6 pixels gives 166.
            return System.Windows.Media.Color.FromRgb((byte)(totalR / pixelCount), (byte)(totalG / pixelCount), (byte)(totalB / pixelCount));
        }
    }

    /// <summary>
    /// Hooks into global mouse events using UserActivity.
    /// </summary>
    private static void HookGlobalEvents(Action onMouseClick, Action onEscapeKey)
    {
        _userActivity = new UserActivity(true, false);

        // Branch order matters: while a start point exists and the left button is physically held,
        // events resize the overlay. An event reporting no button finishes the selection through
        // onMouseClick only once the button is no longer held.
        _userActivity.OnMouseActivity += (sender, e) =>
        {
            // The first left-button event records the start point; later left-button events change
            // nothing.
            if (e.Button == MouseButtons.Left)
            {
                if (!_startPoint.HasValue)
                {
                    var currentPoint = System.Windows.Forms.Cursor.Position;
                    _startPoint = currentPoint; // First click defines start point
                }
            }
            else if (_startPoint.HasValue && Control.MouseButtons.HasFlag(MouseButtons.Left))
            {
                var currentPoint = System.Windows.Forms.Cursor.Position;
                if (_overlayForm == null)
                {
                    _overlayForm = new ScreenEyedropperArea();
                    _overlayForm.Show();
                }

                if (_overlayForm != null)
                {
                    var start = _startPoint.Value;
                    var end = currentPoint;
                    var bounds = new System.Drawing.Rectangle(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(start.X - end.X), Math.Abs(start.Y - end.Y));
                    _overlayForm.Bounds = bounds;
                    _overlayForm.Invalidate();
                }
            }
            else if (e.Button == MouseButtons.None)
            {
                // Left mouse button was released
                if (_startPoint.HasValue)
                    onMouseClick();
            }
        };

        // Escape completes the task with null, which Stop forwards to the final callback.
        _userActivity.KeyDown += (sender, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                onEscapeKey();
            }
        };
    }

    /// <summary>
    /// Unhooks global event listener to allow reinitialization.
    /// </summary>
    private static void UnhookGlobalEvents()
    {
        if (_userActivity != null)
        {
            _userActivity.Stop();
            _userActivity = null;
        }
    }
}
