/*
 * Abstract base for workers that run as async tasks. Each worker carries a lifecycle state, a
 * reference to the owning Worker and a running flag. It offers state checks, and helpers that
 * check a type definition's main binary and dependencies against the CachedSensors folder by name
 * and hash. For every binary not present with a matching hash, the helpers queue a binary request
 * on the worker's RequestDefQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared.Messaging;
using System.IO;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Agent
{
    internal abstract class ItemWorker : IAsyncTask
    {
        /// <summary>
        /// Both fields are assigned by subclasses; this class only reads them.
        /// </summary>
        protected ItemWorkerState _state;
        protected Worker _worker;
        /// <summary>
        /// Marked volatile so a value set on one thread is seen by other threads reading
        /// TaskIsRunning.
        /// </summary>
        private volatile bool _taskIsRunning;

        public abstract Guid TaskGuid { get; }

        public abstract bool TaskIsAvailable { get; }

        public abstract void Execute(object o);

        public bool TaskIsRunning
        {
            get
            {
                return _taskIsRunning;
            }
            set
            {
                _taskIsRunning = value;
            }
        }

        internal bool IsStoppedForDelete
        {
            get
            {
                return _state == ItemWorkerState.stopped_for_delete;
            }
        }

        internal bool IsStarted
        {
            get
            {
                return _state == ItemWorkerState.started;
            }
        }

        internal bool IsStoppedForFirstLoadOrMaintenance
        {
            get
            {
                // Covers two distinct stopped states, so it is true for either.
                return _state == ItemWorkerState.stopped_for_first_load || _state == ItemWorkerState.stopped_for_maintenance;
            }
        }

        protected void DemandValidState(ItemWorkerState state)
        {
            // Throws with both the actual and the expected state in the message.
            if (_state != state)
            {
                throw new InvalidOperationException(string.Format("Invalid state {0}. Should have been {1}", _state, state));
            }
        }

        /// <summary>
        /// The two flags are only ever set here (goodToLoad to false, the other to true), never
        /// reset. Callers must initialise them beforehand, and a single missing binary among many
        /// is enough to flip both.
        /// </summary>
        protected void RequestBinariesIfNotPresent(AgentObjectTypeDefBase agentObject, ref bool goodToLoad, ref bool requireImmediateCommunicationToService)
        {
            RequestBinaryIfNotPresent(agentObject.Binary, ref goodToLoad, ref requireImmediateCommunicationToService);
            if (agentObject.Dependencies != null)
            {
                foreach (var dependency in agentObject.Dependencies)
                {
                    RequestBinaryIfNotPresent(dependency, ref goodToLoad, ref requireImmediateCommunicationToService);
                }
            }
        }

        private void RequestBinaryIfNotPresent(BinaryDef binaryDef, ref bool goodToLoad, ref bool requireImmediateCommunicationToService)
        {
            AssemblyFactory.ExistEnum result = AssemblyFactory.ExistsWithSameHash(GetAssemblyFolder(), new Tuple<string, string>(binaryDef.Name, binaryDef.Hash));
            // A missing file and a hash mismatch are treated alike. Either one requests the binary
            // by BinaryId and Hash, and Append drops a request identical in type, id and hash.
            if (result != AssemblyFactory.ExistEnum.PresentHashMatch)
            {
                _worker.RequestDefQueue.Append(new RequestDef
                {
                    Type = RequestDef.RequestDefPartType.Binary,
                    Id = binaryDef.BinaryId,
                    Hash = binaryDef.Hash
                });
                goodToLoad = false;
                requireImmediateCommunicationToService = true;
            }
        }

        /// <summary>
        /// Creates CachedSensors under local app data if absent; DefsListener checks received
        /// binaries against this same folder.
        /// </summary>
        internal static string GetAssemblyFolder()
        {
            string localAppDataFolder = Storage.GetLocalAppDataFolder();
            string cachedSensorsFolder = Path.Combine(localAppDataFolder, "CachedSensors");
            if (!Directory.Exists(cachedSensorsFolder))
            {
                Directory.CreateDirectory(cachedSensorsFolder);
            }
            return cachedSensorsFolder;
        }

        /// <summary>
        /// Lists the main binary first, then dependencies, as name/hash pairs. Binary is
        /// dereferenced unconditionally, while null Dependencies is allowed.
        /// </summary>
        protected static List<Tuple<string, string>> GetListOfAssemblies(AgentObjectTypeDefBase agentObjectTypeDef)
        {
            List<Tuple<string, string>> assemblies = new List<Tuple<string, string>>();
            assemblies.Add(new Tuple<string, string>(agentObjectTypeDef.Binary.Name, agentObjectTypeDef.Binary.Hash));
            if (agentObjectTypeDef.Dependencies != null)
            {
                assemblies.AddRange(agentObjectTypeDef.Dependencies.Select(d => new Tuple<string, string>(d.Name, d.Hash)));
            }
            return assemblies;
        }
    }
}
