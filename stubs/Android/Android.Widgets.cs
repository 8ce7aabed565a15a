// Stand-in for the rest of Mono.Android that the app calls (Java.Lang, Java.Interop, Android.Runtime,
// Net, Telephony, Util, Text.Util, Views, Widget, Graphics, the framework's Resource ids, AndroidX's
// AppCompatActivity, Xamarin.Android.Net's AndroidClientHandler): plain objects that keep what the
// app sets; Bitmap work is handed to SkiaSharp, HTTP to .NET's own handler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.Interop
{
    /// <summary>Names the method for callers from Java (a test runner's backdoor).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>Ids of library resources would be merged here; the app uses none.</summary>
        public static void UpdateIdValues()
        {
        }
    }

    /// <summary>A java.util.ArrayList seen from .NET.</summary>
    public class JavaList : Java.Lang.Object, IEnumerable
    {
        readonly List<object> _items = new List<object>();

        public JavaList(IEnumerable items)
        {
            foreach (var item in items)
                _items.Add(item);
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;

        Uri(string text) => _text = text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => _text;
    }
}

namespace Android.Telephony
{
    public class TelephonyManager
    {
        /// <summary>What an emulator without a SIM reports.</summary>
        public string NetworkOperatorName { get; set; } = "Android";
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Dip = 1 }

    /// <summary>A 1080 x 1920 phone at density 3 (360 x 640 dp).</summary>
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3f;
    }
}

namespace Android.Text.Util
{
    [Flags]
    public enum MatchOptions { All = 15 }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Android.Content.Context context) => Context = context;

        public Android.Content.Context Context { get; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Android.Content.Context context) : base(context)
        {
        }

        public class LayoutParams
        {
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
            }
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Android.Content.Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public Android.Text.Util.MatchOptions AutoLinkMask { get; set; }
        public Android.Graphics.Color CurrentTextColor { get; private set; }
        public float TextSize { get; private set; }

        public void SetTextColor(Android.Graphics.Color color) => CurrentTextColor = color;

        public void SetTextSize(Android.Util.ComplexUnitType unit, float size) => TextSize = size;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
    }

    public class Bitmap : Java.Lang.Object, IDisposable
    {
        internal Bitmap(SKBitmap bitmap) => Skia = bitmap;

        public void Dispose() => Skia.Dispose();

        internal SKBitmap Skia { get; }
        public int Width => Skia.Width;
        public int Height => Skia.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Skia.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest)));

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var image = SKImage.FromBitmap(Skia))
            using (var data = image.Encode(format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, quality))
                data.SaveTo(stream);
            return true;
        }

        public enum CompressFormat { Jpeg, Png }
    }

    public static class BitmapFactory
    {
        /// <summary>Null when the data is no image, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var bitmap = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return bitmap == null ? null : new Bitmap(bitmap);
        }
    }
}

namespace Android
{
    /// <summary>The framework's resource ids (values from Debian's framework-res.apk).</summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMenuMyLocation = 0x01080047;
        }
    }
}

namespace Xamarin.Android.Net
{
    /// <summary>Android's HTTP stack under HttpClient; here .NET's own.</summary>
    public class AndroidClientHandler : System.Net.Http.HttpClientHandler
    {
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
