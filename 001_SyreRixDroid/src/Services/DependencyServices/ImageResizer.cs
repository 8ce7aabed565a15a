/*
 * Decodes encoded image bytes into an Android bitmap, scales it to a target size and re-encodes
 * the result as JPEG. The percentage overload reads the source dimensions and hands the scaled
 * size to the width and height overload, which decodes the same bytes again.
 */
using Android.Graphics;
using SyreRix.SharedKernel.Contracts;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.ImageResizer))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class ImageResizer : IImageResizer
    {
        public byte[] ResizeImage(byte[] imageData, float width, float height)
        {
            // Load the bitmap
            using Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            using Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)width, (int)height, false);
            using (MemoryStream ms = new MemoryStream())
            {
                // Output is always JPEG whatever the input format, so any transparency is lost;
                // quality 100 means the least compression.
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);

                // Save the resized image bytes
                return ms.ToArray();
            }
        }

        public byte[] ResizeImage(byte[] imageData, float percentage)
        {
            // Load the bitmap
            using Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            // Example: an 800x600 image at 0.5 becomes 400x300; fractions are truncated by the int
            // casts, so 0.333 of 100 px gives 33 px.
            return ResizeImage(imageData, originalImage.Width * percentage, originalImage.Height * percentage);
        }
    }
}
