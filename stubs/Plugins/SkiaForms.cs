// Stand-in for SkiaSharp.Views.Forms: SKCanvasView raises PaintSurface with a real SKSurface of its size on
// InvalidateSurface (its laid-out size; when nothing lays it out, it takes its size request, else 360x640, as its size);
// the outline says when it was painted and at what size; the Color/Point conversions.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	public class SKCanvasView : View
	{
		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		static SKCanvasView() => Xamarin.Forms.Internals.Screen.Describers.Add(e => e is SKCanvasView c && c.painted ? $" painted {c.CanvasSize.Width}x{c.CanvasSize.Height}" : null);
		bool painted;

		static int Side(double laidOut, double request, int fallback) => (int)Math.Ceiling(laidOut > 0 ? laidOut : request > 0 ? request : fallback);
		public SKSize CanvasSize => new SKSize(Side(Width, WidthRequest, 360), Side(Height, HeightRequest, 640));

		public void InvalidateSurface()
		{
			var size = CanvasSize;
			if (Width <= 0 || Height <= 0) Layout(new Rectangle(0, 0, size.Width, size.Height));
			var info = new SKImageInfo((int)size.Width, (int)size.Height);
			using (var surface = SKSurface.Create(info))
				OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
			painted = true;
		}

		protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
	}

	public static class Extensions
	{
		public static SKColor ToSKColor(this Color color) => color.IsDefault ? SKColors.Empty
			: new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
		public static SKPoint ToSKPoint(this Point point) => new SKPoint((float)point.X, (float)point.Y);
		public static Point ToFormsPoint(this SKPoint point) => new Point(point.X, point.Y);
	}
}
