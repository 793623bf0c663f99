using System;
using System.IO;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// Settings files (.cfg, JSON): object to file and back, deep copies and comparisons
    /// </summary>
    public static class Serialization
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Settings file name of a program: the tag with the extension of the DMS config file
        /// </summary>
        public static string GetFilename(MainData mainData, string tag)
        {
            string extension = Path.GetExtension(mainData?.dmsConfigFileName ?? "");
            if (string.IsNullOrEmpty(extension)) extension = ".cfg";
            return tag + extension;
        }

        /// <summary>
        /// Reads an object from a file; default (null) if the file is missing or cannot be read
        /// </summary>
        public static T DeserializeObject<T>(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), settings);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Writes an object to a file
        /// </summary>
        public static bool SerializeObject(string path, object obj)
        {
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(obj, settings));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deep copy
        /// </summary>
        public static T CopyObject<T>(T obj)
        {
            if (obj == null) return default(T);
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, settings), settings);
        }

        /// <summary>
        /// True if both objects hold the same values
        /// </summary>
        public static bool CompareObjects(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            return JsonConvert.SerializeObject(a, settings) == JsonConvert.SerializeObject(b, settings);
        }
    }
}
