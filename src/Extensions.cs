/*
 * Sets which measurement-header controls are shown for an application type, from configuration and
 * a few fixed diagnostics type names, and supplies inclusive wavelength range checks. The range
 * checks are picked by application type to filter or validate a collection of WavelengthContainer
 * items, testing each TbValue and collecting Hz. Two GetStandardAnalysisResult overloads read a
 * serialized pair set from quantitative results. They return the concentration and absorbance at
 * the measurement's standard index, and give every value through out lists.
 */
namespace Pegasus.Client.Modules.AppBase
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DataVectorInterfaces;
    using Pegasus.Client.Core.CommonUI.Header;
    using Pegasus.Client.Core.Infrastructure;
    using Pegasus.Client.Core.ViewObjects;
    using Pegasus.Common.Utilities;
    using System;

    public static class Extensions
    {
        #region Public Methods and Operators

        /// <summary>
        /// Runs the action on the UI thread and returns when it is done; the client core holds the
        /// logic.
        /// </summary>
        public static void RunOnUI(Action action)
        {
            Pegasus.Client.Core.Infrastructure.Extensions.RunOnUI(action);
        }

        /// <summary>
        /// Settings are applied in order and later ones read earlier ones: IsAutoBlankVisible uses
        /// IsBlankVisible and the final IsCuvetteVisible, so the diagnostics overrides must run
        /// before it.
        /// </summary>
        public static void SetHeaderStateForApp(this MeasureHeaderViewModel headerView, string applicationType)
        {
            headerView.SetLocation(ConfigurationData.UseCuvette ? "Cuvette" : "Pedestal");

            // DiagnosticsPV and DiagnosticsCamera always end on Pedestal with the cuvette control
            // hidden, whatever the configuration says.
            if (applicationType == "DiagnosticsPV" || applicationType == "DiagnosticsCamera")
            {
                headerView.SetLocation("Pedestal");
            }

            headerView.IsCuvetteVisible = ConfigurationData.CuvetteOption;

            if (applicationType == "DiagnosticsPV" || applicationType == "DiagnosticsCamera")
            {
                headerView.IsCuvetteVisible = false;
            }

            headerView.IsBlankVisible = !(applicationType == "DiagnosticsIntensityCheck") && !(applicationType == "DiagnosticsCamera");

            headerView.MeasureVisibility = true;

            // This reduces to: blank visible and either the cuvette control hidden or the cuvette
            // not in use. For example, with CuvetteOption and UseCuvette both true on an ordinary
            // type, auto-blank is hidden; with UseCuvette false it is shown.
            headerView.IsAutoBlankVisible = headerView.IsBlankVisible
                                            && ((headerView.IsCuvetteVisible && !ConfigurationData.UseCuvette)
                                                || !headerView.IsCuvetteVisible);
            // DiagnosticsPV shows auto-measure even when the cuvette is in use; DiagnosticsCamera
            // is forced off just after, so it never shows it.
            headerView.IsAutoMeasureVisible = !ConfigurationData.UseCuvette || applicationType == "DiagnosticsPV";

            if (applicationType == "DiagnosticsCamera")
            {
                headerView.IsAutoMeasureVisible = false;
            }

            // True only for DiagnosticsIntensityCheck, and set independently of
            // IsAutoMeasureVisible.
            headerView.AutoMeasureIsEnabled = applicationType == "DiagnosticsIntensityCheck";

            headerView.IsAutoNamingVisible = applicationType != "DiagnosticsPV" && applicationType != "DiagnosticsIntensityCheck" && applicationType != "DiagnosticsCamera";

            headerView.IsSampleNameVisible = applicationType != "DiagnosticsIntensityCheck" && applicationType != "DiagnosticsCamera";
        }

        /// <summary>
        /// All range checks are inclusive at both ends: 190 and 850 pass here, 189.9 and 850.1
        /// fail.
        /// </summary>
        public static bool IsValidWavelength(this double wavelength)
        {
          return wavelength >= 190 && wavelength <= 850;
        }

        /// <summary>
        /// Nucleic-acid and protein baselines share 220–350, so 230 passes and 210 fails.
        /// </summary>
        public static bool IsValidNucleicAcidBaseline(this double wavelength)
        {
          return wavelength >= 220 && wavelength <= 350;
        }

        public static bool IsValidProteinBaseline(this double wavelength)
        {
          return wavelength >= 220 && wavelength <= 350;
        }

        public static bool IsValidMicroArrayAnalysisCorrection(this double wavelength)
        {
          return wavelength >= 220 && wavelength <= 850;
        }

        public static bool IsValidProteinsAndLabelsAnalysisCorrection(this double wavelength)
        {
          return wavelength >= 220 && wavelength <= 850;
        }

        /// <summary>
        /// The colorimetric baselines all end at 750 and differ in their lower bound: 450 here, 500
        /// for Pierce 660nm, 400 for Lowry and 575 for Bradford.
        /// </summary>
        public static bool IsValidProteinBCABaseline(this double wavelength)
        {
          return wavelength >= 450 && wavelength <= 750;
        }

        public static bool IsValidProteinPierce660NmBaseline(this double wavelength)
        {
          return wavelength >= 500 && wavelength <= 750;
        }

        public static bool IsValidProteinLowryBaseline(this double wavelength)
        {
          return wavelength >= 400 && wavelength <= 750;
        }

        public static bool IsValidProteinBradfordBaseline(this double wavelength)
        {
          return wavelength >= 575 && wavelength <= 750;
        }

        /// <summary>
        /// An item counts only when both Hz and TbValue have values; TbValue is tested against
        /// 190–850 and Hz is what is collected, in collection order. An empty collection gives an
        /// empty list.
        /// </summary>
        public static List<double> ToValueList(this ObservableCollection<WavelengthContainer> collection)
        {
          var list = new List<double>();

          foreach (var item in collection)
          {
            if (item.Hz != null)
            {
              if (item.TbValue != null)
              {
                if (IsValidWavelength(item.TbValue.Value))
                {
                  list.Add(item.Hz.Value);
                }
              }
            }
          }

          return list;
        }

      /// <summary>
      /// Throws for a non-standard measurement before quantResults is read. The pairs come from
      /// "absconcpairs" or, failing that, "ConcentrationXYPairs"; if neither has a value, or
      /// deserialization yields null, the result and both out lists come back empty.
      /// </summary>
      public static List<object> GetStandardAnalysisResult(
            this ColorimetricsSpectralData spectralData,
            Dictionary<string, object> quantResults,
            out List<double> concentrationList,
            out List<double> absorbanceList)
        {
            concentrationList = new List<double>();
            absorbanceList = new List<double>();
            var items = new List<object>();
            if (!spectralData.IsStandard)
            {
                throw new Exception("Can not get analysis result from a none standard measurement.");
            }

            // TryGetValue leaves value null when the key is missing, so a missing key and a stored
            // null take the same fallback.
            quantResults.TryGetValue("absconcpairs", out object value);
            if (value == null)
            {
                quantResults.TryGetValue("ConcentrationXYPairs", out value);
            }

            if (value != null)
            {
                var data = SerializationExtension.DeserializeDVFromString(value.ToString());
                if (data == null)
                {
                  return items;
                }

                // StandardIndex must lie inside both axis arrays, or the indexing below throws
                // IndexOutOfRangeException.
                data.GetAxisByType(DimensionTypes.Concentration, out var axisConcentration);
                data.GetAxisByType(DimensionTypes.RawIntensity, out var axisRawIntensity);
                axisConcentration.GetData(out double[] doublesConc);
                axisRawIntensity.GetData(out double[] doublesAbs);
                var concentration = doublesConc[spectralData.StandardIndex];
                var absorbance = doublesAbs[spectralData.StandardIndex];
                // The out lists receive all values from both axes, while items holds only the
                // standard's two values.
                concentrationList.AddRange(doublesConc);
                absorbanceList.AddRange(doublesAbs);
                // Items holds concentration then absorbance, each rounded to three decimals with
                // Math.Round's default midpoint-to-even rule; 0.4567 becomes 0.457.
                items.Add(Math.Round(concentration, 3));
                items.Add(Math.Round(absorbance, 3));
            }

            return items;
        }

        /// <summary>
        /// Same steps as the ColorimetricsSpectralData overload, reading IsStandard and
        /// StandardIndex from CustomSpectralData instead.
        /// </summary>
        public static List<object> GetStandardAnalysisResult(
            this CustomSpectralData customSpectralData,
            Dictionary<string, object> quantResults,
            out List<double> concentrationList,
            out List<double> absorbanceList)
        {
            concentrationList = new List<double>();
            absorbanceList = new List<double>();
            var items = new List<object>();
            if (!customSpectralData.IsStandard)
            {
                throw new Exception("Can not get analysis result from a none standard measurement.");
            }

            quantResults.TryGetValue("absconcpairs", out object value);
            if (value == null)
            {
                quantResults.TryGetValue("ConcentrationXYPairs", out value);
            }

            if (value != null)
            {
                var data = SerializationExtension.DeserializeDVFromString(value.ToString());
                if (data == null)
                {
                  return items;
                }

                data.GetAxisByType(DimensionTypes.Concentration, out var axisConcentration);
                data.GetAxisByType(DimensionTypes.RawIntensity, out var axisRawIntensity);
                axisConcentration.GetData(out double[] doublesConc);
                axisRawIntensity.GetData(out double[] doublesAbs);
                var concentration = doublesConc[customSpectralData.StandardIndex];
                var absorbance = doublesAbs[customSpectralData.StandardIndex];
                concentrationList.AddRange(doublesConc);
                absorbanceList.AddRange(doublesAbs);
                items.Add(Math.Round(concentration, 3));
                items.Add(Math.Round(absorbance, 3));
            }

            return items;
        }

        /// <summary>
        /// Same filtering as the single-argument ToValueList, except the range comes from the
        /// application type, and any type not listed uses the general 190–850 range. For
        /// "ProteinBCA", an item whose TbValue is 500 is kept and one at 400 is dropped.
        /// </summary>
        public static List<double> ToValueList(this ObservableCollection<WavelengthContainer> containers, string applicationType)
        {
          var list = new List<double>();

          Predicate<double> validWl;
          switch (applicationType)
            {
                case "NucleicAcid":
                    validWl = IsValidNucleicAcidBaseline;
                    break;
                case "ProteinA205":
                case "ProteinA280":
                    validWl = IsValidProteinBaseline;
                    break;
                case "MicroArray":
                    validWl = IsValidMicroArrayAnalysisCorrection;
                    break;
                case "ProteinBCA":
                    validWl = IsValidProteinBCABaseline;
                    break;
                case "ProteinBradford":
                    validWl = IsValidProteinBradfordBaseline;
                    break;
                case "ProteinLowry":
                    validWl = IsValidProteinLowryBaseline;
                    break;
                case "ProteinPierce660nm":
                    validWl = IsValidProteinPierce660NmBaseline;
                    break;
                default:
                    validWl = IsValidWavelength;
                    break;
            }

          foreach (var item in containers)
          {
            if (item.Hz != null)
            {
              if (item.TbValue != null)
              {
                if (validWl.Invoke(item.TbValue.Value))
                {
                  list.Add(item.Hz.Value);
                }
              }
            }
          }

          return list;
        }

      /// <summary>
      /// Returns false at the first item whose TbValue is outside the range for the application
      /// type. Items with no TbValue are skipped and Hz is not read, so an empty collection gives
      /// true.
      /// </summary>
      public static bool IsValidWavelengths(this ObservableCollection<WavelengthContainer> containers, string applicationType)
      {
        Predicate<double> validWl;
        switch (applicationType)
        {
          case "NucleicAcid":
            validWl = IsValidNucleicAcidBaseline;
            break;
          case "ProteinA205":
          case "ProteinA280":
            validWl = IsValidProteinBaseline;
            break;
          case "MicroArray":
            validWl = IsValidMicroArrayAnalysisCorrection;
            break;
          case "ProteinsAndLabels":
            validWl = IsValidProteinsAndLabelsAnalysisCorrection;
            break;
          case "ProteinBCA":
            validWl = IsValidProteinBCABaseline;
            break;
          case "ProteinBradford":
            validWl = IsValidProteinBradfordBaseline;
            break;
          case "ProteinLowry":
            validWl = IsValidProteinLowryBaseline;
            break;
          case "ProteinPierce660nm":
            validWl = IsValidProteinPierce660NmBaseline;
            break;
          default:
            validWl = IsValidWavelength;
            break;
        }

        foreach (var item in containers)
        {
          if (item.TbValue != null)
          {
            if (!validWl.Invoke(item.TbValue.Value))
            {
              return false;
            }
          }
        }

        return true;
      }
    }
    #endregion
}
