/*
 * Declares what a processor must add to review stored measurements: tag management, history query
 * handling, signing and verifying.
 */
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Client.Core.ViewObjects;

namespace Pegasus.Client.Modules.AppBase
{
    public interface IAppHistoryProcessor : IAppProcessor
    {
        void ManageTags();
        bool CanManageTags();
        void HandleHistoryQueryEvent(IMeasurementQueryEvent measurementQueryEvent);
        void Sign();
        void Verify();
    }
}
