// Stand-in for the measure engine service, which drives the instrument: no device here. It
// initializes (a new experiment in the store), measures blanks and samples (stored under the name
// the screen sends, for the app type the screen is on), and raises the instrument's own events
// when its owner asks: arm down, connection changes, a failure with a reason code, a user
// interaction.
using System;
using System.Collections.Generic;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Events;

namespace Stubs.Engines
{
    public class MeasureEngine : EngineBase, IMeasureEngineClient
    {
        private readonly Dictionary<string, string> _failures = new Dictionary<string, string>();

        public MeasureEngine(IEventAggregator eventAggregator, MeasurementStore store)
            : base(eventAggregator, store)
        {
            ConnectionState.Current = new ConnectionState(true, true);
        }

        public void StartInstrumentInitCommand()
        {
            var reason = TakeFailure("init");
            var experimentId = reason == null ? Store.CreateExperiment($"Experiment {DateTime.Now:yyyy-MM-dd HH:mm:ss}").Id : Guid.NewGuid();
            Answer<IInstrumentInitProgressEvent>(new ProgressEvent { Progress = Progress(experimentId, reason) });
        }

        public bool MeasureBlank(Guid experimentId, string sampleName)
        {
            return Measure<IBlankMeasurementProgressEvent>("blank", experimentId, sampleName);
        }

        public bool MeasureSample(Guid experimentId, string sampleName)
        {
            return Measure<ISampleMeasurementProgressEvent>("sample", experimentId, sampleName);
        }

        /// <summary>
        /// Makes the next init, blank or sample fail with the reason code.
        /// </summary>
        public void FailNext(string step, string reasonCode)
        {
            lock (_failures)
            {
                _failures[step] = reasonCode;
            }
        }

        public void ArmDown()
        {
            Answer<IInstrumentArmStatusChangedEvent>(new ArmStatusEvent { InstrumentArmStatus = InstrumentArmStatus.Down });
        }

        public void SetConnection(bool isInstrumentConnected, bool isMeasureServerConnected)
        {
            ConnectionState.Current = new ConnectionState(isInstrumentConnected, isMeasureServerConnected);
            Answer<IConnectionStateChanged>(new ConnectionEvent { NewState = ConnectionState.Current });
        }

        public void AskUser(InteractionType interactionType)
        {
            Answer<IWorkflowUserInteractionEvent>(new InteractionEvent { WorkflowUserInteraction = new WorkflowUserInteraction { InteractionType = interactionType } });
        }

        /// <summary>
        /// Takes the measurement unless the instrument is not connected.
        /// </summary>
        private bool Measure<TEvent>(string step, Guid experimentId, string sampleName)
        {
            if (!ConnectionState.Current.IsInstrumentConnected)
            {
                return false;
            }

            var reason = TakeFailure(step);
            var measurement = reason == null ? Store.AddMeasurement(experimentId, sampleName, step == "blank" ? "Blank" : "Sample", GlobalSettings.CurrentApplicationType) : null;
            object payload = new ProgressEvent { Progress = Progress(experimentId, reason), Measurement = measurement };
            Answer((TEvent)payload);
            return true;
        }

        private static WorkflowProgress Progress(Guid experimentId, string reasonForFailure)
        {
            return new WorkflowProgress
            {
                State = reasonForFailure == null ? WorkflowState.Completed : WorkflowState.Failed,
                InputArgs = { ["experimentid"] = experimentId.ToString() },
                ReasonForFailure = reasonForFailure
            };
        }

        private string TakeFailure(string step)
        {
            lock (_failures)
            {
                if (_failures.TryGetValue(step, out var reason))
                {
                    _failures.Remove(step);
                }

                return reason;
            }
        }
    }
}
