// Stands in for the central task server (an outside service that can't be had here): it runs
// nothing and keeps the id of each task it was asked to execute where a caller can see it.
using System.Collections.Generic;

namespace Torvoza.Central
{
    public static class CentralAPI
    {
        public static readonly List<int> Executed = new List<int>();

        public static void ExecuteTask(int taskId)
        {
            lock (Executed)
            {
                Executed.Add(taskId);
            }
        }
    }
}
