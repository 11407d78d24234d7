namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// Defines which internal threads can be stopped.
    /// </summary>
    enum ItemWorkerState
    {
        /// <summary>
        /// The item is just loaded and stopped.
        /// </summary>
        stopped_for_first_load = 0,

        /// <summary>
        /// The threads were started.
        /// </summary>
        started = 1,

        /// <summary>
        /// The threads itself were stopped, because the item was just updated. The event queue is kept.
        /// </summary>
        stopped_for_maintenance = 2,

        /// <summary>
        /// The item was deleted, so the threads can safely be stopped.
        /// </summary>
        stopped_for_delete = 3
    }
}
