using System;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Infra.InspectableData;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
namespace TemApp.OneOmp.Misc
{
    /// <summary>
    /// This class is used to start and stop Publishing of Parameters to the Health Monitoring daemon.
    /// </summary>
    public sealed class HealthMonitoring : DisposableObjectBase, IHealthMonitoring
    {
        /// <summary>
        /// Gets or sets the publisher name.
        /// </summary>
        private string PublisherName { get; }

        /// <summary>
        /// Gets or sets the HealthMonitoring.
        /// </summary>
        private HealthMonitor HealthMonitor { get; }

        /// <summary>
        /// Gets the Log
        /// </summary>
        private static ILogMessage Log { get; } = new LogMessage(Constants.LogOriginator, typeof(HealthMonitor));

        /// <summary>
        /// Initializes an instance of <see cref="HealthMonitoring"/>.
        /// </summary>
        /// <param name="disposeStack">Dispose stack.</param>
        /// <param name="publisherName">Name of the publishing daemon as configured in BrickBox Registry.</param>
        public HealthMonitoring(IDisposeStack disposeStack, string publisherName) : base(disposeStack)
        {
            // An empty name is accepted here; StartHealthMonitoring checks it and then refuses to
            // start.
            this.PublisherName = publisherName;
            // The monitor is pushed first, so the stop action pushed after it runs first on
            // unwind, assuming the stack disposes in reverse order.
            this.HealthMonitor = this.DisposeStack.Push(new HealthMonitor());

            this.DisposeStack.Push(new DisposableAction(() =>
            {
                // Monitoring is stopped on dispose even when the caller never called
                // StopHealthMonitoring.
                this.HealthMonitor?.StopMonitor();
            }));
        }

        /// <summary>
        /// Starts <see cref="Rendario.Infra.InspectableData.HealthMonitor.LoopMonitor"/>.
        /// </summary>
        public void StartHealthMonitoring()
        {
            // Without a publisher name nothing is started; a warning is logged and no exception is
            // thrown.
            if (string.IsNullOrEmpty(this.PublisherName))
            {
                Log.Developer1.Warning("Can not start Health Monitoring; no publisher name provided.");
                return;
            }

            this.HealthMonitor?.StartMonitor(this.PublisherName);
        }

        /// <summary>
        /// Stops <see cref="Rendario.Infra.InspectableData.HealthMonitor.LoopMonitor"/>.
        /// </summary>
        public void StopHealthMonitoring()
        {
            this.HealthMonitor?.StopMonitor();
        }
    }

    /// <summary>
    /// This class is used to add parameters to be published to the Health Monitoring daemon.
    /// Only 3 variable types are supported: bool, long and double.
    /// For each variable to be published, a corresponding healthMonitoringParameter has to be provided 
    /// in the BrickBox Registry under the header:
    /// HKLM\SOFTWARE\Rendario\BrickBox\Configurations\##App_Name##\Logging\##App_Name##\Components\##Category##\##Param1##\##Param2##\...\##ParamN## 
    /// ##ParamN## requires a value for the 'ID' registry key. 
    /// 'ID' needs to be a unique number between 10000 and 62000 (used for sending UDP packets to the HealthMonitoring daemon)
    /// ##ParamN## the parameter key with which the parameter value is registered in the EPS (field: 'key').
    /// ##Category## is optional and can be used to create custom spreadsheets based on categorized parameters.
    /// A corresponding grid column has to be added in the HealthMonitor.xml file for each parameter that needs to be published
    /// by Health Monitoring.
    /// </summary>
    public sealed class HealthMonitoringParameters : DisposableObjectBase, IHealthMonitoringParameters
    {
        /// <summary>
        /// Gets or sets the publisher name.
        /// </summary>
        private string PublisherName { get; }

        /// <summary>
        /// Gets or sets the registry key where parameters are defined for HealthMonitoring.
        /// </summary>
        private string RegistryKey => $@"SOFTWARE\Rendario\BrickBox\Configurations\{this.PublisherName}\Logging\Health Monitoring\Components\{this.PublisherName}";

        /// <summary>
        /// List of registry based parameters which can be set.
        /// </summary>
        private System.Collections.Generic.List<string> RegistryParameterList { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Dictionary for boolean parameters which will be reported to the Health Monitoring daemon.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, InspectableParameterBool> BoolParameters { get; } =
            new System.Collections.Generic.Dictionary<string, InspectableParameterBool>();

        /// <summary>
        /// Dictionary for double parameters which will be reported to the Health Monitoring daemon.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, InspectableParameterDouble> DoubleParameters { get; } =
            new System.Collections.Generic.Dictionary<string, InspectableParameterDouble>();

        /// <summary>
        /// Dictionary for long parameters which will be reported to the Health Monitoring daemon.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, InspectableParameterLong> LongParameters { get; } =
            new System.Collections.Generic.Dictionary<string, InspectableParameterLong>();

        /// <summary>
        /// Initializes an instance of <see cref="HealthMonitoringParameters"/>.
        /// </summary>
        /// <param name="disposeStack">Dispose stack.</param>
        /// <param name="publisherName">Name of the publishing daemon as configured in BrickBox Registry.</param>
        public HealthMonitoringParameters(IDisposeStack disposeStack, string publisherName) : base(disposeStack)
        {
            this.PublisherName = publisherName;
        }

        /// <summary>
        /// Frees all non-managed resources.
        /// </summary>
        /// <param name="disposing">Determines if this method is called
        ///             from dispose or from the destructor.</param>
        protected override void Dispose(bool disposing)
        {
            // A repeated Dispose returns early, so the clearing runs only once.
            if (this.IsDisposed)
            {
                return;
            }

            // Only managed dictionaries are cleared, and only on an explicit Dispose.
            if (disposing)
            {
                this.RegistryParameterList.Clear();
                this.BoolParameters.Clear();
                this.DoubleParameters.Clear();
                this.LongParameters.Clear();
            }

            // call base class to make sure everything is disposed
            base.Dispose(disposing);
        }

        /// <summary>
        /// Set a boolean parameter.
        /// </summary>
        /// <param name="key">Key with which value is registered in the BrickBox Registry.</param>
        /// <param name="value">Boolean value.</param>
        public void SetBoolParameter(string key, bool value)
        {
            // Every setter validates the key first, so an undefined key throws before any
            // parameter object is created.
            this.CheckRegistryForParameter(key);

            if (this.BoolParameters.ContainsKey(key))
            {
                this.BoolParameters[key].Value = value;
            }
            else
            {
                // The first set creates the inspectable parameter; later sets only update its
                // Value.
                this.BoolParameters.Add(key, new InspectableParameterBool(this.PublisherName, key, value));
            }
        }

        /// <summary>
        /// Set a double parameter.
        /// </summary>
        /// <param name="key">Key with which value is registered in the BrickBox Registry.</param>
        /// <param name="value">Double value.</param>
        public void SetDoubleParameter(string key, double value)
        {
            this.CheckRegistryForParameter(key);

            if (this.DoubleParameters.ContainsKey(key))
            {
                this.DoubleParameters[key].Value = value;
            }
            else
            {
                this.DoubleParameters.Add(key, new InspectableParameterDouble(this.PublisherName, key, value));
            }
        }

        /// <summary>
        /// Set a long parameter.
        /// </summary>
        /// <param name="key">Key with which value is registered in the BrickBox Registry.</param>
        /// <param name="value">Long value.</param>
        public void SetLongParameter(string key, int value)
        {
            this.CheckRegistryForParameter(key);

            if (this.LongParameters.ContainsKey(key))
            {
                this.LongParameters[key].Value = value;
            }
            else
            {
                // The int value is passed to a long parameter.
                this.LongParameters.Add(key, new InspectableParameterLong(this.PublisherName, key, value));
            }
        }

        /// <summary>
        /// Check if the registry for HealthMonitoring contains a health monitoring parameter definition for the
        /// given publisher.
        /// </summary>
        /// <param name="key">Parameter definition to check for.</param>
        public void CheckRegistryForParameter(string key)
        {
            // load list from registry
            if (this.RegistryParameterList.Count == 0)
            {
                // The registry is read only while the list is empty, so keys added to the registry
                // later are not seen.
                this.CreateParameterListFromRegistry();
            }

            // check if the parameter definition exists. If not, throw exception.
            if (!this.RegistryParameterList.Contains(key))
            {
                throw new HealthMonitoringException(
                                $"Parameter '{key}' does not have a registry definition for publisher '{this.PublisherName}'.");
            }
        }

        /// <summary>
        /// Parse the registry for HealthMonitoring and create a list of parameters.
        /// </summary>
        private void CreateParameterListFromRegistry()
        {
            // The list is cleared before the read, so reading again cannot add duplicates.
            this.RegistryParameterList.Clear();

            // A missing key returns null. AddParameterName then adds nothing, and the empty-list
            // check below throws.
            using (Microsoft.Win32.RegistryKey parameterKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(this.RegistryKey))
            {
                this.AddParameterName(parameterKey);
            }

            // If no parameter is defined, the list stays empty and the next check reads the
            // registry again.
            if (this.RegistryParameterList.Count == 0)
            {
                throw new HealthMonitoringException(
                    $"Publisher '{this.PublisherName}' does not have any parameters defined in the registry.");
            }
        }

        /// <summary>
        /// Recursive method to check of a parameter name needs to be added to the list of the parameter registry.
        /// If not, means that this parameter has child keys.
        /// </summary>
        /// <param name="key">Parameter name to search for.</param>
        private void AddParameterName(Microsoft.Win32.RegistryKey key)
        {
            if (key == null)
            {
                return;
            }

            string[] subkeys = key.GetSubKeyNames();
            // Only leaf keys can be parameters, and only when their Type value is exactly
            // "Parameter".
            if (subkeys.Length == 0)
            {
                // if no subkeys, check if the Type value is valid and add to the list.
                if ((string)key.GetValue("Type") == "Parameter")
                {
                    // Only the last part of the key path is stored, so leaves with the same name
                    // under different categories share one entry.
                    this.RegistryParameterList.Add(System.IO.Path.GetFileName(key.Name));
                }
            }
            else
            {
                foreach (string subkey in subkeys)
                {
                    // Each subkey is opened and searched recursively; the subkey handles opened
                    // here are not disposed.
                    Microsoft.Win32.RegistryKey sk = key.OpenSubKey(subkey);
                    this.AddParameterName(sk);
                }
            }
        }
    }
}
