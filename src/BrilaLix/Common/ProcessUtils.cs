using System.Threading;

namespace BrilaLix.Common
{
    public static class ProcessUtils
    {
        /// <summary>
        /// True when another process already holds the named mutex; otherwise this process takes
        /// it and keeps it in lck.
        /// </summary>
        public static bool CheckAlreadyRunningAndTakeLock(string lockName, ref Mutex lck)
        {
            lck = new Mutex(true, lockName, out bool createdNew);
            if (!createdNew)
            {
                lck.Close();
                lck = null;
                return true;
            }
            return false;
        }
    }
}
