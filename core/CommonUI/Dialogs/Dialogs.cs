/*
 * Wraps WPF's MessageBox behind the client's own result enum, and gives the Prism dialog service
 * one extension method per client dialog. Each method opens its dialog by its registered name,
 * with a fresh or passed-in parameter set. Show calls return at once, while ShowDialog calls block
 * until the dialog closes, which is why only the modal ShowEndExperimentDialog can hand back the
 * user's answer as a value. Closing goes the other way: CloseDialog and ClosePopupLayer publish a
 * PopupLayerCloseEvent through the service locator's event aggregator, so the locator must be set
 * up before they are called.
 */
using System;
using System.Windows;
using CommonServiceLocator;
using Pegasus.Client.Core.Infrastructure.Events;
using Prism.Events;
using Prism.Services.Dialogs;

namespace Pegasus.Client.Core.CommonUI.Dialogs
{
    /// <summary>
    /// The client's message box, on WPF's MessageBox.
    /// </summary>
    public static class MessageBoxWPF
    {
        /// <summary>
        /// Its member names match WPF's MessageBoxResult names, which Show relies on; the numeric
        /// values do not match.
        /// </summary>
        public enum MessageBoxResultWPF
        {
            None,
            OK,
            Cancel,
            Yes,
            No
        }

        public static MessageBoxResultWPF Show(string message, string caption, MessageBoxButton button, bool isError)
        {
            var result = MessageBox.Show(message, caption, button, isError ? MessageBoxImage.Error : MessageBoxImage.None);
            // Maps by name, not by number: WPF's Yes is 6 while Yes here is 3, so a cast would
            // give the wrong member, but Enum.Parse of "Yes" gives Yes. A WPF result with no
            // matching name here would throw.
            return (MessageBoxResultWPF)Enum.Parse(typeof(MessageBoxResultWPF), result.ToString());
        }

        public static MessageBoxResultWPF Show(string message)
        {
            // A one-line error message: OK button only, error icon, empty caption.
            return Show(message, string.Empty, MessageBoxButton.OK, true);
        }
    }

    /// <summary>
    /// The client's dialogs, each opened by name through the dialog service with its arguments as
    /// parameters: modal (ShowDialog) where the user's answer is needed, else a popup (Show).
    /// </summary>
    public static class DialogServiceExtensions
    {
        public static void ShowSignDialog(this IDialogService dialogService, DialogParameters parameters, Action<IDialogResult> callback)
        {
            // Modal; the callback gets the dialog's result once the user closes it.
            dialogService.ShowDialog("SignDialog", parameters, callback);
        }

        public static void ShowNotification(this IDialogService dialogService, string title, string message)
        {
            // The text is passed under the keys "Title" and "Message"; the dialog is non-modal
            // with no callback, so the caller never learns when it closes.
            dialogService.Show("NotificationDialog", new DialogParameters { { "Title", title }, { "Message", message } }, null);
        }

        public static void ShowSignatureOverviewDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            dialogService.Show("SignatureOverviewDialog", parameters, null);
        }

        public static void ShowManageTagsDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            dialogService.ShowDialog("ManageTagsDialog", parameters, null);
        }

        public static void ShowHeaterStatusDialog(this IDialogService dialogService)
        {
            dialogService.Show("HeaterStatusDialog", new DialogParameters(), null);
        }

        /// <summary>
        /// Show returns as soon as the dialog is open, and the method gives back no task to wait
        /// on.
        /// </summary>
        public static void ShowBlankingDialogAsync(this IDialogService dialogService)
        {
            dialogService.Show("BlankingDialog", new DialogParameters(), null);
        }

        public static void ShowMeasuringDialogAsync(this IDialogService dialogService)
        {
            dialogService.Show("MeasuringDialog", new DialogParameters(), null);
        }

        public static void ShowCuvetteSettingsDialog(this IDialogService dialogService, Action<IDialogResult> callback)
        {
            dialogService.ShowDialog("CuvetteSettingsDialog", new DialogParameters(), callback);
        }

        /// <summary>
        /// Asks for the ended experiment's name; "" when the user cancels.
        /// </summary>
        public static string ShowEndExperimentDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            var experimentName = string.Empty;
            // ShowDialog blocks until the dialog closes and runs this lambda then, so
            // experimentName is set before the return below; any result other than OK, or a
            // missing or null "ExperimentName", leaves it "".
            dialogService.ShowDialog("EndExperimentDialog", parameters, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    experimentName = result.Parameters.GetValue<string>("ExperimentName") ?? string.Empty;
                }
            });
            return experimentName;
        }

        public static void ShowPrintAndExportDialog(this IDialogService dialogService, DialogParameters parameters)
        {
            dialogService.ShowDialog("PrintAndExportDialog", parameters, null);
        }

        public static void ShowCleanSampleAreaDialog(this IDialogService dialogService)
        {
            dialogService.Show("CleanSampleAreaDialog", new DialogParameters(), null);
        }

        public static void ShowCleanAndSampleDialogAsync(this IDialogService dialogService, string nextSampleName)
        {
            // The name is passed under "NextSampleName" as given, null included.
            dialogService.Show("CleanAndSampleDialog", new DialogParameters { { "NextSampleName", nextSampleName } }, null);
        }

        public static void ShowCleanAndBlankDialogAsync(this IDialogService dialogService, Action<IDialogResult> callback)
        {
            // Non-modal yet with a callback: this returns at once, and the callback runs later,
            // when the dialog closes.
            dialogService.Show("CleanAndBlankDialog", new DialogParameters(), callback);
        }

        public static void ShowSelfCheckDialogAsync(this IDialogService dialogService)
        {
            dialogService.Show("SelfCheckDialog", new DialogParameters(), null);
        }

        public static void ShowLowerArmDialogAsync(this IDialogService dialogService)
        {
            dialogService.Show("LowerArmDialog", new DialogParameters(), null);
        }

        public static void ShowLCStateNotification(this IDialogService dialogService)
        {
            dialogService.Show("LCStateNotification", new DialogParameters(), null);
        }

        /// <summary>
        /// Asks the host to close every popup it shows.
        /// </summary>
        public static void ClosePopupLayer(this IDialogService dialogService)
        {
            // The empty string is the event's value for closing everything the host shows.
            CloseDialog(dialogService, string.Empty);
        }

        /// <summary>
        /// Asks the host to close the named dialog, through the popup layer's event.
        /// </summary>
        public static void CloseDialog(this IDialogService dialogService, string name)
        {
            // The aggregator is resolved from the service locator on each call; the subscriber to
            // PopupLayerCloseEvent does the actual closing.
            ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<PopupLayerCloseEvent>().Publish(name);
        }
    }
}
