/*
 * Reads SNMP data with SharpSnmpLib. GetValue fetches one object with a GET request, and GetTable
 * walks an object subtree into a map of ids to text. Each public method locks on the endpoint
 * object that SnmpSessionManager returns for the address and then delegates to a private worker.
 * Both workers default an empty community to public, reject version 3, strip NUL characters from
 * values, and translate library errors into this assembly's exception types.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{
  public class SnmpLib
  {
    public static string GetValue(
        string community,
        int timeout,
        short snmpVersion,
        IPAddress ipAddress,
        string oid)
    {
      lock (SnmpSessionManager.GetSNMPIPEndPoint(ipAddress)) // one request at a time per device
      {
        return GetValueThreadSafe(
          community,
          timeout,
          snmpVersion,
          ipAddress,
          oid);
      }
    }

    private static string GetValueThreadSafe(
      string community,
      int timeout,
      short snmpVersion,
      IPAddress ipAddress,
      string oid)
    {
      try
      {
        if (string.IsNullOrEmpty(community))
        {
          community = "public";
        }

        var ipEndPoint = SnmpSessionManager.GetSNMPIPEndPoint(ipAddress);

        VersionCode versionCode = GetVersionCode(snmpVersion);

        // The requested variable carries no data; a GET needs only its object id.
        var variable = new Variable(new ObjectIdentifier(oid), null);

        var variables = new List<Variable>();
        Variable result = null;

        if (versionCode != VersionCode.V3)
        {
          var message = new GetRequestMessage(0,
            versionCode,
            new OctetString(community),
            new List<Variable> { variable });

          var response = message.GetResponse(timeout, ipEndPoint);

          // A nonzero error status in the reply is raised as ErrorException, so the catch below
          // maps it to a specific exception type.
          if (response.Pdu().ErrorStatus.ToInt32() != 0)
          {
            throw ErrorException.Create("Error in SNMP response", ipEndPoint.Address, response);
          }

          IList<Variable> responseVariables = response.Pdu().Variables;

          // An empty or missing variable list gives a null result, which GetStringFromValue turns
          // into a null string.
          if (responseVariables != null && responseVariables.Count > 0)
          {
            result = responseVariables.First();
          }
          else
          {
            result = null;
          }
        }
        else
        {
          throw new NotImplementedException("SNMP version 3");
        }

        return GetStringFromValue(result);
      }
      catch (Lextm.SharpSnmpLib.Messaging.ErrorException ex)
      {
        // The error body is cast to ResponseMessage to read its status. NoSuchName and
        // ResourceUnavailable keep the object id, and any other status becomes
        // GenericSnmpException.
        switch (((ResponseMessage)ex.Body).ErrorStatus)
        {
          case ErrorCode.NoSuchName:
            throw new NoSuchNameException(ex, oid);
          case ErrorCode.ResourceUnavailable:
            throw new ResourceUnavailableException(ex, oid);
          default:
            throw new GenericSnmpException(ex);
        }
      }
      catch (Lextm.SharpSnmpLib.Messaging.TimeoutException exception)
      {
        // Library timeouts are rethrown as SnmpTimeoutException.
        throw new SnmpTimeoutException(exception);
      }
    }

    public static Dictionary<string, string> GetTable(
      string community,
      int timeout,
      short snmpVersion,
      IPAddress ipAddress,
      string oid,
      bool useFullRange)
    {
      lock (SnmpSessionManager.GetSNMPIPEndPoint(ipAddress)) // one request at a time per device
      {
        return GetTableThreadSafe(
          community,
          timeout,
          snmpVersion,
          ipAddress,
          oid,
          useFullRange);
      }
    }

    private static Dictionary<string, string> GetTableThreadSafe(
      string community,
      int timeout,
      short snmpVersion,
      IPAddress ipAddress,
      string oid,
      bool useFullRange)
    {
      try
      {
        if (string.IsNullOrEmpty(community))
        {
          community = "public";
        }

        var ipEndPoint = SnmpSessionManager.GetSNMPIPEndPoint(ipAddress);

        VersionCode versionCode = GetVersionCode(snmpVersion);

        var variables = new List<Variable>();

        // Messenger.UseFullRange is a static setting, so it is assigned on every call before the
        // walk.
        Messenger.UseFullRange = useFullRange;

        // Version 1 has no GETBULK, so it walks with successive GETNEXT requests, while version 2
        // uses BulkWalk.
        if (versionCode == VersionCode.V1)
        {
          Messenger.Walk(versionCode, ipEndPoint, new OctetString(community), new ObjectIdentifier(oid), variables, timeout, WalkMode.WithinSubtree);
        }
        else if (versionCode == VersionCode.V2)
        {
          // BulkWalk asks for up to 10 repetitions per request and uses no user name or privacy
          // provider. WithinSubtree stops the walk at the end of the oid subtree.
          Messenger.BulkWalk(versionCode, ipEndPoint, new OctetString(community), OctetString.Empty, new Lextm.SharpSnmpLib.ObjectIdentifier(oid), variables, timeout, 10, WalkMode.WithinSubtree, (IPrivacyProvider)null, null);
        }
        else
        {
          throw new NotImplementedException("SNMP version 3");
        }

        // Keys are dotted object ids such as 1.3.6.1.2.1.2.2.1.2.1; ToDictionary throws
        // ArgumentException if an id repeats.
        Dictionary<string, string> result = variables.ToDictionary(r => r.Id.ToString(), r => GetStringFromValue(r));

        return result;
      }
      catch (Lextm.SharpSnmpLib.Messaging.ErrorException ex)
      {
        switch (((ResponseMessage)ex.Body).ErrorStatus)
        {
          case ErrorCode.NoSuchName:
            throw new NoSuchNameException(ex, oid);
          case ErrorCode.ResourceUnavailable:
            throw new ResourceUnavailableException(ex, oid);
          default:
            throw new GenericSnmpException(ex);
        }
      }
      catch (Lextm.SharpSnmpLib.Messaging.TimeoutException exception)
      {
        throw new SnmpTimeoutException(exception);
      }
    }

    /// <summary>
    /// Returns the value's text with NUL characters removed, so an OctetString holding "eth0\0"
    /// becomes "eth0"; a null variable gives null.
    /// </summary>
    private static string GetStringFromValue(Variable value)
    {
      if (value != null)
      {
        return value.Data.ToString().Replace("\0", string.Empty);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Maps 1, 2 and 3 to the matching version; any other number, including 0, is treated as V2.
    /// </summary>
    static VersionCode GetVersionCode(short versionNumber)
    {
      switch (versionNumber)
      {
        case 1:
          return VersionCode.V1;
        case 2:
          return VersionCode.V2;
        case 3:
          return VersionCode.V3;
        default:
          return VersionCode.V2;
      }
    }
  }
}
