// Stand-in for Lextm.SharpSnmpLib.Messaging (SharpSnmpLib 12, not served by any registry here), written from its
// callers in Garbedor.Infra.Sensor.SNMP (SnmpLib.cs, SnmpTimeoutException.cs): SNMP v1/v2c over UDP - a get request, a walk by
// get-next within a subtree and a walk by get-bulk; an error status in a response is raised as ErrorException,
// no answer within the timeout as TimeoutException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>The error status of a response (RFC 3416); the ones its callers tell apart.</summary>
    public enum ErrorCode
    {
        NoError = 0,
        NoSuchName = 2,
        ResourceUnavailable = 13
    }

    public enum WalkMode
    {
        /// <summary>Walk only the objects below the given identifier.</summary>
        WithinSubtree
    }

    /// <summary>The PDU of a response: its error status and variable bindings.</summary>
    public sealed class ResponsePdu
    {
        internal ResponsePdu(int errorStatus, IList<Variable> variables)
        {
            ErrorStatus = new Integer32(errorStatus);
            Variables = variables;
        }

        public Integer32 ErrorStatus { get; }

        public IList<Variable> Variables { get; }
    }

    /// <summary>A response message from an agent.</summary>
    public sealed class ResponseMessage
    {
        private readonly ResponsePdu _pdu;

        internal ResponseMessage(int errorStatus, IList<Variable> variables)
        {
            ErrorStatus = (ErrorCode)errorStatus;
            _pdu = new ResponsePdu(errorStatus, variables);
        }

        public ErrorCode ErrorStatus { get; }

        public ResponsePdu Pdu()
        {
            return _pdu;
        }
    }

    /// <summary>A get request for the given variables.</summary>
    public sealed class GetRequestMessage
    {
        private readonly int _requestId;
        private readonly VersionCode _version;
        private readonly OctetString _community;
        private readonly IList<Variable> _variables;

        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _requestId = requestId;
            _version = version;
            _community = community;
            _variables = variables;
        }

        /// <summary>Sends the request and waits up to <paramref name="timeout"/> ms (0: no limit) for its response.</summary>
        public ResponseMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            return Messenger.Exchange(receiver, timeout, _requestId,
                Ber.EncodeRequest(_version, _community, Ber.GetRequest, _requestId, 0, 0, _variables.Select(v => v.Id)));
        }
    }

    /// <summary>An error status other than noError in a response.</summary>
    public class ErrorException : Exception
    {
        private ErrorException(string message, ResponseMessage body)
            : base(message)
        {
            Body = body;
        }

        public ResponseMessage Body { get; }

        public static ErrorException Create(string message, IPAddress agent, ResponseMessage body)
        {
            return new ErrorException(string.Format("{0}. error status: {1}; agent: {2}", message, body.ErrorStatus, agent), body);
        }
    }

    /// <summary>No response within the timeout.</summary>
    public class TimeoutException : Exception
    {
        internal TimeoutException(IPEndPoint agent, int timeout)
            : base(string.Format("Request timed out after {0} ms; agent: {1}", timeout, agent))
        {
        }
    }

    public static class Messenger
    {
        [ThreadStatic]
        private static bool _useFullRange;

        /// <summary>Request ids of the walks started on this thread come from the whole Int32 range (true) or are
        /// never negative (false), for agents that mishandle negative ids.</summary>
        public static bool UseFullRange
        {
            get { return _useFullRange; }
            set { _useFullRange = value; }
        }

        /// <summary>Walks the subtree below <paramref name="table"/> by get-next requests, adding each object found to <paramref name="list"/>.</summary>
        public static void Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            // Nothing is returned here, whereas the library's Walk returns the number of objects
            // found.
            WalkSubtree(version, endpoint, community, table, list, timeout, 0);
        }

        /// <summary>Walks the subtree below <paramref name="table"/> by get-bulk requests of up to <paramref name="maxRepetitions"/>
        /// objects each (v2c; <paramref name="contextName"/>, <paramref name="privacy"/> and <paramref name="report"/> belong to v3).</summary>
        public static void BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ResponseMessage report)
        {
            // contextName, privacy and report are ignored, so a v3 walk goes out as a community
            // message carrying version number 3. The library instead builds a v3 message with the
            // privacy provider.
            WalkSubtree(version, endpoint, community, table, list, timeout, maxRepetitions);
        }

        private static void WalkSubtree(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions)
        {
            var current = table;
            while (true)
            {
                int requestId = UseFullRange ? Random.Shared.Next(int.MinValue, int.MaxValue) : Random.Shared.Next(0, int.MaxValue);
                byte[] request = maxRepetitions > 0
                    ? Ber.EncodeRequest(version, community, Ber.GetBulkRequest, requestId, 0, maxRepetitions, new[] { current })
                    : Ber.EncodeRequest(version, community, Ber.GetNextRequest, requestId, 0, 0, new[] { current });
                var response = Exchange(endpoint, timeout, requestId, request);
                if (response.ErrorStatus == ErrorCode.NoSuchName)
                {
                    return; // v1: past the end of the agent's MIB view
                }
                if (response.ErrorStatus != ErrorCode.NoError)
                {
                    throw ErrorException.Create("Error in SNMP response", endpoint.Address, response);
                }

                var found = response.Pdu().Variables;
                foreach (var variable in found)
                {
                    if (!variable.Id.IsBelow(table) || variable.Data is PrintedValue { Tag: Ber.EndOfMibView or Ber.NoSuchObject or Ber.NoSuchInstance })
                    {
                        return;
                    }
                    list.Add(variable);
                }
                if (found.Count == 0)
                {
                    return;
                }
                current = found.Last().Id;
            }
        }

        /// <summary>Sends a request over UDP and returns the response with the same request id.</summary>
        internal static ResponseMessage Exchange(IPEndPoint endpoint, int timeout, int requestId, byte[] request)
        {
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.SendTo(request, endpoint);
            long deadline = Environment.TickCount64 + timeout;
            var buffer = new byte[65535];
            while (true)
            {
                socket.ReceiveTimeout = timeout == 0 ? 0 : (int)Math.Max(1, deadline - Environment.TickCount64);
                EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    throw new TimeoutException(endpoint, timeout);
                }

                var (id, errorStatus, _, variables) = Ber.DecodeResponse(buffer.AsSpan(0, length).ToArray());
                if (id == requestId)
                {
                    return new ResponseMessage(errorStatus, variables);
                }
            }
        }
    }
}
