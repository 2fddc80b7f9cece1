using System;
using System.Collections.Generic;

namespace Pegasus.Client.Core.ViewObjects
{
    /// <summary>
    /// One row of a screen's data grid: a blank or a sample measurement.
    /// </summary>
    public class SpectralDataInfo
    {
        public Guid Id { get; set; }

        public bool IsSample { get; set; }

        public string SampleName { get; set; }

        public DateTime MeasurementTime { get; set; }
    }

    public class ColorimetricsSpectralData : SpectralDataInfo
    {
        public bool IsStandard { get; set; }

        /// <summary>
        /// The standard's position on the axes of the standard curve.
        /// </summary>
        public int StandardIndex { get; set; }
    }

    public class CustomSpectralData : SpectralDataInfo
    {
        public bool IsStandard { get; set; }

        public int StandardIndex { get; set; }
    }

    /// <summary>
    /// A wavelength entry of a setup: TbValue is the wavelength typed in, Hz the value it stands for.
    /// </summary>
    public class WavelengthContainer
    {
        public double? Hz { get; set; }

        public double? TbValue { get; set; }
    }

    public class Experiment
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<string> Tags { get; set; } = new List<string>();

        public int MeasurementCount { get; set; }

        public DateTime FirstMeasurementTime { get; set; }

        public DateTime LastMeasurementTime { get; set; }
    }

    /// <summary>
    /// What the export dialog shows of an experiment.
    /// </summary>
    public class ExperimentDetails
    {
        public string ApplicationMajorType { get; set; }

        public string ApplicationType { get; set; }

        public Guid ExperimentId { get; set; }

        public string ExperimentName { get; set; }

        public DateTime FirstMeasurementTime { get; set; }

        public DateTime LastMeasurementTime { get; set; }

        public int MeasurementCount { get; set; }
    }
}
