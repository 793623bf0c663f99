/*
 * Two shared helpers: one builds a random string of uppercase letters and digits, and one asks the
 * local Docker daemon for the tag of the newest image with a given name. The tag lookup falls back
 * to "latest" when nothing usable is found or the call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CloudExport.Common.Docker;
using Docker.DotNet.Models;

namespace CloudExport.Common
{
    public static class StaticMethods
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string RandomString(int length)
        {
            // Each of the length characters is drawn on its own from the 36 in Chars. A length of
            // 0 gives "", and a negative length makes Enumerable.Range throw.
            return new string(Enumerable.Range(0, length).Select(_ => Chars[Random.Shared.Next(Chars.Length)]).ToArray());
        }

        /// <summary>
        /// Tag of the newest local image of that name, else "latest"
        /// </summary>
        public static async Task<string> GetLatestOrDefaultTag(string imageName)
        {
            try
            {
                using var client = DockerApiClient.CreateClient();
                var images = await client.Images.ListImagesAsync(new ImagesListParameters
                {
                    Filters = new Dictionary<string, IDictionary<string, bool>> { ["reference"] = new Dictionary<string, bool> { [imageName] = true } }
                });
                var tag = images.OrderByDescending(i => i.Created)
                    .SelectMany(i => i.RepoTags ?? new List<string>())
                    .Select(t => t.Substring(t.LastIndexOf(':') + 1))
                    .FirstOrDefault(t => t != "<none>");
                return string.IsNullOrEmpty(tag) ? "latest" : tag;
            }
            catch (Exception)
            {
                // Any error, such as the daemon being unreachable, yields "latest" instead of an
                // exception.
                return "latest";
            }
        }
    }
}
