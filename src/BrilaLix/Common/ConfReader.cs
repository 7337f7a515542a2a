/*
 * Reads guest settings from Conf as typed values; a missing key gives an empty image list or zero
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrilaLix.Common
{
    /// <summary>
    /// Typed reads of the conf values that describe the installed guests.
    /// </summary>
    public static class ConfReader
    {
        /// <summary>
        /// Recomputed on every read. Empty entries are dropped, so "Pie64,,Nougat32," gives two
        /// names, but spaces around names are kept.
        /// </summary>
        public static List<string> InstalledImages =>
            Conf.ConfGetString("bst.installed_images").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        public static GuestConf Guest(string vmName)
        {
            string prefix = "bst.instance." + vmName + ".";
            return new GuestConf
            {
                FbWidth = Conf.ConfGetI32(prefix + "fb_width"),
                FbHeight = Conf.ConfGetI32(prefix + "fb_height")
            };
        }

        public class GuestConf
        {
            public int FbWidth { get; set; }
            public int FbHeight { get; set; }
        }
    }
}
