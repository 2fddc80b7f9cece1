/*
 * Unit tests for module pieces used by the measure screens: the processor factory's lookup and
 * caching, the error-code table, wavelength filtering and range checks per app type, the
 * standard's result pair read from a data vector, and the header state per app type. Registered
 * processors, the error map and ConfigurationData.UseCuvette are process-wide, so the assembly
 * attribute below runs tests one at a time. Tests that touch this state use names of their own or
 * restore what they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Example;
using Pegasus.Client.Core.CommonUI.Header;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A screen of this assembly, so that the factory finds processors here by name.
    /// </summary>
    public class LocalScreen : NucleicAcidViewModel
    {
        /// <summary>
        /// The base gets null for all five services, since these tests only pass the screen to the
        /// factory, which chooses a processor from the two type names.
        /// </summary>
        public LocalScreen(string applicationType, string majorType)
            : base(null, null, null, null, null)
        {
            ApplicationType = applicationType;
            ApplicationMajorType = majorType;
        }
    }

    /// <summary>
    /// Never registered in this file; its name is "Reflected" plus the MeasureProcessor suffix the
    /// registered keys use, and the second test expects the factory to find it in this assembly by
    /// that name.
    /// </summary>
    public class ReflectedMeasureProcessor : NucleicAcidMeasureProcessor
    {
        public ReflectedMeasureProcessor()
            : base(null, null, null, null, null, null)
        {
        }
    }

    public class ModuleTests
    {
        [Fact]
        public void FactoryPrefersTheSpecificTypeCachesOneInstanceAndFailsWithoutAProcessor()
        {
            // The Factory-prefixed names keep these entries apart from any other in the factory's
            // shared table. With both a specific and a major processor registered, the specific
            // one wins, and later requests by screen or by full name get that same instance.
            var specific = new ReflectedMeasureProcessor();
            AppProcessorFactory.RegisterProcessor("FactorySpecificMeasureProcessor", () => specific);
            AppProcessorFactory.RegisterProcessor("FactoryMajorMeasureProcessor", () => new ReflectedMeasureProcessor());
            var screen = new LocalScreen("FactorySpecific", "FactoryMajor");

            Assert.Same(specific, AppProcessorFactory.CreateAppProcessor(screen));
            Assert.Same(specific, AppProcessorFactory.CreateAppProcessor(new LocalScreen("FactorySpecific", "FactoryMajor")));
            Assert.Same(specific, AppProcessorFactory.CreateAppProcessor("FactorySpecificMeasureProcessor"));
            // An unknown name gives null, but a screen with no processor for either type throws;
            // Assert.Throws wants exactly Exception.
            Assert.Null(AppProcessorFactory.CreateAppProcessor("NoSuchProcessor"));
            Assert.Throws<Exception>(() => AppProcessorFactory.CreateAppProcessor(new LocalScreen("FactoryNone", "FactoryNoneMajor")));
        }

        [Fact]
        public void FactoryFindsAProcessorByNameAndCachesItUnderTheSpecificName()
        {
            // Neither name is registered, so both go by type name: "Reflected" as major name, and
            // lower-case "reflected" as specific name, which is still expected to match.
            var byMajorName = AppProcessorFactory.CreateAppProcessor(new LocalScreen("OtherType", "Reflected"));
            var bySpecificName = AppProcessorFactory.CreateAppProcessor(new LocalScreen("reflected", "OtherMajor"));

            Assert.IsType<ReflectedMeasureProcessor>(byMajorName);
            Assert.IsType<ReflectedMeasureProcessor>(bySpecificName);
            // Different specific types get separate instances, yet another screen with major name
            // Reflected gets the first one again.
            Assert.NotSame(byMajorName, bySpecificName);
            Assert.Same(byMajorName, AppProcessorFactory.CreateAppProcessor(new LocalScreen("OtherType2", "Reflected")));
        }

        [Fact]
        public void ErrorCodesMapToTheirMessagesAndUnknownCodesToNothing()
        {
            ErrorManager.LoadErrorMaping();

            Assert.Equal(Strings.Error1047, ErrorManager.GetErrorStringByCode("1047"));
            Assert.Equal(Strings.Error10006, ErrorManager.GetErrorStringByCode("10006"));
            Assert.False(string.IsNullOrEmpty(Strings.Error1047));
            // A code with no entry gives an empty string, not null.
            Assert.Equal(string.Empty, ErrorManager.GetErrorStringByCode("4711"));
        }

        /// <summary>
        /// Each row: app type, a wavelength just below its range, the lowest and highest allowed,
        /// one just above.
        /// </summary>
        [Theory]
        [InlineData("NucleicAcid", 219, 220, 350, 351)]
        [InlineData("ProteinA280", 219, 220, 350, 351)]
        [InlineData("MicroArray", 219, 220, 850, 851)]
        [InlineData("ProteinBCA", 449, 450, 750, 751)]
        [InlineData("ProteinBradford", 574, 575, 750, 751)]
        [InlineData("ProteinLowry", 399, 400, 750, 751)]
        [InlineData("ProteinPierce660nm", 499, 500, 750, 751)]
        [InlineData("dsDNA", 189, 190, 850, 851)]
        public void WavelengthsAreCheckedAgainstTheAppTypesRange(string applicationType, double below, double lowest, double highest, double above)
        {
            var containers = Containers(below, lowest, highest, above);

            // Entries are numbered 1 to 4, so only the in-range Hz 2 and 3 are listed, while a
            // single bad entry makes the whole set invalid; bounds alone pass, so both ends are
            // inclusive.
            Assert.Equal(new List<double> { 2, 3 }, containers.ToValueList(applicationType));
            Assert.False(containers.IsValidWavelengths(applicationType));
            Assert.True(Containers(lowest, highest).IsValidWavelengths(applicationType));
        }

        [Fact]
        public void WavelengthListsSkipIncompleteEntriesAndProteinsAndLabelsDiffersBetweenTheChecks()
        {
            // 860 is dropped even without an app type, and the entries with only Hz or only
            // TbValue set are left out, leaving Hz 1.
            var containers = Containers(200, 860);
            containers.Add(new WavelengthContainer { Hz = 9 });
            containers.Add(new WavelengthContainer { TbValue = 300 });

            Assert.Equal(new List<double> { 1 }, containers.ToValueList());
            Assert.Equal(new List<double> { 1 }, containers.ToValueList("ProteinsAndLabels"));
            // ProteinsAndLabels keeps 200 in the list yet fails it in the range check, where
            // Chemometrics accepts it; an entry without a wavelength does not fail the NucleicAcid
            // check.
            Assert.False(Containers(200).IsValidWavelengths("ProteinsAndLabels"));
            Assert.True(Containers(200).IsValidWavelengths("Chemometrics"));
            Assert.True(new ObservableCollection<WavelengthContainer> { new WavelengthContainer { Hz = 5 } }.IsValidWavelengths("NucleicAcid"));
        }

        [Fact]
        public void StandardAnalysisResultIsTheStandardsRoundedPairFromTheVector()
        {
            // StandardIndex picks the position in each axis: index 1 gives 1.23456 and 0.98765,
            // returned rounded to three places as 1.235 and 0.988, concentration first.
            // Colorimetric data reads the vector under absconcpairs, custom data under
            // ConcentrationXYPairs.
            const string Vector = "<DataVector><Axis Type=\"Concentration\">0.5 1.23456 2</Axis><Axis Type=\"RawIntensity\">0.1 0.98765 1.5</Axis></DataVector>";
            var colorimetric = new ColorimetricsSpectralData { IsStandard = true, StandardIndex = 1 };

            var items = colorimetric.GetStandardAnalysisResult(new Dictionary<string, object> { { "absconcpairs", Vector } }, out var concentrations, out var absorbances);
            var custom = new CustomSpectralData { IsStandard = true, StandardIndex = 2 }
                .GetStandardAnalysisResult(new Dictionary<string, object> { { "ConcentrationXYPairs", Vector } }, out _, out _);

            Assert.Equal(new List<object> { 1.235, 0.988 }, items);
            Assert.Equal(new List<double> { 0.5, 1.23456, 2 }, concentrations);
            Assert.Equal(new List<double> { 0.1, 0.98765, 1.5 }, absorbances);
            // Index 2 gives 2 and 1.5; the items are boxed doubles, so 2.0 is needed where a boxed
            // int 2 would not compare equal.
            Assert.Equal(new List<object> { 2.0, 1.5 }, custom);
        }

        [Fact]
        public void StandardAnalysisResultIsEmptyWithoutAVectorAndRefusedForASample()
        {
            var standard = new ColorimetricsSpectralData { IsStandard = true };

            Assert.Empty(standard.GetStandardAnalysisResult(new Dictionary<string, object>(), out var concentrations, out _));
            Assert.Empty(concentrations);
            Assert.Empty(standard.GetStandardAnalysisResult(new Dictionary<string, object> { { "absconcpairs", "not a vector" } }, out _, out _));
            // Data that is not a standard is refused with an Exception rather than an empty list.
            Assert.Throws<Exception>(() => new CustomSpectralData().GetStandardAnalysisResult(new Dictionary<string, object>(), out _, out _));
        }

        /// <summary>
        /// Columns: app type, cuvette setting, expected location, visibility of blank, auto blank
        /// and auto measure, whether auto measure is enabled, visibility of auto naming. Only dsDNA
        /// switches to Cuvette.
        /// </summary>
        [Theory]
        [InlineData("dsDNA", false, "Pedestal", true, true, true, false, true)]
        [InlineData("dsDNA", true, "Cuvette", true, false, false, false, true)]
        [InlineData("DiagnosticsPV", true, "Pedestal", true, true, true, false, false)]
        [InlineData("DiagnosticsCamera", true, "Pedestal", false, false, false, false, false)]
        [InlineData("DiagnosticsIntensityCheck", false, "Pedestal", false, false, true, true, false)]
        public void HeaderStateFollowsTheAppTypeAndTheCuvetteSetting(string applicationType, bool useCuvette, string location, bool blank, bool autoBlank, bool autoMeasure, bool autoMeasureEnabled, bool autoNaming)
        {
            // UseCuvette is global; the finally puts back false so later tests start alike even if
            // the call throws.
            ConfigurationData.UseCuvette = useCuvette;
            var header = new MeasureHeaderViewModel(null, null);
            try
            {
                header.SetHeaderStateForApp(applicationType);
            }
            finally
            {
                ConfigurationData.UseCuvette = false;
            }

            Assert.Equal(location, header.Location);
            Assert.Equal(location == "Pedestal", header.IsUsePedestal);
            Assert.Equal(blank, header.IsBlankVisible);
            Assert.Equal(autoBlank, header.IsAutoBlankVisible);
            Assert.Equal(autoMeasure, header.IsAutoMeasureVisible);
            Assert.Equal(autoMeasureEnabled, header.AutoMeasureIsEnabled);
            Assert.Equal(autoNaming, header.IsAutoNamingVisible);
            Assert.True(header.MeasureVisibility);
        }

        /// <summary>
        /// Entry i gets Hz i + 1, so Hz shows which wavelength survived: Containers(200, 860) gives
        /// (1, 200) and (2, 860).
        /// </summary>
        private static ObservableCollection<WavelengthContainer> Containers(params double[] wavelengths)
        {
            var containers = new ObservableCollection<WavelengthContainer>();
            for (var i = 0; i < wavelengths.Length; i++)
            {
                containers.Add(new WavelengthContainer { Hz = i + 1, TbValue = wavelengths[i] });
            }

            return containers;
        }
    }
}
