/*
 * Implements the pipe message protocol with Newtonsoft.Json. ProcessMessage deserialises received
 * text into a PipeMessage and logs it by type at trace level. It turns any unrecognised or
 * unparseable input into a message of type Unknown instead of throwing. Each Create method
 * serialises a payload object to JSON, stores that string in Data, and then serialises the outer
 * PipeMessage. Data therefore arrives as a JSON string nested inside the message and needs its own
 * deserialisation step. PipeBase creates one instance per pipe and calls ProcessMessage for every
 * complete frame.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.ServiceGuard.Lib.System;
using Garbedor.Shared.Messaging;
using LogEntry = Garbedor.Shared.Messaging.LogEntry;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageHandler : IPipeMessageHandler
    {
        public PipeMessage ProcessMessage(string messageString, ILogger logger)
        {
            // Lets callers pass null.
            logger ??= NullLogger.Instance;
     		try
            {
				// Input such as "null" or an empty string deserialises to null, so reading
				// message.Type then throws and the catch below returns an Unknown message.
				PipeMessage message = JsonConvert.DeserializeObject<PipeMessage>(messageString)!;
				// Every known type is only logged, and the message is returned unchanged.
				switch (message.Type)
                {
                    case PipeMessage.MessageType.Alive:
                        logger.LogTrace("Received Alive message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.Restart:
                        logger.LogTrace("Received Restart message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.RestartMe:
                        logger.LogTrace("Received RestartMe message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.Restarting:
                        logger.LogTrace("Received Restarting message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.LoadData:
                        logger.LogTrace("Received LoadData message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.RequireLoadData:
                        logger.LogTrace("Received RequireLoadData message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.Update:
                        logger.LogTrace("Received Update message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.UpdateMe:
                        logger.LogTrace("Received UpdateMe message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.UpdateResult:
                        logger.LogTrace("Received UpdateFailed message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.CollectorCom:
                        logger.LogTrace("Received CollectorCom message: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.ServiceGuardLogMessage:
                        logger.LogTrace("Received log message from ServiceGuard: {MessageString} ", messageString);
                        break;
                    case PipeMessage.MessageType.Unknown:
                        message.Type = PipeMessage.MessageType.Unknown;
                        logger.LogWarning("Received unknown message type");
                        break;
                    default:
                        // Any value not matched above is normalised to Unknown, so consumers only
                        // need to handle declared types.
                        message.Type = PipeMessage.MessageType.Unknown;
                        logger.LogWarning("Received unknown message type");
                        break;
                }
				return message;
			}
			catch (Exception exception)
            {
				// Invalid JSON and other failures end up here, and the caller gets a new Unknown
				// message instead of an exception.
				logger.LogError(exception, "Unknown message type received: {MessageString}", messageString);
				return new PipeMessage(PipeMessage.MessageType.Unknown);
			}
        }

        public string CreateAliveMessageString()
        {
            // GetEntryAssembly can return null, in which case Version is sent as null.
            Assembly? assembly = Assembly.GetEntryAssembly();
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.Alive)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataAlive()
                {
                    Version = assembly is not null ? VersionInfo.GetVersion(assembly) : null,
                    ProductVersion = GetProductVersion()
                })
            });
        }

        public string CreateCollectorComMessageString()
        {
            // Data is an empty string here, not serialised JSON, so receivers must not expect a
            // JSON payload for this type.
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.CollectorCom)
            {
                Data = string.Empty
            });
        }

        public string CreateRestartMessageString()
        {
            // Restart, RestartMe, Restarting and RequireLoadData each carry a new default payload
            // object, serialised so that Data keeps the same nested JSON shape.
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.Restart)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataRestart())
            });
        }

        public string CreateRestartMeMessageString()
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.RestartMe)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataRestartMe())
            });
        }

        public string CreateRestartingMessageString()
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.Restarting)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataRestarting())
            });
        }

        public string CreateRequireLoadDataMessageString()
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.RequireLoadData)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataRequireLoadData())
            });
        }

        /// <summary>
        /// CheckUpdate is derived from whether a version is given; for example, (true, null)
        /// produces RequireLoad true and CheckUpdate false.
        /// </summary>
        public string CreateLoadDataMessageString(bool isRequired, Version version)
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.LoadData)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataLoadData()
                {
                    RequireLoad = isRequired,
                    CheckUpdate = version != null,
                    Version = version
                })
            });
        }

        public string CreateUpdateMessageString(List<DownloadFile> archives, Version version)
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.Update)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataUpdate()
                {
                    Version = version,
                    Archives = archives
                })
            });
        }

        /// <summary>
        /// RequireDownload is true for any list that is not null, even an empty one.
        /// </summary>
        public string CreateUpdateMeMessageString(List<DownloadFile>? archives, Version version, bool isConsole)
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.UpdateMe)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataUpdateMe()
                {
                    IsConsole = isConsole,
                    RequireDownload = archives != null,
                    Version = version,
                    Archives = archives
                })
            });
        }

        /// <summary>
        /// Uses the UpdateResult type; messageString is the error text, not a serialised message.
        /// </summary>
        public string CreateUpdateFailedMessageString(string messageString, AgentUpdateResult error)
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.UpdateResult)
            {
                Data = JsonConvert.SerializeObject(new PipeMessageDataUpdateResult()
                {
                    ErrorType = error,
                    ErrorMessage = messageString
                })
            });
        }

        /// <summary>
        /// The whole logEntry, for example one built by LogEntryCreator, is serialised into Data.
        /// </summary>
        public string CreateServiceGuardLogMessageString(LogEntry logEntry)
        {
            return JsonConvert.SerializeObject(new PipeMessage(PipeMessage.MessageType.ServiceGuardLogMessage)
            {
                Data = JsonConvert.SerializeObject(logEntry)
            });
        }
        
        private string GetProductVersion()
        {
            var assembly = Assembly.GetEntryAssembly();
            string informationVersion = "";

            // Only the first attribute found is used, and inherited ones are not looked at.
            var attributes = assembly!.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false);
            if (attributes.Length > 0)
            {
                var attribute = (AssemblyInformationalVersionAttribute)attributes[0];
                informationVersion = attribute.InformationalVersion;
            }

            string productVersion = "";
            if (string.IsNullOrWhiteSpace(informationVersion))
            {
                Version fileVersion = VersionInfo.GetVersion(assembly);
                productVersion = $"{fileVersion.Major}.{fileVersion.Minor}.{fileVersion.Build}.{fileVersion.Revision} (dev)";
            }
            else
            {
                productVersion = informationVersion;
            }

            return productVersion;
        }
    }
}
