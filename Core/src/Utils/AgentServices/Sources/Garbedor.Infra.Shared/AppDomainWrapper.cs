/*
 * Hosts plugin objects in one separate AppDomain that is created on first use and can be unloaded
 * and created again. CreateInstanceInAppDomain builds the domain and runs AppDomainInitializer
 * inside it, then returns a proxy to an instance loaded from the given assembly file.
 * UnloadAppDomain runs AppDomainDisposer inside the domain before unloading it. Both methods lock
 * on the wrapper, so creating and unloading never overlap.
 */
using Garbedor.Infra.Shared.Messaging;
using System;
using System.Net;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace Garbedor.Infra.Shared
{
  public class AppDomainWrapper
  {
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppDomainWrapper));

    private AppDomain _appDomain;

    public T CreateInstanceInAppDomain<T>(string assemblyFolder, string assemblyPath) where T : MarshalByRefObject
    {
      lock (this)
      {
        // assemblyFolder takes effect only when the domain is created; later calls reuse the
        // existing domain and keep its ApplicationBase.
        if (_appDomain == null)
        {
          var setup = new AppDomainSetup();
          setup.ApplicationBase = assemblyFolder;
          var evidence = AppDomain.CurrentDomain.Evidence;
          _appDomain = System.AppDomain.CreateDomain("SensorTypes", evidence, setup);

          var init = CreateInstanceInAppDomain<AppDomainInitializer>();
          // ServicePointManager settings belong to each AppDomain, so TLS 1.2 has to be set inside
          // the new domain.
          init.InitializeAppDomain();
        }

        return (T)_appDomain.CreateInstanceFromAndUnwrap(assemblyPath, typeof(T).FullName);
      }
    }

    public void UnloadAppDomain()
    {
      lock (this)
      {
        if (_appDomain != null)
        {
          Log.Info("Unload AppDomain");
          try
          {
            var disposer = CreateInstanceInAppDomain<AppDomainDisposer>();
            disposer.DisposeResources();
            AppDomain.Unload(_appDomain);
          }
          catch (Exception err)
          {
            Log.Error(string.Empty, err);
          }
          // The field is cleared even when unloading failed, so the next CreateInstanceInAppDomain
          // builds a fresh domain.
          _appDomain = null;
        }
      }
    }

    private T CreateInstanceInAppDomain<T>() where T : MarshalByRefObject
    {
      return (T)_appDomain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(T).FullName);
    }
  }

  public class AppDomainInitializer : MarshalByRefObject
  {
    /// <summary>
    /// Returning null keeps the remote object's lease from expiring, so its proxy stays usable
    /// until the domain is unloaded.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }

    public void InitializeAppDomain()
    {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }
  }

  public class AppDomainDisposer : MarshalByRefObject
  {
    public override object InitializeLifetimeService() { return null; }

    public void DisposeResources()
    {
      PerformanceCounter.CloseSharedResources();
    }
  }
}
