// Stand-in for the database behind the engine services: one in-memory store of experiments and
// their measurements, shared by the measure, data and signature engine stand-ins. It hands out
// copies, as a database does, so what a screen changes stays on the screen until an engine
// stores it.
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Stubs.Engines
{
    public class MeasurementStore
    {
        private readonly object _lock = new object();
        private readonly List<Experiment> _experiments = new List<Experiment>();
        private readonly Dictionary<Guid, List<MeasurementTO>> _measurements = new Dictionary<Guid, List<MeasurementTO>>();

        public List<Experiment> Experiments
        {
            get
            {
                lock (_lock)
                {
                    return _experiments.Select(Copy).ToList();
                }
            }
        }

        public void AddExperiment(Experiment experiment, IEnumerable<MeasurementTO> measurements)
        {
            lock (_lock)
            {
                _experiments.Add(Copy(experiment));
                _measurements[experiment.Id] = measurements.Select(Copy).ToList();
            }
        }

        /// <summary>
        /// Stores a new measurement of the experiment and gives a copy of it.
        /// </summary>
        public MeasurementTO AddMeasurement(Guid experimentId, string sampleName, string measurementType, string appType)
        {
            var measurement = new MeasurementTO { Id = Guid.NewGuid(), DateTime = DateTime.Now, SampleName = sampleName, MeasurementType = measurementType, AppTypeSearchable = appType };
            lock (_lock)
            {
                _measurements[experimentId].Add(measurement);
            }

            return Copy(measurement);
        }

        /// <summary>
        /// The experiment's measurements, or null for an unknown experiment.
        /// </summary>
        public List<MeasurementTO> GetMeasurements(Guid experimentId)
        {
            lock (_lock)
            {
                return _measurements.TryGetValue(experimentId, out var list) ? list.Select(Copy).ToList() : null;
            }
        }

        public int RemoveMeasurements(Guid experimentId, Func<MeasurementTO, bool> match)
        {
            lock (_lock)
            {
                return _measurements.TryGetValue(experimentId, out var list) ? list.RemoveAll(m => match(m)) : 0;
            }
        }

        /// <summary>
        /// Renames a measurement; gives its old name, or null when there is no such measurement.
        /// </summary>
        public string RenameMeasurement(Guid measurementId, string sampleName)
        {
            lock (_lock)
            {
                var measurement = _measurements.Values.SelectMany(l => l).FirstOrDefault(m => m.Id == measurementId);
                var oldName = measurement?.SampleName;
                if (measurement != null)
                {
                    measurement.SampleName = sampleName;
                }

                return oldName;
            }
        }

        /// <summary>
        /// Stores the experiment's name, tags, times and count; gives its old name, or null when there
        /// is no such experiment. Without tags the stored ones stay.
        /// </summary>
        public string UpdateExperiment(Experiment experiment)
        {
            lock (_lock)
            {
                var stored = _experiments.FirstOrDefault(e => e.Id == experiment.Id);
                var oldName = stored?.Name;
                if (stored != null)
                {
                    stored.Name = experiment.Name;
                    stored.Tags = experiment.Tags?.ToList() ?? stored.Tags;
                    stored.MeasurementCount = experiment.MeasurementCount;
                    stored.FirstMeasurementTime = experiment.FirstMeasurementTime;
                    stored.LastMeasurementTime = experiment.LastMeasurementTime;
                }

                return oldName;
            }
        }

        /// <summary>
        /// Creates a new, empty experiment.
        /// </summary>
        public Experiment CreateExperiment(string name)
        {
            var experiment = new Experiment { Id = Guid.NewGuid(), Name = name };
            AddExperiment(experiment, new MeasurementTO[0]);
            return experiment;
        }

        public Experiment FindExperiment(Guid experimentId) => Experiments.FirstOrDefault(e => e.Id == experimentId);

        /// <summary>
        /// What the experiment's stored measurements are now; it changes whenever one of them does.
        /// </summary>
        public string Fingerprint(Guid experimentId)
        {
            var measurements = GetMeasurements(experimentId) ?? new List<MeasurementTO>();
            return string.Join("\n", measurements.Select(m => $"{m.Id}|{m.MeasurementType}|{m.SampleName}|{m.DateTime.Ticks}"));
        }

        private static Experiment Copy(Experiment e) => new Experiment { Id = e.Id, Name = e.Name, Tags = e.Tags?.ToList(), MeasurementCount = e.MeasurementCount, FirstMeasurementTime = e.FirstMeasurementTime, LastMeasurementTime = e.LastMeasurementTime };

        private static MeasurementTO Copy(MeasurementTO m) => new MeasurementTO { Id = m.Id, DateTime = m.DateTime, SampleName = m.SampleName, MeasurementType = m.MeasurementType, AppTypeSearchable = m.AppTypeSearchable, ExperimentName = m.ExperimentName };
    }
}
