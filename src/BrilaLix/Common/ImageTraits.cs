using System;
using System.Collections.Generic;
using System.Linq;

namespace BrilaLix.Common
{
    /// <summary>
    /// What the installer needs to know of each Android image it can deploy.
    /// </summary>
    public class ImageTraits
    {
        private static readonly List<ImageTraits> sAll = new List<ImageTraits>
        {
            new ImageTraits("Nougat32", false),
            new ImageTraits("Nougat64", true),
            new ImageTraits("Pie64", true),
            new ImageTraits("Rvc64", true),
            new ImageTraits("Tiramisu64", true)
        };

        private ImageTraits(string image, bool is64Bit)
        {
            Image = image;
            Is64Bit = is64Bit;
        }

        public string Image { get; }

        public bool Is64Bit { get; }

        public static IEnumerable<ImageTraits> GetAll()
        {
            return sAll;
        }

        /// <summary>
        /// Matches by prefix, so an instance such as "Pie64_1" gets the traits of Pie64; null for
        /// an unknown image.
        /// </summary>
        public static ImageTraits Get(string name)
        {
            return sAll.FirstOrDefault(t => name.StartsWith(t.Image, StringComparison.OrdinalIgnoreCase));
        }
    }
}
