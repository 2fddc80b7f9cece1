using System;
using System.Collections.Generic;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;

namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    /// <summary>
    /// A stored measurement as the engines hand it over.
    /// </summary>
    public class MeasurementTO
    {
        public Guid Id { get; set; }

        public DateTime DateTime { get; set; }

        public string SampleName { get; set; }

        /// <summary>
        /// "Blank" for a blank, "Sample" for a sample.
        /// </summary>
        public string MeasurementType { get; set; }

        /// <summary>
        /// The app type that measured it; it names the report template.
        /// </summary>
        public string AppTypeSearchable { get; set; }

        public string ExperimentName { get; set; }
    }
}

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface IMeasurementQueryEvent
    {
        bool IsSucceeded { get; }

        IEnumerable<MeasurementTO> MeasurementResults { get; }
    }
}

namespace Pegasus.Common.Contracts.MeasureEngine
{
    /// <summary>
    /// What is connected now; the measure engine replaces Current when a connection changes.
    /// </summary>
    public class ConnectionState
    {
        public ConnectionState(bool isInstrumentConnected, bool isMeasureServerConnected)
        {
            IsInstrumentConnected = isInstrumentConnected;
            IsMeasureServerConnected = isMeasureServerConnected;
        }

        public static ConnectionState Current { get; set; } = new ConnectionState(false, false);

        public bool IsInstrumentConnected { get; }

        public bool IsMeasureServerConnected { get; }
    }

    /// <summary>
    /// The states of a workflow: progress states, then Completed, then the failed ends. Callers
    /// test "state >= Completed" for a finished workflow, so the order matters.
    /// </summary>
    public enum WorkflowState
    {
        Started,
        Running,
        Completed,
        Failed,
        Cancelled
    }

    public class WorkflowProgress
    {
        public WorkflowState State { get; set; }

        public Dictionary<string, string> InputArgs { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> Results { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The error code of a failed workflow.
        /// </summary>
        public string ReasonForFailure { get; set; }
    }

    public enum InstrumentArmStatus
    {
        Up,
        Down
    }

    /// <summary>
    /// What a workflow asks of the user: LowerArm while it needs the arm down, ArmLowered once it is.
    /// </summary>
    public enum InteractionType
    {
        ArmLowered,
        LowerArm
    }
}

namespace NanoDropQC.Common.Contracts.InstrumentEngine
{
    public class WorkflowUserInteraction
    {
        public InteractionType InteractionType { get; set; }
    }

    public interface IWorkflowUserInteractionEvent
    {
        WorkflowUserInteraction WorkflowUserInteraction { get; }
    }
}
