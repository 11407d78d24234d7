/*
 * Builds and updates StatusInPeriod records, each a start status plus a list of timestamped status
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent;

internal class StatusInPeriodFactory
{
    internal static StatusInPeriod Create(StatusInfo startStatus)
    {
        return new StatusInPeriod
        {
            StartStatus = startStatus,
            StatusChanges = new List<StatusChange>()
        };
    }

    internal static bool AddStatus(StatusInPeriod statusInPeriod, DateTime timestamp, StatusInfo newStatus)
    {
        // A new status whose Status equals that of GetLastStatus is not added and false is
        // returned, so repeated identical statuses collapse.
        if (newStatus.Status == statusInPeriod.GetLastStatus().Status) return false;
            
        statusInPeriod.StatusChanges.Add(new StatusChange
        {
            Timestamp = new MessagingDateTime(timestamp),
            NewStatus = newStatus
        });

        return true;
    }

    internal static StatusInPeriod CutStatusForPeriod(StatusInPeriod existing, DateTime endTime)
    {
        var result = new StatusInPeriod
        {
            StartStatus = existing.StartStatus,
            StatusChanges = new List<StatusChange>()
        };

        // Changes before endTime move in time order into the result, which keeps the old start
        // status. The existing record keeps only later changes, and its start status becomes the
        // last moved one. Cut at 10:00, changes at 9:50 and 10:10 move only 9:50.
        var toCut = existing.StatusChanges.Where(sc => sc.Timestamp < new MessagingDateTime(endTime)).OrderBy(sc => sc.Timestamp).ToList();
        foreach (var statusChange in toCut)
        {
            AddStatus(result, statusChange.Timestamp.ToDateTime(), statusChange.NewStatus);
            existing.StatusChanges.Remove(statusChange);
            existing.StartStatus = statusChange.NewStatus;
        }
            
        return result;
    }
}
