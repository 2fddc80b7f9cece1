// Stand-in payloads of the engine services' events: what the measure, data and signature engines
// publish on the event aggregator. Each class carries the members of the event contracts it
// stands for.
using System.Collections.Generic;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Client.Core.Messaging;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;

namespace Stubs.Engines
{
    public class ProgressEvent : IInstrumentInitProgressEvent, IBlankMeasurementProgressEvent, ISampleMeasurementProgressEvent
    {
        public WorkflowProgress Progress { get; set; }

        public MeasurementTO Measurement { get; set; }

        public Dictionary<string, object> QuantResults { get; set; } = new Dictionary<string, object>();
    }

    public class ArmStatusEvent : IInstrumentArmStatusChangedEvent
    {
        public InstrumentArmStatus InstrumentArmStatus { get; set; }
    }

    public class ConnectionEvent : IConnectionStateChanged
    {
        public ConnectionState NewState { get; set; }
    }

    public class InteractionEvent : IWorkflowUserInteractionEvent
    {
        public WorkflowUserInteraction WorkflowUserInteraction { get; set; }
    }

    public class QueryEvent : IMeasurementQueryEvent
    {
        public bool IsSucceeded { get; set; }

        public IEnumerable<MeasurementTO> MeasurementResults { get; set; }
    }

    /// <summary>
    /// The answer to a change of stored data: done or not, with the old and new names of a rename.
    /// </summary>
    public class UpdateEvent : ISampleDeleteEvent, IBlankDeleteEvent, ISampleNameUpdateEvent, IExperimentNameUpdateEvent, IExperimentNameTagsUpdateEvent
    {
        public bool IsDone { get; set; }

        public string OldName { get; set; }

        public string NewName { get; set; }
    }

    public class SignEvent : IExperimentSignedEvent, IExperimentExportEvent
    {
        public bool IsSucceeded { get; set; }

        public string Reason { get; set; }
    }

    public class VerifiedEvent : IExperimentVerifiedEvent
    {
        public bool IsSucceeded { get; set; }

        public ElectronicSignature ElectronicSignature { get; set; }
    }
}
