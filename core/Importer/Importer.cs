using System.Collections.Generic;
using System.Linq;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

// Stored measurements of the older form recorded no measurement type: a blank was told from a
// sample by its name only. The current form types each one, "Blank" or "Sample", which the
// screens filter on. The rule: a list is converted when every measurement has a type; converting
// gives each untyped measurement "Blank" when its name is the blank name, else "Sample".
namespace EvbeRenOne.Client.Core.Domain.Importer
{
    public static class Validater
    {
        public static bool IsConvertedMeasurement(List<MeasurementTO> measurements)
        {
            return measurements.All(m => !string.IsNullOrEmpty(m.MeasurementType));
        }
    }

    public class DataViewerImporter
    {
        private readonly IDataEngineClient _dataEngineClient;

        public DataViewerImporter(IDataEngineClient dataEngineClient)
        {
            _dataEngineClient = dataEngineClient;
        }

        /// <summary>
        /// Gives the measurements in the current form, in the same order.
        /// </summary>
        public List<MeasurementTO> ConvertMeasurements(List<MeasurementTO> measurements)
        {
            foreach (var measurement in measurements.Where(m => string.IsNullOrEmpty(m.MeasurementType)))
            {
                measurement.MeasurementType = measurement.SampleName == Strings.strBlank ? "Blank" : "Sample";
            }

            return measurements.ToList();
        }
    }
}
