/*
 * Base class for reflection wrappers around plug-in objects. Initialize loads the named assembly
 * through the supplied context, creates the named class, lets the subclass derive its types, and
 * parses the definition JSON. Success sets _assemblyLoaded, which subclass methods check before
 * touching _object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor {

    public abstract class WrapperBase : MarshalByRefObject {

        protected object? _object;

        protected object? _definition;
        protected Type? _definitionType;

        protected List<Tuple<string, string>>? _credentials;

        protected readonly Guid _Id;
        protected bool _assemblyLoaded;

        protected WrapperBase(Guid wrapperId) {
            _Id = wrapperId;
        }

        /// <summary>
        /// Returning null gives the remoting lifetime service no lease, so the object does not
        /// expire by lease.
        /// </summary>
        public override object InitializeLifetimeService() {
            return (null!);
        }

        protected abstract void InitializeApplicableTypes(Type type);

        public void Initialize(AssemblyContextWrapper context, string assemblyName, string className, string definition, List<Tuple<string, string>>? credentials, ILogger logger, out string exceptionText) {

            try {

                var assembly = context.LoadFromAssemblyName(new AssemblyName {
                    Name = assemblyName
                });

                this._object = assembly.CreateInstance(className)!;

                // Must run before the definition is parsed, because it sets _definitionType.
                this.InitializeApplicableTypes(this._object.GetType());

                this._definition = JsonEngine.FromJson(definition, this._definitionType!);
                this._credentials = credentials;

                this._assemblyLoaded = true;
                exceptionText = string.Empty;

            } catch (Exception e) {
                this._assemblyLoaded = false;
                logger.LogError(e, "Unable to load sensor file " + assemblyName);
                exceptionText = GetExceptionText(e);
            }
        }

        /// <summary>
        /// Builds the exception's type, source, message and stack trace, separated by CRLF. It then
        /// appends the same text for each inner exception in turn, each preceded by a blank line.
        /// </summary>
        protected static string GetExceptionText(Exception ex) {

            string result = ex.GetType().Name + " occurred in ";
            result = result + ex.Source + "\r\n";
            result = result + "Message: " + ex.Message + "\r\n";
            result = result + "Stack trace:\r\n" + ex.StackTrace + "\r\n";

            if (ex.InnerException != null) {
                result += "\r\n";
                result += GetExceptionText(ex.InnerException);
            }

            return result;
        }

    }

}
