/*
 * Logs on with supplied Windows credentials and runs delegates under the resulting token, or under
 * the caller's own identity when no username is given. The constructor does not throw when logon
 * fails. It records the Win32 code, a category and a message in the error properties, so callers
 * must read HasError before relying on impersonation. Dispose releases the token.
 */
using Microsoft.Win32.SafeHandles;
using Garbedor.Infra.Shared;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Garbedor.Infra.SensorHelper
{
  public class ImpersonateUser : IDisposable
  {
    public enum ErrorTypeEnum
    {
      LogonError,
      CounterCreateError
    }

    private const int LOGON32_PROVIDER_DEFAULT = 0;
    const int LOGON32_PROVIDER_WINNT50 = 3;
    const int LOGON32_LOGON_NETWORK = 4;
    const int LOGON32_LOGON_INTERACTIVE = 2;
    const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

    private SafeAccessTokenHandle _safeAccessTokenHandle;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

    public bool HasError { get; private set; }

    public int Win32Error { get; private set; }

    public string ErrorMessage { get; private set; }

    public ErrorTypeEnum ErrorType { get; private set; }

    public ImpersonateUser(string machinename, string username, string password)
    {
      if (string.IsNullOrWhiteSpace(username))
      {
        _safeAccessTokenHandle = null;
        return;
      }

      var _machineName = machinename;
      if (username.Contains("\\"))
      {
        var splitted = username.Split('\\');
        if (splitted.Count() != 2)
        {
          throw new ArgumentException("Username cannot have more than two parts", nameof(username));
        }
        _machineName = splitted[0];
        username = splitted[1];
      }

      try
      {
        // LOGON32_LOGON_NEW_CREDENTIALS asks for a token whose supplied credentials are used for
        // outbound network access.
        bool returnValue = LogonUser(username, _machineName, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT,
              out _safeAccessTokenHandle);

        if (false == returnValue)
        {
          int ret = Marshal.GetLastWin32Error();
          SetError(ret, ErrorTypeEnum.LogonError, string.Empty);
        }
      }
      catch (Win32Exception ex)
      {
        // Native code 5 is classed as a logon error with an empty message; any other
        // Win32Exception becomes CounterCreateError carrying the exception text.
        if (ex.NativeErrorCode == 5)
        {
          SetError(ex.NativeErrorCode, ErrorTypeEnum.LogonError, string.Empty);
        }
        else
        {
          SetError(ex.NativeErrorCode, ErrorTypeEnum.CounterCreateError, ex.Message);
        }
      }
      catch (Exception ex)
      {
        int ret = Marshal.GetLastWin32Error();
        SetError(ret, ErrorTypeEnum.CounterCreateError, ex.Message);
      }
    }

    /// <summary>
    /// With no token, which happens for a blank username, the action runs directly under the
    /// current identity; the generic overload behaves the same way and returns the function's
    /// result.
    /// </summary>
    public void RunImpersonated(Action action)
    {
      if (_safeAccessTokenHandle != null)
      {
        WindowsIdentity.RunImpersonated(_safeAccessTokenHandle, action);
      }
      else
      {
        action();
      }
    }

    public T RunImpersonated<T>(Func<T> func)
    {
      if (_safeAccessTokenHandle != null)
      {
        return WindowsIdentity.RunImpersonated(_safeAccessTokenHandle, func);
      }
      else
      {
        return func();
      }
    }

    private void SetError(int win32Error, ErrorTypeEnum errorType, string message)
    {
      HasError = true;
      Win32Error = win32Error;
      ErrorMessage = message;
      ErrorType = errorType;
    }

    public void Dispose()
    {
      _safeAccessTokenHandle?.Dispose();
    }
  }
}
