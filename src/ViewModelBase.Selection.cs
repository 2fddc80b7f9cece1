using System.Collections;
using System.Linq;

namespace Pegasus.Client.Modules.AppBase
{
    public abstract partial class ViewModelBase<T>
    {
        #region Methods

        /// <summary>
        /// Takes the rows selected in the grid, redraws the plot for them and tells the listeners.
        /// </summary>
        private void SpectralDataSelectionChanged(IList selectedItems)
        {
            lock (_lockObj)
            {
                SelectedSpectralDataList.Clear();
                foreach (var item in selectedItems.OfType<T>())
                {
                    SelectedSpectralDataList.Add(item);
                }
            }

            UpdatePlotViewsOnSelectionChanged();
            OnSelectionChanged?.Invoke();
            DeleteSampleCommand?.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
