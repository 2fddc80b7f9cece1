/*
 * Exercises the history view of a stored experiment through a Screen helper: each test stores or
 * makes up an experiment, opens it with OpenHistory, runs header or view-model commands through
 * screen.Run, and then checks the rows, header fields, recorded dialogs, audit entries and printed
 * output. Dialog answers are scripted by assigning screen.Dialogs.Answer before a command runs,
 * and an assignment stays in force until the next one replaces it. Tests that loop over cases
 * build a fresh Screen for each case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Prism.Services.Dialogs;
using SecurityInterfaces;
using Xunit;

namespace Tests
{
    public class HistoryTests
    {
        [Fact]
        public void OpeningAStoredExperimentConvertsItsOlderMeasurementsAndSelectsTheFirstSample()
        {
            using (var screen = new Screen())
            {
                // olderForm: true stores the measurements in their older shape; the assertions
                // below show that they come back as one blank followed by two samples once the
                // history opens.
                var experiment = screen.StoreExperiment(olderForm: true);

                screen.OpenHistory(experiment);

                Assert.Equal(new[] { "Blank", "Sample 1", "Sample 2" }, screen.Rows.Select(r => r.SampleName));
                Assert.Equal(new[] { false, true, true }, screen.Rows.Select(r => r.IsSample));
                // The selection lands on the first sample at index 1, not on the blank at index 0.
                Assert.Same(screen.Rows[1], screen.ViewModel.SelectedSpectralData);
                var processor = (NucleicAcidHistoryProcessor)AppProcessorFactory.CreateAppProcessor(screen.ViewModel);
                // The factory returns a NucleicAcidHistoryProcessor for this view model, and its
                // measurements carry the converted types "Blank" and "Sample".
                Assert.Equal(new[] { "Blank", "Sample", "Sample" }, processor.MeasurementTOs.Select(m => m.MeasurementType));
                Assert.Same(screen.Rows[2], processor.LastSampleSpectralData);
                // Only the two sample rows are counted; the blank is left out of "2 samples".
                Assert.Equal("2 samples", screen.Header.MeasurementInfo);
                Assert.Equal("Stored run", screen.Header.ExperimentName);
                Assert.Equal(new[] { "archive" }, screen.Header.Tags);
                Assert.True(screen.Header.IsSignVisible && screen.Header.IsHistoryMode && !screen.Header.IsExperimentNameReadonly);
            }
        }

        [Fact]
        public void AStoredExperimentWithoutMeasurementsOrUnknownToTheStoreLeavesTheScreenEmpty()
        {
            // Two cases: an experiment the store never saw, and null, which is replaced on the
            // next line by a newly created experiment that has no measurements.
            foreach (var experiment in new[] { new Experiment { Id = Guid.NewGuid(), Name = "Unknown" }, null })
            {
                using (var screen = new Screen())
                {
                    screen.OpenHistory(experiment ?? screen.Store.CreateExperiment("Empty"));

                    Assert.Empty(screen.Rows);
                    Assert.Null(screen.ViewModel.SelectedSpectralData);
                    // MeasurementInfo may be null or empty here; the ?? folds both into an empty
                    // string before comparing.
                    Assert.Equal(string.Empty, screen.Header.MeasurementInfo ?? string.Empty);
                }
            }
        }

        [Fact]
        public void SigningAsksTheUserThenSignsNotifiesAndAuditsAndACancelIsAudited()
        {
            using (var screen = new Screen())
            {
                var experiment = screen.StoreExperiment(olderForm: false);
                screen.OpenHistory(experiment);
                // The answer applies to every dialog the sign command opens; the reason passed
                // here is expected back at index 1 of the audit entry's additional info.
                screen.Dialogs.Answer = (name, parameters) => Dialogs.Signed("alice", "review");

                screen.Run(screen.Header.SignCommand);

                Assert.Equal(Strings.VerifySignedExperiment, screen.Dialogs.Last("NotificationDialog").GetValue<string>("Title"));
                // Single() also proves that opening the history added no audit entry of its own.
                var signed = screen.Audit.Single();
                Assert.Equal(AuditEventId.ExperimentSign, signed.EventId);
                Assert.Equal("review", signed.AdditionalInfo[1]);

                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.Cancel);
                screen.Run(screen.Header.SignCommand);
                Assert.Equal(AuditEventId.ElectronicSignatureCancel, screen.Audit.Last().EventId);

                // A plain OK with no signature data neither signs nor audits nor notifies: the
                // audit count stays at 2 and only one NotificationDialog was ever shown.
                screen.Dialogs.Answer = (name, parameters) => new DialogResult(ButtonResult.OK);
                screen.Run(screen.Header.SignCommand);
                Assert.Equal(2, screen.Audit.Count);
                Assert.Single(screen.Dialogs.Names, n => n == "NotificationDialog");
            }
        }

        [Fact]
        public void VerifyShowsTheSignaturesNewestFirstAndWhetherTheLastStillHolds()
        {
            using (var screen = new Screen())
            {
                screen.OpenHistory(screen.StoreExperiment(olderForm: false));
                // Two users sign in turn, so the overview must list the second signer first.
                foreach (var user in new[] { "alice", "bob" })
                {
                    screen.Dialogs.Answer = (name, parameters) => Dialogs.Signed(user, "review");
                    screen.Run(screen.Header.SignCommand);
                }

                screen.Run(screen.Header.VerifyCommand);

                var overview = screen.Dialogs.Last("SignatureOverviewDialog");
                Assert.Equal(new[] { "bob", "alice" }, overview.GetValue<List<Signature>>("Signatures").Select(s => s.User));
                Assert.True(overview.GetValue<bool>("Signed"));
                Assert.Equal("Stored run", overview.GetValue<string>("Name"));

                // Renaming a sample after signing changes the experiment, so the last signature no
                // longer holds and Signed turns false.
                screen.Run(screen.ViewModel.UpdateSampleCommand, "Changed");
                screen.Run(screen.Header.VerifyCommand);

                Assert.False(screen.Dialogs.Last("SignatureOverviewDialog").GetValue<bool>("Signed"));
            }
        }

        [Fact]
        public void VerifyShowsAnUnsignedOrUnknownExperimentAsNotSigned()
        {
            foreach (var stored in new[] { true, false })
            {
                using (var screen = new Screen())
                {
                    screen.OpenHistory(stored ? screen.StoreExperiment(olderForm: false) : new Experiment { Id = Guid.NewGuid() });

                    screen.Run(screen.Header.VerifyCommand);

                    var overview = screen.Dialogs.Last("SignatureOverviewDialog");
                    Assert.False(overview.GetValue<bool>("Signed"));
                    // Without a valid signature the overview parameters carry no "Signatures" key
                    // at all, not an empty list.
                    Assert.False(overview.ContainsKey("Signatures"));
                }
            }
        }

        [Fact]
        public void TagsAreManagedForAStoredExperimentOnly()
        {
            using (var screen = new Screen())
            {
                var experiment = screen.StoreExperiment(olderForm: false);
                screen.OpenHistory(experiment);

                screen.Run(screen.Header.ManageTagsCommand);

                Assert.Equal(experiment.Id, screen.Dialogs.Last("ManageTagsDialog").GetValue<Experiment>("Experiment").Id);
            }

            using (var screen = new Screen())
            {
                // An experiment that was never stored cannot have its tags managed, so the command
                // is disabled.
                screen.OpenHistory(new Experiment { Name = "Not saved" });

                Assert.False(screen.Header.ManageTagsCommand.CanExecute(null));
            }
        }

        [Fact]
        public void RenamingAStoredExperimentStoresAndAuditsIt()
        {
            using (var screen = new Screen())
            {
                var experiment = screen.StoreExperiment(olderForm: false);
                screen.OpenHistory(experiment);

                screen.Run(screen.Header.UpdateExperimentNameCommand, "Renamed run");
                // The second rename to the same name must add no audit entry, which Single() below
                // checks.
                screen.Run(screen.Header.UpdateExperimentNameCommand, "Renamed run");

                Assert.Equal("Renamed run", screen.Store.FindExperiment(experiment.Id).Name);
                var audit = screen.Audit.Single();
                Assert.Equal(AuditEventId.Action_Performed, audit.EventId);
                // The expected text pins the exact quoting and spacing of the audit description.
                Assert.Contains("from\" Stored run\"  to \"Renamed run\"", audit.Description);
                Assert.DoesNotContain("SignDialog", screen.Dialogs.Names);
            }
        }

        [Fact]
        public void WithTheForceSignPolicyAnEditOfAStoredExperimentOpensTheSignDialog()
        {
            using (var screen = new Screen())
            {
                // SecurityService answers a policy as true only when it was set, so every other
                // policy stays false in these tests.
                screen.Security.SetPolicy("options ForceSignHistory", true);
                screen.OpenHistory(screen.StoreExperiment(olderForm: false));
                screen.Dialogs.Answer = (name, parameters) => Dialogs.Signed("alice", "edit");

                screen.Run(screen.ViewModel.UpdateSampleCommand, "Changed");

                // The edit is applied first; the sign dialog and its ExperimentSign audit entry
                // follow.
                Assert.Equal("Changed", screen.Rows[1].SampleName);
                Assert.Contains("SignDialog", screen.Dialogs.Names);
                Assert.Equal(AuditEventId.ExperimentSign, screen.Audit.Last().EventId);
            }
        }

        [Fact]
        public void PrintExportAndBackUseTheStoredExperiment()
        {
            using (var screen = new Screen())
            {
                screen.OpenHistory(screen.StoreExperiment(olderForm: true));

                screen.Run(screen.Header.PrintCommand);
                screen.Run(screen.Header.ExportCommand);
                screen.Run(screen.Header.BackCommand);

                // The report names the experiment and lists only the two samples, each with a
                // parenthesised part, and leaves the blank out.
                Assert.Matches("\\[report\\] Stored run: Sample 1 \\([^)]*\\), Sample 2 \\([^)]*\\)", screen.Output.ToString());
                var details = screen.Dialogs.Last("ExportDataDialog").GetValue<List<ExperimentDetails>>("ExperimentDetails").Single();
                Assert.Equal(2, details.MeasurementCount);
                Assert.Equal(new DateTime(2026, 11, 2, 9, 1, 0), details.FirstMeasurementTime);
                Assert.Equal(new DateTime(2026, 11, 2, 9, 2, 0), details.LastMeasurementTime);
                // Back is run last, so its navigation to the experiment list must be the last line
                // of output.
                Assert.EndsWith("ContentRegion -> ExperimentListView", screen.Output.ToString().Trim());
            }
        }
    }
}
