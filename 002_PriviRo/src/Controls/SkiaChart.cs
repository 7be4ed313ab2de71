/*
 * Draws a SkiaSharp chart inside a Xamarin.Forms frame from a queue of floats: a rotated axis
 * label, dashed horizontal grid lines labelled from MaxValue at the top down to MinValue at the
 * bottom, and one dot per value, optionally with a translucent filled area under them. Changing
 * any style property calls RedrawCanvas, which rebuilds paints and fonts and asks for a repaint.
 * The paint handler rescales sizes to device pixels after a size change, then draws the skeleton
 * and, once the queue has raised an event, the data. The skeleton must be drawn first because it
 * sets chartCanvas, which the data drawing reads.
 */
using PriviRo.Helpers;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Linq;
using Xamarin.Forms;

namespace PriviRo.Controls
{
    public class SkiaChart : Frame
    {
        /// <summary>
        /// Unlike the other properties, this one does not call RedrawCanvas. Setting a new queue
        /// only hooks its events, so nothing new is drawn until that queue raises one.
        /// </summary>
        public static readonly BindableProperty DataPointsProperty = BindableProperty.Create(nameof(DataPoints), typeof(FixedSizedQueue<float>), typeof(SkiaChart), defaultBindingMode: BindingMode.OneWay, propertyChanged: DataPointSetChanged);
        public static readonly BindableProperty CanvasBgColorProperty = BindableProperty.Create(nameof(CanvasBgColor), typeof(Color), typeof(SkiaChart), Color.White, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty ChartBgColorProperty = BindableProperty.Create(nameof(ChartBgColor), typeof(Color), typeof(SkiaChart), Color.White, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty DataColorProperty = BindableProperty.Create(nameof(DataColor), typeof(Color), typeof(SkiaChart), new Color(0.14f, 0.32f, 0.49f), BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(SkiaChart), new Color(.38f, .38f, .38f), BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty ChartColorProperty = BindableProperty.Create(nameof(ChartColor), typeof(Color), typeof(SkiaChart), new Color(.83f, .83f, .83f), BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        /// <summary>
        /// Only Left and Top are read. Left is used as the horizontal inset on both sides, and Top
        /// as the inset at both top and bottom.
        /// </summary>
        public static readonly BindableProperty ChartPaddingProperty = BindableProperty.Create(nameof(ChartPadding), typeof(Thickness), typeof(SkiaChart), new Thickness(15, 20), BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty ChartLabelProperty = BindableProperty.Create(nameof(ChartLabel), typeof(string), typeof(SkiaChart), "Unit", BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty MinValueProperty = BindableProperty.Create(nameof(MinValue), typeof(float), typeof(SkiaChart), 0f, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty MaxValueProperty = BindableProperty.Create(nameof(MaxValue), typeof(float), typeof(SkiaChart), 120f, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        /// <summary>
        /// Counts grid lines, not intervals. The default 10 gives 9 intervals, so with the range 0
        /// to 120 each step is 13.33.
        /// </summary>
        public static readonly BindableProperty ChartStepsProperty = BindableProperty.Create(nameof(ChartSteps), typeof(int), typeof(SkiaChart), 10, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty ShowDataAreaProperty = BindableProperty.Create(nameof(ShowDataArea), typeof(bool), typeof(SkiaChart), true, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        public static readonly BindableProperty ToDecimalPlaceProperty = BindableProperty.Create(nameof(ToDecimalPlace), typeof(int), typeof(SkiaChart), 2, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);
        /// <summary>
        /// When true, data[0] sits at the left edge and later elements step right. When false, the
        /// layout is mirrored from the right edge.
        /// </summary>
        public static readonly BindableProperty LeftToRightProperty = BindableProperty.Create(nameof(LeftToRight), typeof(bool), typeof(SkiaChart), true, BindingMode.OneWay, propertyChanged: ChartGraphicsChanged);

        /// <summary>
        /// Base sizes are in view units and are multiplied by ratioMean to get canvas pixels.
        /// </summary>
        private const float baseTxtNumbersSize = 12f;
        private const float baseTxtLabelSize = 14f;
        private const float basePointRadius = 3f;
        /// <summary>
        /// Capacity passed to the queue that the constructor creates.
        /// </summary>
        private const int DEFAULT_TIME_DENSITY = 60;

        private readonly SKCanvasView canvasView = new SKCanvasView();
        /// <summary>
        /// Reused on every paint and reset before the data path is rebuilt.
        /// </summary>
        private readonly SKPath path = new SKPath();

        /// <summary>
        /// Valid only during a PaintSurface call. It is stored so the drawing helpers can use it
        /// without taking a parameter.
        /// </summary>
        private SKCanvas canvas;
        private SKPaint paintLines, paintChart, paintTxtNumbers, paintTxtLabel, paintDataPoint, paintDataArea;
        private SKRect chartCanvas, textRect;
        private SKFont fontTxtNumbers, fontTxtLabel;
        private SKSize contentPadding, scaledContentPadding, canvasSize, screenCanvasRatio;
        private SKPoint labelPosition;

        /// <summary>
        /// Starts at 1, so the fonts built by the constructor's RedrawCanvas use base sizes until
        /// the first paint measures the real ratio.
        /// </summary>
        private float ratioMean = 1;
        private string decimalPlaces;
        private int chartSteps;
        private float pointRadius;
        private float scaledLabelSpacing;
        private float scaledLineSpacing;
        private float yStep;
        private float maxNumberTxtMeasure;
        private float labelSpacing = 5f;
        private float lineSpacing = 5f;
        /// <summary>
        /// Stays false until the current queue raises DataEnqueued or DataCleared, and the paint
        /// handler skips data drawing until then.
        /// </summary>
        private bool dataReady;
        private bool mustSetScaledSizes = true;
        /// <summary>
        /// Cleared while RedrawCanvas rebuilds the paints, so the paint handler does nothing until
        /// the rebuild has finished.
        /// </summary>
        private bool canPaint;

        public SkiaChart()
        {
            Content = canvasView;

            Padding = new Thickness(0);

            // Assigning a non-null queue here runs DataPointSetChanged, which hooks the queue's
            // events.
            DataPoints = new FixedSizedQueue<float>(DEFAULT_TIME_DENSITY);

            canvasView.PaintSurface += CanvasView_PaintSurface;
            canvasView.SizeChanged += CanvasView_SizeChanged;
            mustSetScaledSizes = true;

            // The style properties still hold their defaults, so no property callback has built
            // the paints yet. This call builds them.
            RedrawCanvas();
        }

        public FixedSizedQueue<float> DataPoints { get => (FixedSizedQueue<float>)GetValue(DataPointsProperty); set => SetValue(DataPointsProperty, value); }
        public Color CanvasBgColor { get => (Color)GetValue(CanvasBgColorProperty); set => SetValue(CanvasBgColorProperty, value); }
        public Color ChartBgColor { get => (Color)GetValue(ChartBgColorProperty); set => SetValue(ChartBgColorProperty, value); }
        public Color DataColor { get => (Color)GetValue(DataColorProperty); set => SetValue(DataColorProperty, value); }
        public Color LabelColor { get => (Color)GetValue(LabelColorProperty); set => SetValue(LabelColorProperty, value); }
        public Color ChartColor { get => (Color)GetValue(ChartColorProperty); set => SetValue(ChartColorProperty, value); }
        public Thickness ChartPadding { get => (Thickness)GetValue(ChartPaddingProperty); set => SetValue(ChartPaddingProperty, value); }
        public string ChartLabel { get => (string)GetValue(ChartLabelProperty); set => SetValue(ChartLabelProperty, value); }
        public float MinValue { get => (float)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
        public float MaxValue { get => (float)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public int ChartSteps { get => (int)GetValue(ChartStepsProperty); set => SetValue(ChartStepsProperty, value); }
        public bool ShowDataArea { get => (bool)GetValue(ShowDataAreaProperty); set => SetValue(ShowDataAreaProperty, value); }
        public int ToDecimalPlace { get => (int)GetValue(ToDecimalPlaceProperty); set => SetValue(ToDecimalPlaceProperty, value); }
        public bool LeftToRight { get => (bool)GetValue(LeftToRightProperty); set => SetValue(LeftToRightProperty, value); }

        private void CanvasView_SizeChanged(object sender, EventArgs e)
        {
            // Only sets a flag. The next paint reads the new canvas size and recomputes the scaled
            // sizes.
            mustSetScaledSizes = true;
        }

        private void RedrawCanvas()
        {
            canPaint = false;

            // Number of intervals between grid lines, used as the divisor for the value range and
            // the row height.
            chartSteps = ChartSteps - 1;
            // Each setter below goes through ChartGraphicsChanged and re-enters RedrawCanvas, so
            // the nested rebuilds finish before this one continues. For example, Min 120 and Max 0
            // become 0 and 120.
            if (MinValue > MaxValue)
            {
                var tmp = MinValue;
                MinValue = MaxValue;
                MaxValue = tmp;
            }
            contentPadding.Width = (float)ChartPadding.Left;
            contentPadding.Height = (float)ChartPadding.Top;
            // The padding may have changed, so the scaled copies are recomputed on the next paint.
            mustSetScaledSizes = true;

            paintChart = new SKPaint
            {
                Color = ChartBgColor.ToSKColor()
            };

            // Dash pattern of 2 units drawn and 2 units skipped.
            paintLines = new SKPaint
            {
                Color = ChartColor.ToSKColor(),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                PathEffect = SKPathEffect.CreateDash(new float[] { 2, 2 }, 0)
            };

            // Number labels share ChartColor with the grid lines. LabelColor applies only to the
            // axis label.
            paintTxtNumbers = new SKPaint
            {
                Color = ChartColor.ToSKColor()
            };
            fontTxtNumbers = new SKFont { Size = baseTxtNumbersSize * ratioMean };

            paintTxtLabel = new SKPaint
            {
                Color = LabelColor.ToSKColor()
            };
            fontTxtLabel = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.ExtraBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright), baseTxtLabelSize * ratioMean);

            var color = DataColor.ToSKColor();
            paintDataPoint = new SKPaint
            {
                Color = color,
                StrokeWidth = 1,
                Style = SKPaintStyle.Fill
            };
            // Alpha 26 out of 255 (about 10% opacity), so the grid stays visible through the
            // filled area.
            var paintDataAreaColor = new SKColor(color.Red, color.Green, color.Blue, 26);
            paintDataArea = new SKPaint
            {
                Color = paintDataAreaColor,
                Style = SKPaintStyle.Fill
            };

            // Format string for the labels. ToDecimalPlace 2 gives "0.00", and 0 or less gives
            // "0".
            decimalPlaces = "0";
            if (ToDecimalPlace > 0)
            {
                decimalPlaces += "." + "".PadRight(ToDecimalPlace, '0');
            }

            // Measured with the font at its current size. SetUpCanvas measures again after
            // scaling.
            maxNumberTxtMeasure = ComputeMaxNumberTxtMeasure(fontTxtNumbers);

            canPaint = true;
            canvasView.InvalidateSurface();
        }

        /// <summary>
        /// Formats each grid value exactly as DrawChartSkeleton does. For each one it measures a
        /// run of nines one character longer than the label and keeps the widest result. With
        /// values 0 to 120 and "0.00", "120.00" has 6 characters, so "9999999" is measured. This
        /// width sets the left gutter for the number column.
        /// </summary>
        private float ComputeMaxNumberTxtMeasure(SKFont measurePaint)
        {
            float result = 0;
            for (int i = 0; i < chartSteps + 1; i++)
            {
                // When i is 0 this gives MaxValue, and when i equals chartSteps it gives MinValue,
                // so values fall from top to bottom.
                var txt = ((chartSteps - i) * ((MaxValue - MinValue) / chartSteps) + MinValue).ToString(decimalPlaces);
                var currentTxtMeasure = measurePaint.MeasureText("".PadLeft(txt.Length + 1, '9'));
                if (currentTxtMeasure > result)
                {
                    result = currentTxtMeasure;
                }
            }
            return result;
        }

        /// <summary>
        /// Scales the label and number fonts, dot radius, padding and spacings by ratioMean. The
        /// paint handler calls it only when mustSetScaledSizes is set.
        /// </summary>
        private void SetUpCanvas()
        {
            fontTxtLabel.Size = baseTxtLabelSize * ratioMean;
            fontTxtNumbers.Size = baseTxtNumbersSize * ratioMean;
            pointRadius = basePointRadius * ratioMean;
            scaledContentPadding.Width = contentPadding.Width * ratioMean;
            scaledContentPadding.Height = contentPadding.Height * ratioMean;
            scaledLabelSpacing = labelSpacing * ratioMean;
            scaledLineSpacing = lineSpacing * ratioMean;
            maxNumberTxtMeasure = ComputeMaxNumberTxtMeasure(fontTxtNumbers);
        }

        private void DrawChartSkeleton()
        {
            // Example: a canvas 600 px high, Top padding 20 and ratio 2 give (600 - 80) / 9 =
            // 57.78 px per row.
            yStep = ((canvasSize.Height - 2 * scaledContentPadding.Height) / chartSteps); //y step from top to bottom

            // label save state to flip and rotate canvas
            using (new SKAutoCanvasRestore(canvas))
            {
                // The label's text height becomes its horizontal extent after the -90 degree
                // rotation, so it is added to the left inset. Subtracting MidY centres the text
                // vertically. Rotating about the anchor makes the text read bottom to top, and the
                // restore undoes the rotation before the grid is drawn.
                fontTxtLabel.MeasureText(ChartLabel, out textRect);
                labelPosition.X = scaledContentPadding.Width + textRect.Height;
                labelPosition.Y = canvasSize.Height / 2 - textRect.MidY;
                canvas.RotateDegrees(-90, labelPosition.X, labelPosition.Y);
                canvas.DrawText(ChartLabel, labelPosition, SKTextAlign.Center, fontTxtLabel, paintTxtLabel);
            }

            // step chart pattern
            chartCanvas.Left = labelPosition.X + scaledLabelSpacing + maxNumberTxtMeasure + scaledLineSpacing;
            // The left edge sits after the label, its spacing, the widest number and the line
            // spacing. The bottom is computed from yStep so it lands exactly on the last grid
            // line.
            chartCanvas.Top = scaledContentPadding.Height;
            chartCanvas.Right = canvasSize.Width - scaledContentPadding.Width;
            chartCanvas.Bottom = scaledContentPadding.Height + yStep * chartSteps;
            canvas.DrawRect(chartCanvas, paintChart);
            for (int i = 0; i < chartSteps + 1; i++)
            {
                var y = chartCanvas.Top + yStep * i;
                canvas.DrawLine(chartCanvas.Left, y, chartCanvas.Right, y, paintLines);
                var txt = ((chartSteps - i) * ((MaxValue - MinValue) / chartSteps) + MinValue).ToString(decimalPlaces);
                fontTxtNumbers.MeasureText(txt, out textRect);
                // Right-aligned so the text ends scaledLineSpacing left of the chart. Subtracting
                // MidY centres it on its grid line.
                canvas.DrawText(txt, chartCanvas.Left - scaledLineSpacing, y - textRect.MidY, SKTextAlign.Right, fontTxtNumbers, paintTxtNumbers);
            }
        }

        /// <summary>
        /// Reads chartCanvas, so it only gives a correct layout after DrawChartSkeleton has run on
        /// the same canvas.
        /// </summary>
        private void DrawChartData()
        {
            if (DataPoints == null || DataPoints.Count < 1)
            {
                return;
            }

            var data = DataPoints.ToArray();

            // Spacing comes from DataPoints.Size, not data.Length. With Size 60 and a plot width
            // of 540 px, each step is 540 / 59 ≈ 9.15 px.
            float segmentLength = (chartCanvas.Right - chartCanvas.Left) / (DataPoints.Size - 1);
            path.Reset();
            for (int i = 0; i < data.Length; i++)
            {
                // The value is clamped to the range, so values outside it are pinned to the top or
                // bottom edge. Example: range 0 to 120, value 30 and plot height 520 put the dot
                // 0.25 × 520 = 130 px above the bottom.
                var center = new SKPoint(LeftToRight ? chartCanvas.Left + i * segmentLength : chartCanvas.Right - i * segmentLength, // x center of point/circle
                    chartCanvas.Bottom - ((Math.Clamp(data[i], MinValue, MaxValue) - MinValue) / Math.Abs(MinValue - MaxValue)) * chartCanvas.Height); // y center of point/circle
                canvas.DrawCircle(center, pointRadius, paintDataPoint);
                if (ShowDataArea)
                {
                    // The path starts on the bottom edge below the first dot, runs through each
                    // dot, then drops to the bottom below the last dot and closes. This forms a
                    // polygon that can be filled.
                    if (i == 0)
                    {
                        // move the start of line to chart bottom
                        path.MoveTo(center.X, chartCanvas.Bottom);
                    }

                    path.LineTo(center);

                    if(i == data.Length - 1)
                    {
                        // close line and move back to chart bottom
                        path.LineTo(center.X, chartCanvas.Bottom);
                        path.Close();
                    }
                }
            }
            if (ShowDataArea)
            {
                // Drawn after the dots, so the translucent fill lies over them.
                canvas.DrawPath(path, paintDataArea);
            }
        }

        private void CanvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            if (!canPaint)
            {
                return;
            }

            canvas = args.Surface.Canvas;
            canvas.Clear();

            // Note: canvas.Clear doesn't work for setting background color
            canvas.DrawColor(CanvasBgColor.ToSKColor(), SKBlendMode.Src);

            // CanvasSize is in pixels while Width and Height are in view units. For example, 1080
            // / 360 gives 3 on both axes, and the two axis ratios are averaged into one scale
            // factor.
            if (mustSetScaledSizes)
            {
                canvasSize = canvasView.CanvasSize;
                screenCanvasRatio.Width = canvasSize.Width / (float)canvasView.Width;
                screenCanvasRatio.Height = canvasSize.Height / (float)canvasView.Height;
                ratioMean = (screenCanvasRatio.Width + screenCanvasRatio.Height) / 2f;
                SetUpCanvas();
                mustSetScaledSizes = false;
            }

            // Both helpers run again on every paint, so the whole chart is redrawn from scratch
            // each time.
            DrawChartSkeleton();
            if (dataReady)
            {
                DrawChartData();
            }
        }

        /// <summary>
        /// Hooks handlers on the new queue and resets dataReady, so the new queue is not drawn
        /// until it raises an event. After a clear the repaint shows an empty grid, because
        /// DrawChartData returns early when Count is below 1.
        /// </summary>
        static void DataPointSetChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var skiaChart = bindable as SkiaChart;

            if (newvalue == null)
            {
                return;
            }
            //only add points to the qeueue are allowed
            skiaChart.dataReady = false;
            ((FixedSizedQueue<float>)newvalue).DataEnqueued += () =>
            {
                skiaChart.dataReady = true;
                skiaChart?.canvasView.InvalidateSurface();
            };
            ((FixedSizedQueue<float>)newvalue).DataCleared += () =>
            {
                skiaChart.dataReady = true;
                skiaChart?.canvasView.InvalidateSurface();
            };
        }

        /// <summary>
        /// Any style change rebuilds every paint and font in RedrawCanvas, not just the one
        /// affected.
        /// </summary>
        static void ChartGraphicsChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is SkiaChart skiaChart)
            {
                skiaChart.RedrawCanvas();
            }
        }
    }
}
