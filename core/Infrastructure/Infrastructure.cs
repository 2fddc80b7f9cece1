using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using Pegasus.Common.Contracts.MeasureEngine;
using Prism.Commands;
using Prism.Events;
using SecurityInterfaces;

namespace Pegasus.Client.Core.Infrastructure
{
    public enum InstrumentMeasureStatus
    {
        PowerOn,
        Initializing,
        Ready,
        DoingPreMeansureBlank,
        PreMeasureBlanked,
        PostMeasureBlanked,
        DoingSample,
        PostMeasureSampled,
        DoingExperimentEnd,
        Exception,
        ConnectionError
    }

    /// <summary>
    /// The views a screen announces when it opens.
    /// </summary>
    public enum ApplicationViewName
    {
        Home,
        UVVis_Quant,
        Chemometrics,
        Custom_Quant,
        Proteins280,
        Proteins205,
        Nucleic_Acid,
        Nucleic_Acid_dsDNA,
        Nucleic_Acid_ssDNA,
        Nucleic_Acid_RNA,
        Nucleic_Acid_Custom,
        Nucleic_Acid_oDNA,
        Nucleic_Acid_oRNA,
        Microarray,
        Label_General,
        Label_ProteinBCA,
        Label_ProteinLowry,
        Label_ProteinBradford,
        Label_ProteinPIERCE660nm,
        Label_Colorimetrics
    }

    /// <summary>
    /// Settings of the running client, shared by all screens.
    /// </summary>
    public static class GlobalSettings
    {
        public static ISecurityService SecurityService { get; set; }

        public static bool HasNoSecurity { get; set; }

        public static bool ShowCleanAndSampleNotification { get; set; } = true;

        /// <summary>
        /// The view an ended experiment returns to.
        /// </summary>
        public static string DashboardName { get; set; } = "DashboardView";

        public static bool UseCuvette { get; set; }

        public static string CurrentApplicationType { get; set; }

        public static string CurrentApplicationMajorType { get; set; }
    }

    /// <summary>
    /// The stored instrument configuration; the cuvette settings dialog changes it.
    /// </summary>
    public static class ConfigurationData
    {
        public static bool UseCuvette { get; set; }

        /// <summary>
        /// Whether the instrument has the cuvette option.
        /// </summary>
        public static bool CuvetteOption { get; set; } = true;

        public static bool HeatTo37 { get; set; }

        /// <summary>
        /// Whether the light control is in the home page state; a screen leaves at once when not.
        /// </summary>
        public static bool IsLCOnHomePage { get; set; } = true;
    }

    public static class Extensions
    {
        /// <summary>
        /// The UI thread's dispatcher, set by a host that has one. Without it (a console host,
        /// tests) RunOnUI runs the action inline.
        /// </summary>
        public static Dispatcher UIDispatcher { get; set; }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Runs the action on the UI thread and returns when it is done.
        /// </summary>
        public static void RunOnUI(Action action)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(DispatcherPriority.Normal, action);
            }
        }
    }
}

namespace Pegasus.Client.Core.Infrastructure.Commands
{
    /// <summary>
    /// Commands of the whole client that the open screen registers its own commands with.
    /// </summary>
    public static class CompositeCommands
    {
        public static CompositeCommand DoBlankCommand { get; } = new CompositeCommand();

        public static CompositeCommand DoSampleCommand { get; } = new CompositeCommand();
    }
}

namespace Pegasus.Client.Core.Infrastructure.Events
{
    /// <summary>
    /// The popup layer closes: the host publishes the user's choice ("retry"); the client publishes
    /// the name of the dialog to close, or an empty string for all it shows.
    /// </summary>
    public class PopupLayerCloseEvent : PubSubEvent<string>
    {
    }

    public class ApplicationChangeEvent : PubSubEvent<ApplicationViewName>
    {
    }
}

namespace Pegasus.Client.Core.Infrastructure.Services
{
    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    /// <summary>
    /// Queues work on a dispatcher, which runs it when the dispatcher's thread gets to it.
    /// </summary>
    public class DispatcherService : IDispatcherService
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherService(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void BeginInvoke(Action action)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }

    public class ServicesChecker
    {
        public bool IsPassed { get; private set; }

        /// <summary>
        /// The screens need the measure server: it passes while that is connected.
        /// </summary>
        public void Check()
        {
            IsPassed = ConnectionState.Current.IsMeasureServerConnected;
        }
    }

    public class ServicesTroubleshooter
    {
        public ServicesChecker ServicesChecker { get; } = new ServicesChecker();

        /// <summary>
        /// Checks the services; the client cannot restart a service itself, so a failed check is
        /// left for the next call.
        /// </summary>
        public Task CheckAndTryFixingAsync()
        {
            ServicesChecker.Check();
            return Task.CompletedTask;
        }
    }
}
