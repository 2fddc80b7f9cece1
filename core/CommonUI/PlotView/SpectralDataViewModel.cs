using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OxyPlot;
using OxyPlot.Series;
using Pegasus.Client.Core.ViewObjects;
using Prism.Commands;
using Prism.Mvvm;

namespace Pegasus.Client.Core.CommonUI.PlotView
{
    /// <summary>
    /// The plot of a screen, whatever its data type.
    /// </summary>
    public class SpectralView : BindableBase
    {
        private bool _isVisible = true;
        private List<Guid> _selectedSpectralRowIds = new List<Guid>();

        /// <summary>
        /// Run when the user picks a series in the plot.
        /// </summary>
        public DelegateCommand<Series> SeriesSelectedCommand { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        /// <summary>
        /// The rows the plot shows; empty shows them all.
        /// </summary>
        public List<Guid> SelectedSpectralRowIds
        {
            get => _selectedSpectralRowIds;
            set => SetProperty(ref _selectedSpectralRowIds, value ?? new List<Guid>());
        }
    }

    /// <summary>
    /// The plot of a screen's rows: one series a row, its Tag the row's Id and its title the
    /// sample name. When rows are selected only their series are shown.
    /// </summary>
    public class SpectralDataViewModel<T> : SpectralView where T : SpectralDataInfo
    {
        private bool _isHistoryOrDiagnosticMode;
        private bool _isOverlayMode;

        public SpectralDataViewModel()
        {
            SpectralDataList.CollectionChanged += (sender, args) => PopulateSeries();
        }

        public PlotModel PlotModel { get; } = new PlotModel();

        public ObservableCollection<T> SpectralDataList { get; } = new ObservableCollection<T>();

        public bool IsHistoryOrDiagnosticMode
        {
            get => _isHistoryOrDiagnosticMode;
            set => SetProperty(ref _isHistoryOrDiagnosticMode, value);
        }

        /// <summary>
        /// When on, a new sample is drawn over the rows already shown.
        /// </summary>
        public bool IsOverlayMode
        {
            get => _isOverlayMode;
            set => SetProperty(ref _isOverlayMode, value);
        }

        /// <summary>
        /// Rebuilds the series from the rows and the selection.
        /// </summary>
        public void PopulateSeries()
        {
            PlotModel.Series.Clear();
            foreach (var row in SpectralDataList.ToList())
            {
                PlotModel.Series.Add(new LineSeries
                {
                    Title = row.SampleName,
                    Tag = row.Id,
                    IsVisible = SelectedSpectralRowIds.Count == 0 || SelectedSpectralRowIds.Contains(row.Id)
                });
            }

            PlotModel.InvalidatePlot(true);
        }

        public void UpdateLegend(T spectralData, string sampleName)
        {
            foreach (var series in PlotModel.Series.Where(s => Equals(s.Tag, spectralData.Id)))
            {
                series.Title = sampleName;
            }

            PlotModel.InvalidatePlot(false);
        }

        public void ClearPlotView()
        {
            PlotModel.Series.Clear();
            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Empties the rows, the selection and the plot.
        /// </summary>
        public void ResetAll()
        {
            SelectedSpectralRowIds.Clear();
            SpectralDataList.Clear();
            ClearPlotView();
        }
    }
}
