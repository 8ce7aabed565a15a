// Stand-in for Plugin.Media: there is no camera or gallery, so taking or picking a photo returns
// the file that a run or a test placed in CrossMedia.NextPhotoPath (null: the user cancelled).
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class PickMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            return File.OpenRead(Path);
        }
    }

    public class MediaImplementation
    {
        public bool IsCameraAvailable { get; set; } = true;
        public bool IsTakePhotoSupported { get; set; } = true;
        public bool IsPickPhotoSupported { get; set; } = true;

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.FromResult(Next());
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            return Task.FromResult(Next());
        }

        static MediaFile Next()
        {
            var path = CrossMedia.NextPhotoPath;
            return path == null ? null : new MediaFile(path);
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        /// <summary>The photo the next take or pick returns; null answers as a cancel.</summary>
        public static string NextPhotoPath { get; set; }

        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}
