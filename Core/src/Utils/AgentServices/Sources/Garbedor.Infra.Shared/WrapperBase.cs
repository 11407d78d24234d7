/*
 * Base for plugin wrappers that live in another AppDomain and are called through remoting proxies.
 * Initialize loads the hash-checked assemblies and lets the subclass read the plugin's types. It
 * then creates the plugin object and parses its definition, and later subclass calls work with the
 * fields it fills.
 */
using Garbedor.Infra.Shared.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace Garbedor.Infra.Shared
{
  public abstract class WrapperBase: MarshalByRefObject
  {
    protected object _object;
    protected object _definition;
    protected Type _definitionType;
    protected List<Tuple<string, string>> _credentials;

    protected abstract void InitializeApplicableTypes(Type type);

    public override object InitializeLifetimeService() { return null; }

    public void Initialize(string assemblyFolder, List<Tuple<string, string>> assemblies, string className, string definition, List<Tuple<string, string>> credentials, out string exceptionText)
    {
      try
      {
        var assembly = AssemblyFactory.LoadAssemblyAndDependencies(assemblyFolder, assemblies);

        // className has to be the type's full name, including its namespace.
        var type = assembly.GetTypes().SingleOrDefault(t => t.FullName == className);
        if (type == null)
          throw new InvalidOperationException(string.Format("Type {0} cannot be located in assembly {1}", className, assemblies[0].Item1));

        // This must run before the FromJson call below, which needs the _definitionType it sets.
        InitializeApplicableTypes(type);

        _object = assembly.CreateInstance(className);
        _definition = JsonEngine.FromJson(definition, _definitionType);
        _credentials = credentials;
        exceptionText = string.Empty;
      }
      catch (Exception ex)
      {
        exceptionText = GetExceptionText(ex);
      }
    }

    /// <summary>
    /// Builds a CRLF-separated report of type, source, message and stack trace, then appends each
    /// inner exception's report after a blank line.
    /// </summary>
    protected static string GetExceptionText(Exception ex)
    {
      var result = ex.GetType().Name + " occurred in ";
      result += ex.Source + "\r\n";
      result += "Message: " + ex.Message + "\r\n";
      result += "Stack trace:\r\n" + ex.StackTrace + "\r\n";
      if (ex.InnerException != null)
      {
        result += "\r\n";
        result += GetExceptionText(ex.InnerException);
      }

      return result;
    }

    /// <summary>
    /// Returns the file location of the assembly that holds WrapperBase.
    /// </summary>
    public static string GetSensorWrapperAssemblyPath()
    {
      //current assembly path
      return Assembly.GetExecutingAssembly().Location;
    }
  }
}
