/*
 * Reads the interface table of a remote Linux device by running `cat /proc/net/dev` through
 * LinuxCommand, which is constructed with 30. The device address comes from the action definition,
 * and the credentials come from the first credential entry. A failed run is turned into an
 * exception whose type depends on the result code. A successful run is parsed line by line into a
 * list of interface names, which is returned in GetInterfacesActionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.SensorHelper.Linux;
using Garbedor.Infra.Sensor.Linux.Network;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Garbedor.Infra.Sensor.Linux.Network.Adhoc
{
    [AdhocActionTypeAttribute("Linux.NetworkGetInterfaces", "2F2691FC-9982-40B5-AF8B-9563CEA32F52")]
    [Dependencies("Renci.SshNet:2016.1.0.0,SshNet.Security.Cryptography:1.2.0.0,System.ComponentModel.Annotations:4.2.1.0,System.Security.Principal.Windows:4.1.3.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2")]
    public class GetInterfacesAction : AdhocActionBase<GetInterfacesActionDefinition, GetInterfacesActionResult, GetInterfacesActionProgress>
    {
        protected override GetInterfacesActionResult ExecuteAction(Action<GetInterfacesActionProgress> progress)
        {
            // If _credentials is empty, FirstOrDefault with ?. passes null for both credential
            // arguments instead of throwing.
            LinuxCommandResult result = new LinuxCommand(30).ExecuteCommand(
            "cat /proc/net/dev",
                _definition.DeviceAddress,
                _credentials.FirstOrDefault()?.Item1,
                _credentials.FirstOrDefault()?.Item2);

            if (!result.Success) 
			{
				// Each known failure code maps to its own exception type, so callers can tell
				// host, lookup, connection, authentication, timeout and SSH errors apart. Any
				// other code becomes a plain Exception that carries ErrorMessage.
				switch (result.ResultCode)
				{
					case LinuxCommandResultCode.InvalidHost:
						throw new Exception("Invalid hostname");

					case LinuxCommandResultCode.HostnameLookupError:
						throw new Exception("Unable to find hostname");

					case LinuxCommandResultCode.ConnectionError:
                        throw new Renci.SshNet.Common.SshConnectionException("Unable to connect to the device");

					case LinuxCommandResultCode.AuthenticationError:
						throw new System.Security.Authentication.AuthenticationException("Invalid credentials");

					case LinuxCommandResultCode.ExecuteTimeout:
						throw new TimeoutException("The connection to the device timed out");

					case LinuxCommandResultCode.SshException:
						throw new Renci.SshNet.Common.SshException(result.ErrorMessage);

					default:
						throw new Exception("An error has occurred: '" + result.ErrorMessage + "'");
				}
			}

            // A successful command with no output is treated as an error rather than yielding an
            // empty name list.
            if (string.IsNullOrEmpty(result.CommandResult))
			{
				throw new InvalidOperationException("Unexpected empty result");
            }

            GetInterfacesActionResult definitionResult = new GetInterfacesActionResult();

            // Split per line and skip the first two lines (zillions of spaces in header lines)
            definitionResult.Names = new List<string>();
            foreach (string lineElement in result.CommandResult.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(2))
			{
                // Splitting on both tabs and spaces and dropping empty entries removes leading
                // indentation, so element 0 is the interface token.
                string[] lineParts = lineElement.Split(new char[] { '\t', ' ' }.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                // For the line "  eth0: 1024 10 0 ...", the first token is "eth0:", and TrimEnd
                // strips the colon to give "eth0".
                definitionResult.Names.Add(lineParts[0].TrimEnd(new char[] { ' ', ':', '\t' }));
            }
            
            return definitionResult;
        }
    }

    [DataContract]
    public class GetInterfacesActionDefinition
    {
        [DataMember]
        public string DeviceAddress { get; set; }
    }

    [DataContract]
    public class GetInterfacesActionProgress
    {
        public GetInterfacesActionProgress()
        {
        }
    }

    [DataContract]
    public class GetInterfacesActionResult
    {
        [DataMember]
        public List<string> Names { get; set; }
    }
}
