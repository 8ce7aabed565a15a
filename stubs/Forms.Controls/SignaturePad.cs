// Stand-in for SignaturePad.Forms (its drawing surface is a native view): the pad keeps the strokes
// drawn on it and exports them as a PNG, drawn and encoded with SkiaSharp.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : View
    {
        const float StrokeWidth = 2f;

        List<Point[]> _strokes = new List<Point[]>();

        /// <summary>Each stroke is the points of one line drawn without lifting the pen.</summary>
        public IEnumerable<IEnumerable<Point>> Strokes
        {
            get => _strokes;
            set => _strokes = value.Select(x => x.ToArray()).Where(x => x.Length > 0).ToList();
        }

        public IEnumerable<Point> Points => _strokes.SelectMany(x => x);

        public bool IsBlank => _strokes.Count == 0;

        /// <summary>
        /// The strokes in black on white, cropped to where was drawn; null when nothing was drawn.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format)
        {
            if (IsBlank)
                return Task.FromResult<Stream>(null);

            var points = Points.ToArray();
            var left = points.Min(p => p.X) - StrokeWidth;
            var top = points.Min(p => p.Y) - StrokeWidth;
            var width = (int)System.Math.Ceiling(points.Max(p => p.X) + StrokeWidth - left);
            var height = (int)System.Math.Ceiling(points.Max(p => p.Y) + StrokeWidth - top);

            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            using var paint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = StrokeWidth,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };
            surface.Canvas.Clear(SKColors.White);
            foreach (var stroke in _strokes)
            {
                using var path = new SKPath();
                path.MoveTo((float)(stroke[0].X - left), (float)(stroke[0].Y - top));
                foreach (var p in stroke.Skip(1))
                    path.LineTo((float)(p.X - left), (float)(p.Y - top));
                if (stroke.Length == 1)
                    path.LineTo((float)(stroke[0].X - left), (float)(stroke[0].Y - top));
                surface.Canvas.DrawPath(path, paint);
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
        }
    }
}
