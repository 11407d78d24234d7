/*
 * Gives the status a period ends in: the new status of its last change, or the period's start
 * status when it has no changes.
 */
using System.Linq;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal static class StatusInPeriodExtensions
    {
        internal static StatusInfo GetLastStatus(this StatusInPeriod statusInPeriod)
        {
            StatusChange lastStatusChange = statusInPeriod.StatusChanges.LastOrDefault();

            if (lastStatusChange == null)
            {
                return statusInPeriod.StartStatus;
            }
            else
            {
                return lastStatusChange.NewStatus;
            }
        }
    }
}
