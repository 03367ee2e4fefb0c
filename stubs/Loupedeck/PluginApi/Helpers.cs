// Replacement for the Loupedeck plug-in API's helpers that the plug-in calls: bitmaps (decoded by
// StbImageSharp), argument checks, embedded resources and JSON (handed on to Newtonsoft.Json).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using StbImageSharp;

namespace Loupedeck
{
    public class BitmapImage
    {
        private BitmapImage(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        // Accepts only bytes of an image that decodes (PNG, JPEG, BMP, GIF, ...).
        public static bool TryCreateFromArray(byte[] data, out BitmapImage image)
        {
            try
            {
                var decoded = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                // Only the decoded width and height are kept and the pixels are dropped, unlike
                // the Loupedeck BitmapImage, which holds the image itself.
                image = new BitmapImage(decoded.Width, decoded.Height);
                return true;
            }
            catch (Exception)
            {
                image = null;
                return false;
            }
        }
    }

    public static class BitmapImageExtensions
    {
        public static bool IsValid(this BitmapImage image) => image != null && image.Width > 0 && image.Height > 0;
    }

    public static class ObjectExtensions
    {
        public static void CheckNullArgument(this object value, string argumentName)
        {
            if (value == null)
                throw new ArgumentNullException(argumentName);
        }
    }

    // Embedded resources, named by the end of their manifest names.
    public static class AssemblyExtensions
    {
        public static string[] GetFilesInFolder(this Assembly assembly, string folderName)
            => assembly.GetManifestResourceNames().Where(n => n.Contains("." + folderName + ".")).ToArray();

        public static string FindFileOrThrow(this Assembly assembly, string fileName)
            => assembly.GetManifestResourceNames().FirstOrDefault(n => n == fileName || n.EndsWith("." + fileName))
                ?? throw new FileNotFoundException("No embedded resource " + fileName, fileName);

        public static string[] FindFiles(this Assembly assembly, string regexPattern)
        {
            var names = assembly.GetManifestResourceNames().Where(n => Regex.IsMatch(n, regexPattern)).ToArray();
            return names.Length > 0 ? names : null;
        }

        public static Stream GetStream(this Assembly assembly, string resourceName) => assembly.GetManifestResourceStream(resourceName);

        public static string ReadTextFile(this Assembly assembly, string resourceName)
        {
            using (var reader = new StreamReader(assembly.GetStream(resourceName)))
                return reader.ReadToEnd();
        }

        public static byte[] ReadBinaryFile(this Assembly assembly, string resourceName)
        {
            using (var stream = new MemoryStream())
            {
                assembly.GetStream(resourceName).CopyTo(stream);
                return stream.ToArray();
            }
        }

        public static BitmapImage ReadImage(this Assembly assembly, string resourceName)
            => BitmapImage.TryCreateFromArray(assembly.ReadBinaryFile(resourceName), out var image) ? image : null;

        public static void ExtractFile(this Assembly assembly, string resourceName, string filePathName)
            => File.WriteAllBytes(filePathName, assembly.ReadBinaryFile(resourceName));
    }

    public static class JsonHelpers
    {
        public static string SerializeAnyObject(object value) => JsonConvert.SerializeObject(value);

        public static bool TrySerializeAnyObject(object value, out string json)
        {
            try
            {
                json = JsonConvert.SerializeObject(value, Formatting.Indented);
                return true;
            }
            catch (JsonException)
            {
                json = null;
                return false;
            }
        }

        public static bool TryDeserializeAnyObject<T>(string json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return value != null;
            }
            catch (JsonException)
            {
                value = default;
                return false;
            }
        }
    }
}
