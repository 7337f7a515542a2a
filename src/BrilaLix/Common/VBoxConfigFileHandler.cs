using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace BrilaLix.Common
{
    /// <summary>
    /// Carries an old VM's .bstk (VirtualBox-style XML) into the new install: the old settings and
    /// data disk are kept, the disks the new install ships keep their new uuids.
    /// </summary>
    public class VBoxConfigFileHandler
    {
        private readonly string mSrcFile;
        private readonly string mDestFile;
        private readonly string mVmName;
        private readonly string mPrevFile;
        private readonly bool mIsOldDataDiskVdi;
        private readonly bool mIsOldDataDiskVhd;

        public VBoxConfigFileHandler(string srcFile, string destFile, string vmName, string prevFile,
            bool isOldDataDiskVdi, bool isOldDataDiskVhd)
        {
            mSrcFile = srcFile;
            mDestFile = destFile;
            mVmName = vmName;
            mPrevFile = prevFile;
            mIsOldDataDiskVdi = isOldDataDiskVdi;
            mIsOldDataDiskVhd = isOldDataDiskVhd;
        }

        /// <summary>
        /// Writes the old .bstk (or its -prev backup when it cannot be parsed) to the destination,
        /// with every reference to a shipped disk's old uuid turned into its new one. A clone gets
        /// the new uuids from its image's default VM, as the new install ships no .bstk for it.
        /// </summary>
        public void FixUuid(bool isDefaultVm)
        {
            XmlDocument oldDoc;
            try
            {
                oldDoc = Load(mSrcFile);
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not parse {0}, using {1}: {2}", mSrcFile, mPrevFile, ex.Message);
                oldDoc = Load(mPrevFile);
            }
            string newFile = mDestFile;
            if (!isDefaultVm)
            {
                string image = ImageTraits.Get(mVmName).Image;
                newFile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(mDestFile)), image, image + ".bstk");
            }
            if (File.Exists(newFile))
            {
                Dictionary<string, string> newUuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement disk in Disks(Load(newFile)))
                {
                    string name = FileName(disk.GetAttribute("location"));
                    if (!name.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                    {
                        newUuids[name] = disk.GetAttribute("uuid");
                    }
                }
                Dictionary<string, string> oldToNew = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement disk in Disks(oldDoc))
                {
                    if (newUuids.TryGetValue(FileName(disk.GetAttribute("location")), out string newUuid))
                    {
                        oldToNew[disk.GetAttribute("uuid")] = newUuid;
                    }
                }
                foreach (XmlAttribute attr in oldDoc.SelectNodes("//@*"))
                {
                    if (oldToNew.TryGetValue(attr.Value, out string newUuid))
                    {
                        Logger.Info("{0}: uuid {1} -> {2}", mVmName, attr.Value, newUuid);
                        attr.Value = newUuid;
                    }
                }
            }
            else
            {
                Logger.Info("No new .bstk at {0}; the old one is kept as it is", newFile);
            }
            oldDoc.Save(mDestFile);
        }

        /// <summary>
        /// Points the data disk entry of the destination .bstk at the old data disk's file and
        /// format when that was a VDI or a VHD; otherwise the new Data.vhdx stays.
        /// </summary>
        public void ModifyDiskForVdi()
        {
            if (!mIsOldDataDiskVdi && !mIsOldDataDiskVhd)
            {
                return;
            }
            string fileName = mIsOldDataDiskVdi ? "Data.vdi" : "Data.vhd";
            XmlDocument doc = Load(mDestFile);
            foreach (XmlElement disk in Disks(doc))
            {
                string location = disk.GetAttribute("location");
                if (new[] { "Data.vhd", "Data.vdi", "Data.vhdx" }.Contains(FileName(location), StringComparer.OrdinalIgnoreCase))
                {
                    disk.SetAttribute("location", location.Substring(0, location.Length - FileName(location).Length) + fileName);
                    disk.SetAttribute("format", mIsOldDataDiskVdi ? "VDI" : "VHD");
                }
            }
            doc.Save(mDestFile);
        }

        /// <summary>
        /// Locations may be relative Windows paths (..\Pie64\Root.vhd), so both separators count.
        /// </summary>
        private static string FileName(string location)
        {
            return location.Substring(location.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        private static IEnumerable<XmlElement> Disks(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("bstk", "http://www.virtualbox.org/");
            return doc.SelectNodes("descendant::bstk:Machine//bstk:MediaRegistry//bstk:HardDisks//bstk:HardDisk", ns)
                .Cast<XmlElement>().ToList();
        }

        /// <summary>
        /// No resolver, so external entities and DTDs in the file are never fetched.
        /// </summary>
        private static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (FileStream stream = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null }))
            {
                doc.Load(reader);
            }
            return doc;
        }
    }
}
