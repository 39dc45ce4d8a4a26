/*
 * Keeps a one-second sliding window of downloaded byte counts to tell callers whether the
 * configured speed limit is exceeded. RecordBytes appends a count and its time to two parallel
 * lists that share an index, and IsThrottled sums the newest entries against a per-setting budget;
 * both work under the same lock.
 */
using System;
using System.Collections.Generic;
using Configuration;

static class DownloadThrottle
{
    static List<long> lstBytes = new List<long>();
    static List<DateTime> lstTimes = new List<DateTime>();
    static object syncRoot = new object();

    static internal void RecordBytes(long bytes)
    {
        // With no limit nothing is recorded, so the lists stay empty.
        if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.NoLimit)
            return;

        lock (syncRoot)
        {
            lstBytes.Add(bytes);
            lstTimes.Add(DateTime.Now);
        }
    }
    static internal bool IsThrottled()
    {
     
        long bytesToSend = 0;
        if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.NoLimit)
            return false;
        // Per-second budgets are 4 MiB, 2 MiB, 1 MiB, 512 KiB and 256 KiB; a setting not listed
        // leaves the budget at 0, so any positive count in the last second throttles.
        if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.Maximum)
            bytesToSend = 1024 * 1024 * 4;
        else if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.High)
            bytesToSend = 1024 * 1024 * 2;
        else if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.Medium)
            bytesToSend = 1024 * 1024;
        else if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.Low)
            bytesToSend = 1024 * 512;
        else if (Configuration.ConfigurationManager.Instance.SpeedLimit == SpeedLimit.Slow)
            bytesToSend = 1024 * 256;
        lock (syncRoot)
        {
            long bytes = 0;
            bool throttled = false;
            int startItemToDeleteIndex = 0;
            // Walks from newest to oldest and stops at the first entry a second or more old, or
            // once the sum passes the budget. Example with Medium (1048576): newest 500000, then
            // 600000, gives 1100000, so the result is true.
            for (startItemToDeleteIndex = lstBytes.Count - 1; startItemToDeleteIndex >= 0; startItemToDeleteIndex--)
            {
              
                if ((DateTime.Now.Ticks - lstTimes[startItemToDeleteIndex].Ticks) >= TimeSpan.TicksPerSecond)//clearing every item that is a second old
                {
                    break;
                }
                   
                bytes = bytes + lstBytes[startItemToDeleteIndex];
                if (bytes > bytesToSend)
                {
                    throttled = true;
                    break;
                }
            }
            // Drops the entries before the stop index and keeps the entry at it; when the scan ran
            // past the start, the index is -1 and nothing is removed.
            if (startItemToDeleteIndex > 0)
            {
                lstBytes.RemoveRange(0, startItemToDeleteIndex);
                lstTimes.RemoveRange(0, startItemToDeleteIndex);
            }
           
            return throttled;
        }
    }
}
