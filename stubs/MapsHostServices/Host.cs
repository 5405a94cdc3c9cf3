// Stand-in for the Maps host's service locator, its licence service and its data import: the licence service
// answers unlicensed for every option (no key, no trial); only a test's own call to SetActivated changes an option.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.EventAggregatorTypes;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels.Messaging;

namespace Maps.Host.Services
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly List<object> services = new List<object>();

        public ServiceLocator Add(object service)
        {
            services.Add(service);
            return this;
        }

        public object GetService(Type type) => services.FirstOrDefault(type.IsInstanceOfType);

        public T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

        public IEnumerable<T> GetServices<T>() where T : class => services.OfType<T>().ToList();
    }

    public class LicenseOption : ILicenseOption
    {
        public LicenseOption(LicenseOptionName name, bool isActivated)
        {
            Name = name;
            IsActivated = isActivated;
        }

        public LicenseOptionName Name { get; }
        public bool IsActivated { get; }
    }

    /// <summary>No licence is registered: every option is off, no trial can start, no project can be created.</summary>
    public class LicenseService : ILicenseService
    {
        private readonly HashSet<LicenseOptionName> activatedByTest = new HashSet<LicenseOptionName>();

        /// <summary>For tests only: no run of the program calls this.</summary>
        public void SetActivated(LicenseOptionName option, bool activated)
        {
            if (activated) activatedByTest.Add(option); else activatedByTest.Remove(option);
        }

        public bool IsRegistered => false;
        public bool IsValid => false;
        public string NotValidErrorMessage => "No licence is registered";
        public bool IsTrialLicense => false;
        public bool IsInternalLicenseAvailable => false;
        public bool IsExpired => false;
        public bool IsInternal => false;
        public DateTime ExpiryDate => DateTime.MinValue;
        public string LicenseInfoDescription => "Unlicensed";
        public void StartTrialLicense() { }
        public bool CanStartTrialLicense() => false;

        public IReadOnlyList<ILicenseOption> GetLicenseOptions() =>
            Enum.GetValues(typeof(LicenseOptionName)).Cast<LicenseOptionName>().Select(GetLicense).ToList();

        public ILicenseOption GetLicense(LicenseOptionName option) => new LicenseOption(option, activatedByTest.Contains(option));
        public bool CanCreateProjects => false;
    }

    /// <summary>The host's data import, run when a plug-in publishes a TfsDataImportPrompt: it prompts for a file and
    /// adds it as an image layer, then tells the prompt which layers it imported.</summary>
    public class DataImportHandler : IHandle<TfsDataImportPrompt>
    {
        private readonly IDialogService dialogService;
        private readonly LayersManagerService layersManagerService;

        public DataImportHandler(IDialogService dialogService, LayersManagerService layersManagerService)
        {
            this.dialogService = dialogService;
            this.layersManagerService = layersManagerService;
        }

        public void Handle(TfsDataImportPrompt message)
        {
            var prompt = dialogService.PromptForOpenFile(null, "Import data", string.Empty, "All files (*.*)|*.*", null);
            var imported = new List<ILayer>();
            if (prompt.Result == MessageDialog.Result.Ok)
            {
                imported.Add(layersManagerService.AddImageLayer(Path.GetFileNameWithoutExtension(prompt.SelectedFilename), prompt.SelectedFilename));
            }

            message.OnFinished(imported);
        }
    }
}
