/*
 * Declares what a processor must add for live measuring: blank and sample measurement with their
 * checks and send commands, ending an experiment, and opening the cuvette, setup and load dialogs.
 */
using Pegasus.Client.Core.ViewObjects;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Modules.AppBase
{
    public interface IAppMeasureProcessor : IAppProcessor
    {
        bool CanMeasureBlankExecute();
        void MeasureBlank();
        bool SendBlankMeasureCommand();
        bool CanMeasureSampleExecute();
        void MeasureSample();
        bool SendSampleMeasureCommand();
        bool CanEndExperiment();
        void EndExperiment();
        void OpenCuvetteSettings();
        void ShowSetupDialog();
        void ShowLoadDialog();
        DialogParameters CreateParametersForEndExperiment();
    }
}
