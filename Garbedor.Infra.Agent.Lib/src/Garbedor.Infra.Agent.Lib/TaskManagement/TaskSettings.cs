namespace Garbedor.Infra.Agent.Lib.TaskManagement;

/// <summary>
/// TaskSchedulePeriod and TaskStopTimeout are in seconds but SchedulingCycleTime is in
/// milliseconds. WorkerTimeout 1800 s is 30 minutes.
/// </summary>
public class TaskSettings
{
    /// <summary>
    /// How many seconds we wait between gatherings (intervals for when to start execution)
    /// </summary>
    public double TaskSchedulePeriod { get; set; } = 5;
        
    /// <summary>
    /// Factor for ThreadPoolMinThread setting
    /// 
    /// 0.33 Means 3 collectors would decide to initialize an extra ThreadPool worker.
    /// As it would expand the amount of workers with 1 above the configured optimal - ready to accept new workers 
    /// </summary>
    public double WorkerThreadCalcFactor { get; set; } = 0.33;
        
    /// <summary>
    /// How many milliseconds we can take to process a single collector cycle
    /// Going above this time - will give you an error. However the collector should still be able to process your results
    /// </summary>
    public int SchedulingCycleTime { get; set; } = 100;

    /// <summary>
    /// Total seconds to wait when in between Stop/Start moment. 
    /// </summary>
    public int TaskStopTimeout { get; set; } = 60;

    /// <summary>
    /// Threshold time in seconds before a worker is considered to be hanging
    /// </summary>
    public int WorkerTimeout { get; set; } = 1800;
}
