/*
 * Guards a single value of type T with a private monitor so Set and Get from different threads
 * never interleave.
 */
namespace Garbedor.ServiceGuard.Lib
{
  public class Lock<T>
  {
    private readonly object _lockObject = new object();
    private T _value;
    public Lock(T value)
    {
      _value = value;
    }

    public void Set(T value)
    {
      lock (_lockObject)
      {
        _value = value;
      }
    }

    public T Get()
    {
      lock (_lockObject)
      {
        return _value;
      }
    }
  }
}
