// Stand-in for the data engine service, a server with a database: it queries and changes the
// in-memory store and answers each call with its event.
using System;
using System.Collections.Generic;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Prism.Events;

namespace Stubs.Engines
{
    public class DataEngine : EngineBase, IDataEngineClient
    {
        public DataEngine(IEventAggregator eventAggregator, MeasurementStore store)
            : base(eventAggregator, store)
        {
        }

        public void QueryMeasurement(string experimentId)
        {
            var measurements = Guid.TryParse(experimentId, out var id) ? Store.GetMeasurements(id) : null;
            foreach (var measurement in measurements ?? new List<MeasurementTO>())
            {
                measurement.ExperimentName = Store.FindExperiment(id).Name;
            }

            Answer<IMeasurementQueryEvent>(new QueryEvent { IsSucceeded = measurements != null, MeasurementResults = measurements ?? new List<MeasurementTO>() });
        }

        public void DeleteSamples(List<Guid> measurementIds, Guid experimentId)
        {
            var removed = Store.RemoveMeasurements(experimentId, m => measurementIds.Contains(m.Id));
            Answer<ISampleDeleteEvent>(new UpdateEvent { IsDone = removed > 0 });
        }

        public void DeleteBlank(Guid experimentId)
        {
            var removed = Store.RemoveMeasurements(experimentId, m => m.MeasurementType == "Blank");
            Answer<IBlankDeleteEvent>(new UpdateEvent { IsDone = removed > 0 });
        }

        public void UpdateSampleName(Guid measurementId, string sampleName)
        {
            var oldName = Store.RenameMeasurement(measurementId, sampleName);
            Answer<ISampleNameUpdateEvent>(new UpdateEvent { IsDone = oldName != null, OldName = oldName, NewName = sampleName });
        }

        public void UpdateExperimentName(Guid experimentId, string experimentName)
        {
            var experiment = Store.FindExperiment(experimentId);
            var oldName = experiment?.Name;
            if (experiment != null)
            {
                experiment.Name = experimentName;
                Store.UpdateExperiment(experiment);
            }

            Answer<IExperimentNameUpdateEvent>(new UpdateEvent { IsDone = oldName != null, OldName = oldName, NewName = experimentName });
        }

        public void UpdateExperimentNameAndTags(Experiment experiment)
        {
            var oldName = Store.UpdateExperiment(experiment);
            Answer<IExperimentNameTagsUpdateEvent>(new UpdateEvent { IsDone = oldName != null, OldName = oldName, NewName = experiment.Name });
        }
    }
}
