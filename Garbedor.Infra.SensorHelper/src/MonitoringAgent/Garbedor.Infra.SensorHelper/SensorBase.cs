/*
 * Generic sensor skeleton that owns a state object of samples and turns it into results. Load
 * builds and initializes fresh state, while Deserialize adopts a supplied one, and both end in
 * Setup. AddSample stamps each sample with the period last given to SetSubPeriod.
 * CloseSamplePeriod computes a result and then clears the state's period information, while Unload
 * and Serialize compute one and then call TearDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.SensorHelper
{
  public abstract class SensorBase<TDefinition, TSensorResult, TStoragePeriodResult, TState, TSample>
    where TSensorResult : SensorResultBase<TStoragePeriodResult>
    where TState : StateBase<TSample>, new()
    where TSample : SampleBase
  {
    protected TDefinition _definition;
    protected string _deviceAddress;
    protected List<Tuple<string, string>> _credentials;
    protected TState _state;
    protected int _storagePeriodNumber;

    protected abstract TSensorResult CalculateDevicePeriodResult(TState state);
    protected abstract TStoragePeriodResult CalculateStoragePeriodResult(IEnumerable<TSample> samples);
    protected abstract int ExpectedNumberOfCredentialSets { get; }

    public void SetSubPeriod(int storagePeriodNumber)
    {
      _storagePeriodNumber = storagePeriodNumber;
    }

    public TSensorResult CloseSamplePeriod()
    {
      TSensorResult result = CalculateResult();
      _state.CleanPeriodInfo();
      return result;
    }

    public void Load(TDefinition definition, List<Tuple<string, string>> credentials, string deviceAddress)
    {
      _definition = definition;
      _deviceAddress = deviceAddress;
      _credentials = CredentialsLib.NormalizeNumberOfCredentials(credentials, ExpectedNumberOfCredentialSets);
      _state = new TState();
      _state.Initialize();

      Setup();
    }

    public void Deserialize(TDefinition definition, List<Tuple<string, string>> credentials, string deviceAddress, TState state)
    {
      _definition = definition;
      _deviceAddress = deviceAddress;
      _credentials = CredentialsLib.NormalizeNumberOfCredentials(credentials, ExpectedNumberOfCredentialSets);
      // Unlike Load, the supplied state is used as is, without Initialize.
      _state = state;

      Setup();
    }

    public TSensorResult Unload()
    {
      TSensorResult result = CalculateResult();
      TearDown();
      return result;
    }

    public void Serialize(out TSensorResult result, out TState state)
    {
      result = CalculateResult();
      state = _state;
      TearDown();
    }

    private TSensorResult CalculateResult()
    {
      TSensorResult result = CalculateDevicePeriodResult(_state);
      result.StoragePeriodResults = CalculateStoragePeriodResults();
      return result;
    }

    private Dictionary<int, TStoragePeriodResult> CalculateStoragePeriodResults()
    {
      List<TSample> samples = _state.Samples;

      // With no samples the storage period results are null, not an empty dictionary.
      if (samples == null || samples.Count == 0)
      {
        return null;
      }

      // Per-period results exist only when some sample has a period above 0; samples stamped 1, 1
      // and 2 give keys 1 and 2 over two and one samples, and with 0 and 1 the zero group is kept
      // too.
      if (samples.Any(s => s.StoragePeriodNumber > 0))
      {
        return samples.GroupBy(s => s.StoragePeriodNumber).ToDictionary(g => g.Key, g => CalculateStoragePeriodResult(g));
      }

      return null;
    }

    protected virtual void Setup()
    {}

    protected virtual void TearDown()
    {}

    protected void AddSample(TSample sample)
    {
      // Before the first SetSubPeriod call the period is 0, so such samples alone produce no
      // per-period results.
      sample.StoragePeriodNumber = _storagePeriodNumber;
      _state.Samples.Add(sample);
    }
  }
}
