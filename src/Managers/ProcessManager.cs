/*
 * Keeps progress for a long-running process in the shared cache so other requests can read it.
 * Each process is stored as a ProcessInfo under a key made from its Guid and the manager's process
 * name, with a short cache lifetime. Callers call StartProcess to set the step count, then
 * StepCompleted or UpdateStepInfo as work goes on. Every update reads the cached record, changes
 * it and writes it back.
 */
using System;
using DordeVio.Caching;

namespace DordeVio.Managers
{
    public class ProcessManager
    {
        public string ProcessName { get; }

        /// <summary>
        /// Format placeholders are filled with the process id and ProcessName, in that order.
        /// </summary>
        private readonly string cacheKey = "ProcessManager-{0}-{1}";

        private readonly ICache caching = CacheManager.Instance;

        public ProcessManager(string processName)
        {
            ProcessName = processName;
        }

        public void StartProcess(Guid processId, int totalSteps)
        {
            updateTotalSteps(processId, totalSteps);
        }

        /// <summary>
        /// Advances one step, never past TotalSteps, and recomputes the whole-number percentage.
        /// For example, step 1 of 3 gives 100/3 = 33. When TotalSteps is 0 nothing is saved, so the
        /// message is dropped too.
        /// </summary>
        public void StepCompleted(Guid processId, string message)
        {
            var pinfo = getInfo(processId);

            if (pinfo.CurrentStep < pinfo.TotalSteps)
            {
                pinfo.CurrentStep++;
            }

            if (pinfo.TotalSteps != 0)
            {
                pinfo.Percent = (pinfo.CurrentStep * 100) / pinfo.TotalSteps;
                pinfo.Message = message;
                updateInfo(processId, pinfo);
            }
        }

        /// <summary>
        /// Changes only the message; the step and percentage stay as cached.
        /// </summary>
        public void UpdateStepInfo(Guid processId, string message)
        {
            var pinfo = getInfo(processId);

            pinfo.Message = message;
            updateInfo(processId, pinfo);
        }


        public ProcessInfo GetInfo(Guid processId)
        {
            return getInfo(processId);
        }

        private string getCacheKey(Guid processId)
        {
            return string.Format(cacheKey, processId, ProcessName);
        }

        private void updateTotalSteps(Guid processId, int value)
        {
            var pinfo = getInfo(processId);
            pinfo.TotalSteps = value;
            updateInfo(processId, pinfo);
        }
        /// <summary>
        /// A missing or expired entry gives a new ProcessInfo with all counts at zero, which is not
        /// stored until an update writes it.
        /// </summary>
        private ProcessInfo getInfo(Guid processId)
        {
            ProcessInfo result = caching.GetFromCache<ProcessInfo>(getCacheKey(processId));
            if (result == null)
            {
                result = new ProcessInfo();
            }

            return result;
        }

        private void updateInfo(Guid processId, ProcessInfo pinfo)
        {
            caching.AddOrUpdateCache(getCacheKey(processId), pinfo, CacheDuration.Short);
        }

        public class ProcessInfo
        {
            public int Percent { get; set; }
            public int TotalSteps { get; set; }
            public int CurrentStep { get; set; }
            public string Message { get; set; }
            public string ErrorMessage { get; set; }

            public ProcessInfo()
            {
                Message = string.Empty;
                ErrorMessage = string.Empty;
            }
        }
    }
}
