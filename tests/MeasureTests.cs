/*
 * Drives the live measurement screen through a whole visit: opening initializes the instrument and
 * prompts for a blank, blank and sample commands add rows and audit entries, and back, end, print
 * and export close the run out. The Measure engine scripts the instrument: FailNext makes the next
 * named step fail with the given code, while ArmDown, SetConnection and AskUser raise instrument
 * events, and the tests call screen.Wait before checking what those events caused. Blanked() gives
 * an opened screen that already holds one blank row and its two audit entries. Some tests change
 * the static ConfigurationData or ConnectionState.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Client.Core.CommonUI.PlotView;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Infrastructure.Commands;
using Pegasus.Client.Core.Infrastructure.Events;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Events;
using Prism.Services.Dialogs;
using SecurityInterfaces;
using Stubs.Engines;
using Xunit;

namespace Tests
{
    public class MeasureTests
    {
        [Fact]
        public void OpeningAScreenInitializesTheInstrumentAndItsPromptStartsTheBlank()
        {
            using (var screen = new Screen("dsDNA"))
            {
                var views = new List<ApplicationViewName>();
                // The subscription is made before Open so that the event raised while opening is
                // captured.
                screen.Events.GetEvent<ApplicationChangeEvent>().Subscribe(views.Add);

                screen.Open();

                Assert.Equal(ApplicationViewName.Nucleic_Acid_dsDNA, views.Single());
                Assert.Equal(InstrumentMeasureStatus.Ready, screen.ViewModel.InstrumentMeasureStatus);
                Assert.True(screen.ViewModel.IsPageAvailable);
                // Opening creates exactly one experiment in the store before anything is measured.
                Assert.Single(screen.Store.Experiments);
                Assert.Equal("Pedestal", screen.Header.Location);
                Assert.Equal(Strings.strBlank, screen.Header.NextSampleName);
                // The self-check comes first and the clean-and-blank prompt second, with no other
                // dialog.
                Assert.Equal(new[] { "SelfCheckDialog", "CleanAndBlankDialog" }, screen.Dialogs.Names);

                // Answering the open prompt with OK starts the blank; Wait lets it finish before
                // the status and row are checked.
                screen.Dialogs.PopupCallback(new DialogResult(ButtonResult.OK));
                screen.Wait();

                Assert.Equal(InstrumentMeasureStatus.PreMeasureBlanked, screen.ViewModel.InstrumentMeasureStatus);
                Assert.Equal("Blank", screen.Rows.Single().SampleName);
            }
        }

        [Fact]
        public void AScreenLeavesAtOnceWhenTheLightControlIsNotHome()
        {
            using (var screen = new Screen())
            {
                // The value is static, so it is set back right after Open and later tests see the
                // normal value.
                ConfigurationData.IsLCOnHomePage = false;
                screen.Open();
                ConfigurationData.IsLCOnHomePage = true;

                Assert.Contains("LCStateNotification", screen.Dialogs.Names);
                Assert.DoesNotContain("SelfCheckDialog", screen.Dialogs.Names);
                // The screen leaves at once, showing the light-control notification instead of the
                // self-check.
                Assert.Contains("[navigate] back", screen.Output.ToString());
            }
        }

        [Fact]
        public void ABlankAddsItsRowAndMovesNamingToTheFirstSample()
        {
            using (var screen = new Screen())
            {
                screen.Open();
                screen.Run(screen.Header.BlankCommand);

                var blank = screen.Rows.Single();
                Assert.False(blank.IsSample);
                Assert.Equal(Strings.strBlankOk, screen.Header.MeasurementInfo);
                Assert.Equal("Sample 1", screen.Header.NextSampleName);
                // After a blank, auto measure is switched on and the auto-blank option is hidden.
                Assert.True(screen.Header.AutoMeasureIsChecked);
                Assert.False(screen.Header.IsAutoBlankVisible);
                Assert.Equal("MeasurementStart BlankMeasurementDone", string.Join(" ", screen.Audit.Select(a => a.EventId)));
                Assert.Single(screen.Dialogs.Names, n => n == "CleanAndSampleDialog");

                // The shared composite command reaches the same blank action; a second blank adds
                // a row but, with no sample measured yet, the next name stays "Sample 1".
                screen.Run(CompositeCommands.DoBlankCommand);

                Assert.Equal(2, screen.Rows.Count(r => !r.IsSample));
                Assert.Equal("Sample 1", screen.Header.NextSampleName);
            }
        }

        [Fact]
        public void ASampleIsAddedSelectedAuditedAndTheNextNameAdvances()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);

                var sample = screen.Rows.Last();
                Assert.True(sample.IsSample);
                Assert.Equal("Sample 1", sample.SampleName);
                Assert.Same(sample, screen.ViewModel.SelectedSpectralData);
                Assert.Equal(InstrumentMeasureStatus.PostMeasureSampled, screen.ViewModel.InstrumentMeasureStatus);
                // Skip(2) passes over the blank's MeasurementStart and BlankMeasurementDone
                // entries, leaving the sample's start and done entries, each carrying the sample
                // name at index 2 of its additional info.
                Assert.Equal(new[] { "Sample 1", "Sample 1" }, screen.Audit.Skip(2).Select(a => a.AdditionalInfo[2]));
                Assert.Equal(AuditEventId.MeasurementDone, screen.Audit.Last().EventId);
                // The prompt shown after the sample already offers the following name, "Sample 2".
                Assert.Equal("Sample 2", screen.Dialogs.Last("CleanAndSampleDialog").GetValue<string>("NextSampleName"));

                screen.Run(CompositeCommands.DoSampleCommand);

                Assert.Equal("Sample 2", screen.Rows.Last().SampleName);
                Assert.Equal("Sample 3", screen.Header.NextSampleName);
            }
        }

        [Fact]
        public void WithoutAutoNamingTheNameIsEmptiedAfterEachMeasurementAndABlankKeepsTheIndex()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                screen.Run(screen.Header.BlankCommand);
                // The blank between samples does not reset the index: after "Sample 1" it stays at
                // 2.
                Assert.Equal(2, screen.Header.SampleIndex);

                // With auto naming off the typed name is used as it stands, then cleared, and no
                // next name is offered.
                screen.Header.IsAutoNamingChecked = false;
                screen.Header.NameBase = "Typed";
                screen.Run(screen.Header.MeasureCommand);

                Assert.Equal("Typed", screen.Rows.Last().SampleName);
                Assert.Equal(string.Empty, screen.Header.NameBase);
                Assert.Equal(string.Empty, screen.Header.NextSampleName);
            }
        }

        [Fact]
        public void BlankAndSampleCanRunOnlyInTheirStatesOnAFreePageWithThePlotShown()
        {
            // These two arrays list the only states in which a blank or a sample may start; the
            // loop checks every value of the enum against them.
            var blankStates = new[] { InstrumentMeasureStatus.Ready, InstrumentMeasureStatus.PreMeasureBlanked, InstrumentMeasureStatus.PostMeasureBlanked, InstrumentMeasureStatus.PostMeasureSampled, InstrumentMeasureStatus.Exception };
            var sampleStates = new[] { InstrumentMeasureStatus.PreMeasureBlanked, InstrumentMeasureStatus.PostMeasureSampled, InstrumentMeasureStatus.Exception };
            using (var screen = new Screen())
            {
                screen.Open();
                var viewModel = screen.ViewModel;
                foreach (InstrumentMeasureStatus status in Enum.GetValues(typeof(InstrumentMeasureStatus)))
                {
                    viewModel.InstrumentMeasureStatus = status;
                    Assert.Equal(blankStates.Contains(status), viewModel.CanMeasureBlankExecute());
                    Assert.Equal(sampleStates.Contains(status), viewModel.CanMeasureSampleExecute());
                }

                viewModel.IsPageAvailable = false;
                Assert.False(viewModel.CanMeasureBlankExecute() || viewModel.CanMeasureSampleExecute());
                viewModel.IsPageAvailable = true;
                // Even on an available page, a hidden plot blocks both commands.
                viewModel.ShowPlotView = false;
                Assert.False(viewModel.CanMeasureBlankExecute() || viewModel.CanMeasureSampleExecute());
            }
        }

        [Fact]
        public void The1001stMeasurementOfAVisitIsRefused()
        {
            using (var screen = new Screen().Blanked())
            {
                // Sends that the instrument refuses still count.
                ConnectionState.Current = new ConnectionState(false, true);
                // The blank from Blanked() counts as the first measurement, so i from 2 to 1000
                // makes 999 more calls and brings the count to 1000 with no notification; the call
                // after the loop is the 1001st.
                for (var i = 2; i <= 1000; i++)
                {
                    screen.ViewModel.MeasureSample();
                }

                Assert.DoesNotContain("NotificationDialog", screen.Dialogs.Names);
                screen.ViewModel.MeasureSample();

                Assert.Equal(Strings.strNumberOfMeasurementsTooBig, screen.Dialogs.Last("NotificationDialog").GetValue<string>("Message"));
                // The refusal also makes the page unavailable.
                Assert.False(screen.ViewModel.IsPageAvailable);
            }
        }

        [Fact]
        public void FailuresShowTheMappedMessageOrTheTextAndCode()
        {
            using (var screen = new Screen())
            {
                var closed = new List<string>();
                screen.Events.GetEvent<PopupLayerCloseEvent>().Subscribe(closed.Add);
                // Code 1047 maps to its own message, the status stays at PowerOn and the popup
                // layer is closed once with an empty name.
                screen.Measure.FailNext("init", "1047");
                screen.Open();

                Assert.Equal(InstrumentMeasureStatus.PowerOn, screen.ViewModel.InstrumentMeasureStatus);
                Assert.Equal(Strings.Error1047, screen.Header.MeasurementError);
                Assert.Equal(new[] { string.Empty }, closed);
            }

            using (var screen = new Screen().Blanked())
            {
                // The failure text "E1047-arm" still shows the message for 1047; a failed sample
                // leaves the page available in the Exception state.
                screen.Measure.FailNext("sample", "E1047-arm");
                screen.Run(screen.Header.MeasureCommand);

                Assert.Equal(InstrumentMeasureStatus.Exception, screen.ViewModel.InstrumentMeasureStatus);
                Assert.Equal(Strings.Error1047, screen.Header.MeasurementError);
                Assert.True(screen.ViewModel.IsPageAvailable);

                // Code 77 has no mapped message, so the text is the generic blank failure plus a
                // space and the code, and no row is added to the single existing blank.
                screen.Measure.FailNext("blank", "77");
                screen.Run(screen.Header.BlankCommand);

                Assert.Equal(InstrumentMeasureStatus.PostMeasureBlanked, screen.ViewModel.InstrumentMeasureStatus);
                Assert.Equal(Strings.BlankMeasureFailed + " 77", screen.Header.MeasurementError);
                Assert.True(screen.ViewModel.IsPageAvailable);
                Assert.Single(screen.Rows);
            }
        }

        [Fact]
        public void RetryReturnsToTheLastSteadyState()
        {
            using (var screen = new Screen())
            {
                screen.Measure.FailNext("init", "5");
                screen.Open();
                Assert.Equal(Strings.InstrumentInitializationFailed + " 5", screen.Header.MeasurementError);

                // Publishing "retry" on the popup layer returns the failed initialization to
                // Ready.
                screen.Events.GetEvent<PopupLayerCloseEvent>().Publish("retry");
                Assert.Equal(InstrumentMeasureStatus.Ready, screen.ViewModel.InstrumentMeasureStatus);
            }

            using (var screen = new Screen().Blanked())
            {
                screen.Measure.FailNext("sample", "5");
                screen.Run(screen.Header.MeasureCommand);
                var popupLayer = screen.Events.GetEvent<PopupLayerCloseEvent>();
                // "close" leaves the Exception state as it is; only "retry" returns to the state
                // before the failed sample.
                popupLayer.Publish("close");
                Assert.Equal(InstrumentMeasureStatus.Exception, screen.ViewModel.InstrumentMeasureStatus);

                popupLayer.Publish("retry");
                Assert.Equal(InstrumentMeasureStatus.PreMeasureBlanked, screen.ViewModel.InstrumentMeasureStatus);
            }
        }

        [Fact]
        public void ArmDownOnThePedestalMeasuresAutoBlankBeforeAutoMeasure()
        {
            using (var screen = new Screen())
            {
                screen.Open();
                screen.Header.AutoBlankIsChecked = true;
                screen.Header.AutoMeasureIsChecked = true;

                // With no blank yet, the first arm down measures a blank even though auto measure
                // is also checked; the second one then measures a sample.
                screen.Measure.ArmDown();
                screen.Wait();
                Assert.False(screen.Rows.Single().IsSample);

                screen.Measure.ArmDown();
                screen.Wait();
                Assert.True(screen.Rows.Last().IsSample);

                // On the cuvette, arm down measures nothing, so the count stays at 2.
                screen.Header.SetLocation("Cuvette");
                screen.Measure.ArmDown();
                screen.Wait();
                Assert.Equal(2, screen.Rows.Count);
            }
        }

        [Fact]
        public void LosingTheInstrumentOrTheServerShowsItsErrorAndHidesThePlot()
        {
            using (var screen = new Screen().Blanked())
            {
                // The first flag is the instrument and the second the server: (false, true) gives
                // the instrument error, (true, false) the server error.
                screen.Measure.SetConnection(false, true);
                screen.Wait();

                Assert.Equal(Strings.InstrumentNotConnected, screen.ViewModel.InstrumentError);
                Assert.Equal(InstrumentMeasureStatus.ConnectionError, screen.ViewModel.InstrumentMeasureStatus);
                Assert.False(screen.ViewModel.IsPageAvailable || screen.ViewModel.ShowPlotView);

                screen.Measure.SetConnection(true, false);
                screen.Wait();
                Assert.Equal(Strings.MeasureServerNotConnected, screen.ViewModel.ServiceError);
                Assert.False(screen.ViewModel.ShowPlotView);

                screen.Measure.SetConnection(true, true);
                screen.Wait();
                Assert.True(screen.ViewModel.ShowPlotView);
                // Concatenating both errors is empty only when each one is null or empty.
                Assert.Equal(string.Empty, screen.ViewModel.InstrumentError + screen.ViewModel.ServiceError);
                // Reconnecting after a blank keeps the same experiment instead of creating a new
                // one.
                Assert.Single(screen.Store.Experiments);
            }

            using (var screen = new Screen())
            {
                ConnectionState.Current = new ConnectionState(false, true);
                // When the instrument is already down at opening, the error is shown and no dialog
                // appears, not even the self-check.
                screen.Open();

                Assert.Equal(Strings.InstrumentNotConnected, screen.ViewModel.InstrumentError);
                Assert.False(screen.ViewModel.ShowPlotView);
                Assert.Empty(screen.Dialogs.Names);
            }
        }

        [Fact]
        public void AReconnectBeforeAnyMeasurementInitializesAgainAfterTheServicesCheck()
        {
            using (var screen = new Screen())
            {
                screen.Open();
                screen.Measure.SetConnection(false, true);
                screen.Wait();

                screen.Measure.SetConnection(true, true);
                screen.Wait();
                Assert.Equal(InstrumentMeasureStatus.Initializing, screen.ViewModel.InstrumentMeasureStatus);
                var waited = 0;
                // Polls while still Initializing, up to 200 rounds of 50 ms, so about ten seconds
                // at most before the final check.
                while (screen.ViewModel.InstrumentMeasureStatus == InstrumentMeasureStatus.Initializing && waited++ < 200)
                {
                    screen.Wait();
                    System.Threading.Thread.Sleep(50);
                }

                screen.Wait();
                Assert.Equal(InstrumentMeasureStatus.Ready, screen.ViewModel.InstrumentMeasureStatus);
                // Initializing again creates a second experiment in the store.
                Assert.Equal(2, screen.Store.Experiments.Count);
            }
        }

        [Fact]
        public void TheLowerArmPromptIsShownAndClosedOnTheWorkflowsAsk()
        {
            using (var screen = new Screen())
            {
                screen.Open();
                var closed = new List<string>();
                screen.Events.GetEvent<PopupLayerCloseEvent>().Subscribe(closed.Add);

                screen.Measure.AskUser(InteractionType.LowerArm);
                screen.Wait();
                // LowerArm opens the prompt without closing anything; ArmLowered then closes it by
                // name.
                Assert.Equal("LowerArmDialog", screen.Dialogs.Names.Last());
                Assert.Empty(closed);

                screen.Measure.AskUser(InteractionType.ArmLowered);
                screen.Wait();
                Assert.Equal(new[] { "LowerArmDialog" }, closed);
            }
        }

        [Fact]
        public void RenamingTheSelectedSampleRenamesRowMeasurementAndLegendOnce()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                var auditCount = screen.Audit.Count;

                screen.Run(screen.ViewModel.UpdateSampleCommand, "Liver 3");

                var experimentId = screen.Store.Experiments.Single().Id;
                Assert.Equal("Liver 3", screen.Rows.Last().SampleName);
                // The new name reaches the row, the stored measurement and the plot series title.
                Assert.Equal("Liver 3", screen.Store.GetMeasurements(experimentId).Last().SampleName);
                Assert.Equal("Liver 3", screen.ViewModel.ChartViewModel.PlotModel.Series.Last().Title);
                var audit = screen.Audit.Last();
                Assert.Equal(AuditEventId.Action_Performed, audit.EventId);
                Assert.Contains("\"Sample 1\" changed to \"Liver 3", audit.Description);

                screen.Run(screen.ViewModel.UpdateSampleCommand, "Liver 3");
                // Renaming to the same name again adds no audit entry, so the count is one above
                // the count taken before the first rename.
                Assert.Equal(auditCount + 1, screen.Audit.Count);
            }
        }

        [Fact]
        public void SelectedRowsAreShownOnThePlotWithoutBlanksAmongSamplesAndASeriesSelectsItsRow()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                screen.Run(screen.Header.MeasureCommand);
                var rows = screen.Rows;
                var changes = 0;
                screen.ViewModel.OnSelectionChanged += () => changes++;

                // With a blank and a sample selected, only the sample's series is shown; the blank
                // alone shows its own series.
                screen.ViewModel.SpectralDataSelectionHandleCommand.Execute(new List<object> { rows[0], rows[1] });
                Assert.Equal(new[] { rows[0], rows[1] }, screen.ViewModel.SelectedSpectralDataList);
                Assert.Equal(new[] { "Sample 1" }, screen.VisibleSeries);

                screen.ViewModel.SpectralDataSelectionHandleCommand.Execute(new List<object> { rows[0] });
                Assert.Equal(new[] { "Blank" }, screen.VisibleSeries);

                screen.ViewModel.SpectralDataSelectionHandleCommand.Execute(new List<object>());
                // An empty selection shows all three series, and each of the three selections
                // raised OnSelectionChanged once.
                Assert.Equal(3, screen.VisibleSeries.Count);
                Assert.Equal(3, changes);

                var series = screen.ViewModel.ChartViewModel.PlotModel.Series[1];
                ((SpectralView)screen.ViewModel.ChartViewModel).SeriesSelectedCommand.Execute(series);
                // Selecting the second series selects its row at index 1.
                Assert.Same(rows[1], screen.ViewModel.SelectedSpectralData);
            }
        }

        [Fact]
        public void ExportSavesNameAndCountThenShowsTheDetails()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                var sample = screen.Rows.Last();

                screen.Run(screen.Header.ExportCommand);

                // The name is the application type followed by the sample's time in the short
                // general "g" format.
                var expectedName = $"{screen.ApplicationType} {sample.MeasurementTime:g}";
                var stored = screen.Store.Experiments.Single();
                Assert.Equal(expectedName, stored.Name);
                // Only the sample is counted; the blank from Blanked() is not.
                Assert.Equal(1, stored.MeasurementCount);
                var details = screen.Dialogs.Last("ExportDataDialog").GetValue<List<Pegasus.Client.Core.ViewObjects.ExperimentDetails>>("ExperimentDetails").Single();
                Assert.Equal(expectedName, details.ExperimentName);
                Assert.Equal(stored.Id, details.ExperimentId);
                Assert.Equal(sample.MeasurementTime, details.FirstMeasurementTime);
            }
        }

        [Fact]
        public void PrintAndEndLeaveBlanksOut()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                screen.Run(screen.Header.BlankCommand);
                screen.Run(screen.Header.MeasureCommand);
                // Cancel answers every dialog, so End stops at the end-experiment dialog after it
                // opens.
                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.Cancel);

                screen.Run(screen.Header.PrintCommand);
                screen.Run(screen.Header.EndCommand);

                var name = $"{screen.ApplicationType} {screen.Rows[1].MeasurementTime:g}";
                // The experiment name uses the first sample's time at Rows[1], not the blank's;
                // the anchored pattern requires the report to be the last output and to list only
                // the two samples.
                Assert.Matches($"\\[report\\] {name}: Sample 1 \\([^)]*\\), Sample 2 \\([^)]*\\)\\s*$", screen.Output.ToString());
                var saved = screen.Dialogs.Last("EndExperimentDialog").GetValue<List<MeasurementTO>>("MeasurementTOs");
                Assert.Equal(new[] { "Sample 1", "Sample 2" }, saved.Select(m => m.SampleName));
            }
        }

        [Fact]
        public void DiagnosticsKeepOnlyTheLastMeasurementForPrintAndEnd()
        {
            using (var screen = new Screen("DiagnosticsIntensityCheck", "Diagnostics"))
            {
                screen.Open();
                // A diagnostics screen skips the self-check.
                Assert.DoesNotContain("SelfCheckDialog", screen.Dialogs.Names);
                foreach (var name in new[] { "Check 1", "Check 2" })
                {
                    var measurement = new MeasurementTO { Id = Guid.NewGuid(), DateTime = DateTime.Now, SampleName = name, MeasurementType = "Sample", AppTypeSearchable = screen.ApplicationType };
                    var progress = new WorkflowProgress { State = WorkflowState.Completed };
                    // Each completed progress event is published straight to the screen, without
                    // running the instrument.
                    screen.Events.GetEvent<PubSubEvent<ISampleMeasurementProgressEvent>>().Publish(new ProgressEvent { Progress = progress, Measurement = measurement });
                }

                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.Cancel);
                screen.Run(screen.Header.PrintCommand);
                screen.Run(screen.Header.EndCommand);

                // Only the last check is printed and handed to the end dialog.
                Assert.Matches($"\\[report\\] {screen.ApplicationType} {screen.Rows[0].MeasurementTime:g}: Check 2 \\([^)]*\\)\\s*$", screen.Output.ToString());
                var saved = screen.Dialogs.Last("EndExperimentDialog").GetValue<List<MeasurementTO>>("MeasurementTOs");
                Assert.Equal("Check 2", saved.Single().SampleName);
            }
        }

        [Fact]
        public void EndingAsksForTheNameThenPrintExportAndCleaningAndReturnsToTheDashboard()
        {
            using (var screen = new Screen().Blanked())
            {
                screen.Run(screen.Header.MeasureCommand);
                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.Cancel);

                screen.Run(screen.Header.BackCommand);
                Assert.Equal("EndExperimentDialog", screen.Dialogs.Names.Last());
                // Back with a sample opens the end dialog; cancelling it leaves the run in
                // PostMeasureSampled.
                Assert.Equal(InstrumentMeasureStatus.PostMeasureSampled, screen.ViewModel.InstrumentMeasureStatus);

                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.OK, new DialogParameters { { "ExperimentName", "Final run" } });
                screen.Run(screen.Header.EndCommand);

                // After the name is confirmed, print-and-export and then sample-area cleaning
                // follow in this order, and the screen returns to the dashboard with no rows and
                // PowerOn.
                Assert.Equal(new[] { "EndExperimentDialog", "PrintAndExportDialog", "CleanSampleAreaDialog" }, screen.Dialogs.Names.Skip(screen.Dialogs.Names.Count - 3));
                Assert.Equal("Final run", screen.Dialogs.Last("PrintAndExportDialog").GetValue<string>("NewExperimentName"));
                Assert.Contains("ContentRegion -> DashboardView", screen.Output.ToString());
                Assert.Equal(InstrumentMeasureStatus.PowerOn, screen.ViewModel.InstrumentMeasureStatus);
                Assert.Empty(screen.Rows);
            }
        }

        [Fact]
        public void BackWithoutASampleDeletesTheBlanksAndGoesBack()
        {
            using (var screen = new Screen().Blanked())
            {
                var experimentId = screen.Store.Experiments.Single().Id;

                screen.Run(screen.Header.BackCommand);

                // Back with only a blank deletes the stored blanks, audits the deletion and leaves
                // without the end dialog.
                Assert.Empty(screen.Store.GetMeasurements(experimentId));
                Assert.Equal("Blank measurement was deleted.", screen.Audit.Last().Description);
                Assert.Contains("[navigate] back", screen.Output.ToString());
                Assert.DoesNotContain("EndExperimentDialog", screen.Dialogs.Names);
            }
        }

        [Fact]
        public void TheCuvetteSettingDecidesLocationAndAutoOptions()
        {
            using (var screen = new Screen())
            {
                screen.Open();
                var useCuvette = true;
                // The answer sets the static setting while the dialog is open, so the screen reads
                // the new value once the dialog returns; the closure reads useCuvette, so changing
                // that variable changes the next answer.
                screen.Dialogs.Answer = (name, parameters) =>
                {
                    ConfigurationData.UseCuvette = useCuvette;
                    return new DialogResult(ButtonResult.OK);
                };

                screen.Run(screen.Header.OpenCuvetteSettingsCommand);
                // Reset to false at once so the static value does not carry over.
                ConfigurationData.UseCuvette = false;
                Assert.Equal("Cuvette", screen.Header.Location);
                Assert.False(screen.Header.IsUsePedestal || screen.Header.IsAutoBlankVisible || screen.Header.IsAutoMeasureVisible);

                useCuvette = false;
                screen.Run(screen.Header.OpenCuvetteSettingsCommand);
                Assert.Equal("Pedestal", screen.Header.Location);
                // On the pedestal, the location and all three options come back.
                Assert.True(screen.Header.IsUsePedestal && screen.Header.IsAutoBlankVisible && screen.Header.IsAutoMeasureVisible);
            }
        }
    }
}
