/*
 * Registers a VM with the hypervisor's COM API by opening its .bstk file. Init creates the client
 * and its main object lazily and keeps them in the two fields, so repeated RegisterVm calls reuse
 * them. Release frees both COM references and nulls the fields, after which the next call creates
 * them again. RegisterVm never calls Release, so that is left to the caller.
 */
using BrilaLix.Common;
using System;
using System.Runtime.InteropServices;
using System.IO;
using BstkTypeLib;

namespace BrilaLix.Installer
{
    class ImageInstaller
    {
        protected IVirtualBoxClient mVirtualBoxClient;
        protected IVirtualBox mVirtualBox;

        /// <summary>
        /// If creation fails, mVirtualBox stays null, so the next call tries again.
        /// </summary>
        private bool Init()
        {
            Logger.Info("Initializing virtualbox client");
            try
            {
                if (mVirtualBox == null)
                {
                    mVirtualBoxClient = new VirtualBoxClientClass();
                    mVirtualBox = mVirtualBoxClient.VirtualBox;
                }
            }
            catch (Exception nEx)
            {
                Logger.Warning("Virtual box init failed, error: {0}", nEx);
                return false;
            }
            return true;
        }

        public void Release()
        {
            Logger.Info("Releasing virtualbox client");
            try
            {
                if (mVirtualBox != null)
                {
                    Marshal.ReleaseComObject(mVirtualBox);
                    mVirtualBox = null;
                    Marshal.ReleaseComObject(mVirtualBoxClient);
                    mVirtualBoxClient = null;
                }
            }
            catch (Exception nEx)
            {
                Logger.Warning("Virtual box release failed, error: {0}", nEx);
            }
        }

        /// <summary>
        /// Returns true only when both opening and registering succeed. The opened machine's COM
        /// reference is released in finally on every path, and any exception is logged and yields
        /// false.
        /// </summary>
        public bool RegisterVm(string imagePath, string imageName)
        {
            if (!Init())
            {
                return false;
            }

            IMachine newMachine = null;
            try
            {
                string bstkFilePath = System.IO.Path.Combine(imagePath, imageName + ".bstk");
                newMachine = mVirtualBox.OpenMachine(bstkFilePath);
                mVirtualBox.RegisterMachine(newMachine);
                Logger.Info("{0} registration successful", imageName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to register {0}. Ex: {1}", imageName, ex);
            }
            finally
            {
                if (newMachine != null)
                {
                    Marshal.ReleaseComObject(newMachine);
                }
            }
            return false;
        }
    }
}
