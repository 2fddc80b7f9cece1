using System;
using System.Collections.Generic;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;

namespace Pegasus.Client.Core.Messaging
{
    /// <summary>
    /// Commands to the measure engine, which drives the instrument. It answers on the event
    /// aggregator with the progress events below.
    /// </summary>
    public interface IMeasureEngineClient
    {
        void StartInstrumentInitCommand();

        /// <summary>
        /// Starts a blank measurement; false when the engine does not take it.
        /// </summary>
        bool MeasureBlank(Guid experimentId, string sampleName);

        /// <summary>
        /// Starts a sample measurement; false when the engine does not take it.
        /// </summary>
        bool MeasureSample(Guid experimentId, string sampleName);
    }

    /// <summary>
    /// Commands to the data engine, which stores experiments and measurements. Each answers with
    /// its event.
    /// </summary>
    public interface IDataEngineClient
    {
        void QueryMeasurement(string experimentId);

        void DeleteSamples(List<Guid> measurementIds, Guid experimentId);

        void DeleteBlank(Guid experimentId);

        void UpdateSampleName(Guid measurementId, string sampleName);

        void UpdateExperimentName(Guid experimentId, string experimentName);

        void UpdateExperimentNameAndTags(Experiment experiment);
    }

    /// <summary>
    /// Commands to the signature engine, which keeps the electronic signatures of experiments.
    /// </summary>
    public interface ISignatureEngineClient
    {
        void SignExperiment(Guid experimentId, string user, string reason);

        void VerifyExperiment(Guid experimentId);
    }

    public interface IInstrumentInitProgressEvent
    {
        WorkflowProgress Progress { get; }
    }

    public interface IBlankMeasurementProgressEvent
    {
        WorkflowProgress Progress { get; }

        MeasurementTO Measurement { get; }
    }

    public interface ISampleMeasurementProgressEvent
    {
        WorkflowProgress Progress { get; }

        Dictionary<string, object> QuantResults { get; }

        MeasurementTO Measurement { get; }
    }

    public interface IInstrumentArmStatusChangedEvent
    {
        InstrumentArmStatus InstrumentArmStatus { get; }
    }

    public interface IConnectionStateChanged
    {
        ConnectionState NewState { get; }
    }

    public interface ISampleDeleteEvent
    {
        bool IsDone { get; }
    }

    public interface IBlankDeleteEvent
    {
        bool IsDone { get; }
    }

    public interface ISampleNameUpdateEvent
    {
        bool IsDone { get; }

        string OldName { get; }

        string NewName { get; }
    }

    public interface IExperimentNameUpdateEvent
    {
        bool IsDone { get; }

        string OldName { get; }

        string NewName { get; }
    }

    public interface IExperimentNameTagsUpdateEvent
    {
    }

    public interface IExperimentSignedEvent
    {
        bool IsSucceeded { get; }

        string Reason { get; }
    }

    public interface IExperimentExportEvent
    {
        bool IsSucceeded { get; }

        string Reason { get; }
    }

    public interface IExperimentVerifiedEvent
    {
        bool IsSucceeded { get; }

        ElectronicSignature ElectronicSignature { get; }
    }

    /// <summary>
    /// The signatures of an experiment, oldest first.
    /// </summary>
    public class ElectronicSignature
    {
        public List<Signature> Signatures { get; set; } = new List<Signature>();

        public Signature LastSignature { get; set; }
    }

    public class Signature
    {
        public string User { get; set; }

        public string Reason { get; set; }

        public DateTime SignAt { get; set; }

        /// <summary>
        /// True while the experiment's measurements are as they were when it was signed.
        /// </summary>
        public bool IsValid { get; set; }
    }
}
