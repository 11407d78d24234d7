/*
 * Base class for one-off actions. Execute stores the definition and credential pairs in fields,
 * along with a local time offset, and then calls the subclass's ExecuteAction with the progress
 * callback. Subclasses therefore read these inputs from the fields during that call.
 */
using System;
using System.Collections.Generic;

namespace Garbedor.Infra.SensorHelper
{
    public abstract class AdhocActionBase<TDefinition, TResult, TProgress>
    {
        protected TDefinition _definition;
        protected List<Tuple<string, string>> _credentials;
        private TimeSpan _localOffset;

        /// <summary>
        /// Constructor must be parameterless.
        /// </summary>
        protected AdhocActionBase()
        {
        }

        public TResult Execute(TDefinition definition, List<Tuple<string, string>> credentials, TimeSpan localOffset, Action<TProgress> updateProgressAction)
        {
            _definition = definition;
            _credentials = credentials;
            _localOffset = localOffset;
            return ExecuteAction(updateProgressAction);
        }

        protected abstract TResult ExecuteAction(Action<TProgress> progress);
    }
}
