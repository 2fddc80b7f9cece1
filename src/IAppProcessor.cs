/*
 * Defines the contract every application processor meets; the view model base hands its shared
 * commands to it: print, export, delete, renaming, going back and the navigation callbacks.
 * SetupViewModel binds a processor to the view model it serves, and the navigation methods let the
 * processor follow the page's navigation. The event methods come in a subscribe and unsubscribe
 * pair.
 */
using System.Collections.Generic;
using Prism.Regions;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Client.Modules.AppBase
{
    public interface IAppProcessor
    {
        List<MeasurementTO> MeasurementTOs { get; }

        void SetupViewModel<T>(ViewModelBase<T> viewModel) where T : SpectralDataInfo;

        void SubscribeEvents();

        void UnsubscribeEvents();

        bool CanPrintData();
        void PrintData();

        bool CanExportData();
        void ExportData();

        bool CanDeleteSample();
        void DeleteSamples();

        void UpdateSampleName(string sampleName);

        void GoBack();

        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);

        void UpdateExperimentName(string experimentName);
    }
}
