using System.Collections.Generic;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Client.Core.CommonUI.Report
{
    /// <summary>
    /// The report of an app type; the host registers one in the service locator under the app
    /// type's name.
    /// </summary>
    public interface IReportTemplate
    {
        void ViewReportTemplate(List<MeasurementTO> measurements);
    }
}
