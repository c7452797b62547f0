// Stand-in for the host's CapabilitiesModule and DeviceLayerInterface assemblies: the facade lists
// the OWP feature, takes SupportsOemWriteProtection from the simulated tag and reports done.
using System;
using System.Collections.Generic;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;
using NfcCommunication.NfcInterop;

namespace CapabilitiesModule
{
    public enum CapabilitiesMode { AllSupportedFeatures }

    public class CapabilitiesFacade
    {
        private readonly DeviceProperties _deviceProperties;

        public CapabilitiesFacade(NetworkNode node, DeviceProperties deviceProperties) => _deviceProperties = deviceProperties;

        public event EventHandler<StatusEventArgs> InitializationDone;

        public IEnumerable<FeatureResult> Features { get; private set; } = new FeatureResult[0];

        public void Initialize(ReadWriteStatus status, CapabilitiesMode mode)
        {
            _deviceProperties.SupportsOemWriteProtection = Simulation.Load().Tag?.SupportsOwp;
            Features = new[] { new FeatureResult(FeatureSet.Owp) };
            InitializationDone?.Invoke(this, new StatusEventArgs(true, false));
        }
    }
}

namespace DeviceLayerInterface
{
    public class DeviceProperties
    {
        public bool? SupportsOemWriteProtection { get; set; }
    }

    public class FeatureSettings
    {
        public FeatureSettings(int featureId) => FeatureId = featureId;
        public int FeatureId { get; }
    }

    public static class FeatureSet
    {
        public static readonly FeatureSettings Owp = new FeatureSettings(1);
    }

    public class FeatureResult
    {
        public FeatureResult(FeatureSettings featureSettings) => FeatureSettings = featureSettings;
        public FeatureSettings FeatureSettings { get; }
    }
}
