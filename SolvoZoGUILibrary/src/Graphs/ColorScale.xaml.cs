using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DColor = System.Drawing.Color;

namespace SolvoZo.GUILibrary.Graphs {
    public partial class ColorScale : UserControl {

        /// <summary>
        /// Delegate for IsGrayScale prperty
        /// </summary>
        private delegate void IsGrayScaleChangedEventHandler();

        /// <summary>
        /// Last rounded range, always multiples of ten. The 0/0 path in SetScale leaves both
        /// unchanged, and every resize passes them back in.
        /// </summary>
        private double top;
        private double bottom;
        /// <summary>
        /// These brushes are created in Loaded and are null before it. The change handler is
        /// subscribed only there, so it never sees a null brush.
        /// </summary>
        private ImageBrush imgbColorScale;
        private ImageBrush imgbGrayScale;

        /// <summary>
        /// Gets Set if use gray scale pallet
        /// </summary>
        public bool IsGrayScale {
            get => isGrayScale;

            set {
                // The event fires only on a real change, so assigning the current value does not
                // touch the fill or the labels.
                if (isGrayScale != value) {
                    isGrayScale = value;
                    InvokeIsGrayScaleChanged();
                }
            }
        }

        /// <summary>
        /// Grayscale state changed notification event
        /// </summary>
        private event IsGrayScaleChangedEventHandler IsGrayScaleChanged;
        private bool isGrayScale;

        /// <summary>
        /// Invokes the event handlers registered for the IsGrayScaleChanged event.
        /// </summary>
        /// <remarks>
        /// This method checks if there are any event handlers subscribed to the IsGrayScaleChanged event.
        /// If there are subscribers, it invokes them, notifying all registered handlers that the IsGrayScale property has changed.
        /// </remarks>
        private void InvokeIsGrayScaleChanged() { IsGrayScaleChanged?.Invoke(); }

        public ColorScale() { InitializeComponent(); }

        /// <summary>
        /// Event handler for the <see cref="UserControl.Loaded"/> event of the <see cref="ColorScale"/> control.
        /// Initializes the color and grayscale image brushes used for the scale and sets their visibility based on the current state.
        /// </summary>
        /// <param name="sender">The source of the event, typically the <see cref="ColorScale"/> control instance.</param>
        /// <param name="e">The event data associated with the <see cref="UserControl.Loaded"/> event.</param>
        /// <remarks>
        /// This method generates pseudo-colored and grayscale bitmaps by iterating over each pixel,
        /// applying the <see cref="PseudoColor"/> method to compute color values, and writing them directly to the bitmap's back buffer.
        /// After initialization, it subscribes to the <see cref="IsGrayScaleChanged"/> event to update the visuals,
        /// and sets the initial shading mode to display the pseudo-color scale.
        /// </remarks>
        unsafe private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // The 64 x 64 bitmap is stretched to the control's size by the rectangle's
            // Stretch="Fill". The index formula below depends on width and height being equal.
            const int width = 64;
            const int height = 64;

            // Save pseudoclor scale as bitmap
            WriteableBitmap bitmap = new(width, height, 96, 96, PixelFormats.Bgr24, null);
            // Writes to the back buffer are valid only between Lock and Unlock. AddDirtyRect marks
            // the area to copy to the displayed bitmap.
            bitmap.Lock();
            byte* buffer = (byte*)bitmap.BackBuffer;
            // Rows may be padded, so row i starts at i * stride, not at i * width * 3. Each Bgr24
            // pixel takes three bytes, stored as blue, green, red.
            int stride = bitmap.BackBufferStride;

            // Generate pseudocolor layer
            for (int i = 0; i < width; i++)
                for (int j = 0; j < height; j++) {
                    // i is the row and j the column, so k rises along each row and down the rows.
                    // The first pixel is 0, row 32 starts at 2048/4095 ≈ 0.5, and the last pixel
                    // is (63*64+63)/4095 = 1.
                    double k = (i * width + j) / (double)(width * height - 1);
                    Color color = PseudoColor(k);

                    *(buffer + i * stride + j * 3) = color.B;
                    *(buffer + i * stride + j * 3 + 1) = color.G;
                    *(buffer + i * stride + j * 3 + 2) = color.R;
                }
            bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            imgbColorScale = new ImageBrush(bitmap);

            // Save grayscale as bitmap
            bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
            bitmap.Lock();
            buffer = (byte*)bitmap.BackBuffer;
            stride = bitmap.BackBufferStride;

            // Save grayscale layer
            for (int i = 0; i < width; i++)
                for (int j = 0; j < height; j++) {
                    // This uses the same mapping as the colour layer, so a given position has the
                    // same k in both scales.
                    double k = (i * width + j) / (double)(width * height - 1);
                    Color color = PseudoColor(k, true);

                    *(buffer + i * stride + j * 3) = color.B;
                    *(buffer + i * stride + j * 3 + 1) = color.G;
                    *(buffer + i * stride + j * 3 + 2) = color.R;
                }
            bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            imgbGrayScale = new ImageBrush(bitmap);

            // Display psedocolor 
            IsGrayScaleChanged += ColorScale_IsGrayScaleChanged;
            // The field already defaults to false, so a first load raises nothing and the next
            // line sets the fill directly. If true was set before Loaded, it is reset here, which
            // raises the event and selects the colour brush.
            IsGrayScale = false;
            rectScale.Fill = imgbColorScale;
        }

        /// <summary>
        /// Handles the event raised when the grayscale mode of the color scale changes.
        /// Updates the scale's appearance and label colors to reflect either grayscale or pseudocolor mode.
        /// </summary>
        /// <remarks>
        /// If <see cref="IsGrayScale"/> is true, the scale is displayed using a grayscale gradient,
        /// and the top and bottom labels are colored black and white, respectively.
        /// Otherwise, the scale uses a pseudo-color gradient, and both labels are set to white.
        /// </remarks>
        private void ColorScale_IsGrayScaleChanged() {
            // In the grey bitmap k = 0 is white and k = 1 is black, so the top is white and the
            // bottom is black.
            if (IsGrayScale) {
                rectScale.Fill = imgbGrayScale;
                lblTop.Foreground = Brushes.Black;
                lblBottom.Foreground = Brushes.White;
            } else {
                rectScale.Fill = imgbColorScale;
                lblTop.Foreground = Brushes.White;
                lblBottom.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Calculates a pseudo color based on a given 0 to 1 scale k
        /// </summary>
        /// <param name="k"></param>
        /// <param name="grayScale"></param>
        /// <returns></returns>
        private Color PseudoColor(double k, bool grayScale = false) {
            // Values outside 0 to 1 are clamped, so callers may pass unchecked ratios.
            if (k < 0)
                k = 0;
            if (k > 1)
                k = 1;

            // For grayscale use only a simple linear scale
            if (grayScale) {
                // k = 0 gives 255, k = 1 gives 0; the cast truncates, so k = 0.5 gives 127.
                byte gray = (byte)((1 - k) * 255);
                return Color.FromRgb(gray, gray, gray);
            }

            // Otherwise calculate pseudocolor
            double r = 0;
            double g = r;
            double b = r;

            // Step by step transformations of color as per k value
            if (k < 0.25) {
                r = 0;
                g = 4 * k;
                b = 1;
            } else if (k < 0.5) {
                r = 0;
                g = 1;
                b = 1 - 4 * (k - 0.25);
            } else if (k < 0.75) {
                r = 4 * (k - 0.5);
                g = 1;
                b = 0;
            } else {
                r = 1;
                g = 1 - 4 * (k - 0.75);
                b = 0;
            }

            // Because k is clamped, every channel stays within 0 to 1 and the casts stay within 0
            // to 255; fractions are truncated.
            byte rb = (byte)(r * 255);
            byte gb = (byte)(g * 255);
            byte bb = (byte)(b * 255);

            return Color.FromRgb(rb, gb, bb);
        }

        /// <summary>
        /// Set the values to be displayed with the current color scale
        /// </summary>
        /// <param name="pTop"></param>
        /// <param name="pBottom"></param>
        public void SetScale(double pTop, double pBottom) {
            // No scale?
            if (pTop == 0 && pBottom == 0) {
                // A 0/0 range only removes the tick overlay. The labels and the stored range keep
                // their previous values.
                imgScale.Source = null;
                return;
            }

            // Scale max each 10, min each 10
            top = (int)Math.Ceiling(pTop / 10) * 10;
            bottom = (int)Math.Floor(pBottom / 10) * 10;

            lblTop.Text = Math.Round(top, 0).ToString();
            lblBottom.Text = Math.Round(bottom, 0).ToString();

            double scale = top - bottom;
            // This is pixels per unit, e.g. height 200 over 50 to -10 gives 3.33. If top equals
            // bottom the factor is infinite, but the loop below then draws nothing.
            double yfactor = ActualHeight / scale;

            Pen pen = new(System.Windows.Media.Brushes.DimGray, 1);
            pen.Freeze();

            // Draw scale lines
            DrawingGroup scaleGroup = new();
            // Disposing the context commits the lines to the group, so it must close before the
            // DrawingImage is built.
            using (DrawingContext dc = scaleGroup.Open())
                for (int i = (int)bottom + 10; i <= (int)top - 10; i += 10) {
                    double y = (top - i) * yfactor;
                    dc.DrawLine(pen, new System.Windows.Point(1, y), new System.Windows.Point(ActualWidth - 2, y));
                }

            DrawingImage drawingScaleImage = new DrawingImage(scaleGroup);
            imgScale.Source = drawingScaleImage;
        }

        /// <summary>
        /// Rescales the color scale display when the size of the <see cref="ColorScale"/> control changes.
        /// Ensures the tick marks and gradient are updated to fit the new control dimensions.
        /// </summary>
        /// <param name="sender">The source of the event, typically the <see cref="ColorScale"/> control instance.</param>
        /// <param name="e">The event data containing information about the size change, including actual width and height.</param>
        /// <remarks>
        /// This method re-invokes <see cref="SetScale"/> using the current <c>top</c> and <c>bottom</c> values
        /// to regenerate the tick overlay and maintain proper proportions. Since <see cref="SetScale"/> depends on the rendered size,
        /// rescaling ensures consistent presentation regardless of layout changes.
        /// </remarks>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            // ActualHeight can be 0 before layout, so the lines are redrawn once the real size is
            // known. Until a range has been set, top and bottom are 0 and this only clears the
            // overlay.
            SetScale(top, bottom);
        }
    }
}
