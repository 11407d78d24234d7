/*
 * Keeps a process-wide registry of actions that are in progress. Each tracker adds an (id, name)
 * entry when it is constructed and removes it when it is disposed, so GetActions lists the actions
 * whose trackers have not yet been disposed. All access to the shared static dictionary goes
 * through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.Agent.Queue {

    public class ActionTracker : IDisposable {

        /// <summary>
        /// Keyed by a fresh Guid per tracker rather than by the action id, so two trackers for the
        /// same action both appear.
        /// </summary>
        static readonly Dictionary<Guid, TrackedAction> _trackedActions = new Dictionary<Guid, TrackedAction>();
        readonly Guid _trackerId;

        public ActionTracker(Guid id, string name) {

            _trackerId = Guid.NewGuid();

            lock (_trackedActions) {
                _trackedActions.Add(_trackerId, new TrackedAction {
                    Id = id,
                    Name = name
                });
            }

        }

        public void Dispose() {

            lock (_trackedActions) {
                _trackedActions.Remove(_trackerId);
            }

        }

        internal static List<string> GetActions() {

            lock (_trackedActions) {
                // Each entry is formatted as "(id,name)".
                return _trackedActions.Select(a => $"({a.Value.Id},{a.Value.Name})").ToList();
            }

        }

        class TrackedAction {
            public Guid Id { get; set; }
            public string Name { get; set; } = null!;
        }

    }
}
