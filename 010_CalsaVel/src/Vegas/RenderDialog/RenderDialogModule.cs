/*
 * Registers four Tools commands that each open the render dialog in a different mode: default,
 * render to new track, render to new take, and prerender. InitializeModule stores the Vegas
 * object, applies its culture, then wires persistence, commands and analytics. Invoking a command
 * loads persisted settings, builds a fresh controller and dialog from that command's
 * configuration, shows the dialog modally, and saves afterwards. Each mode also has a process-wide
 * SessionDialogState, kept current from the controller's RenderSettings changes.
 */
using System;
using Persist = CalsaVel.Vegas.RenderDialog.Persistence;
using System.Collections;
using System.Globalization;
using System.Windows.Interop;
using CalsaVel.Vegas.RenderDialog.VegasWrapper;
using System.ComponentModel;

namespace CalsaVel.Vegas.RenderDialog {
    public class RenderDialogModule : ICustomCommandModule {
        /// <summary>
        /// Set by InitializeModule and read by every controller factory and by HandleInvoked, so
        /// commands work only after initialization.
        /// </summary>
        internal Vegas _vegas;
        /// <summary>
        /// The four command objects exist from construction; InitializeCommands fills in their
        /// display names and handlers, and GetCustomCommands hands them out.
        /// </summary>
        CustomCommand _openRenderDialogGuiCommand = new CustomCommand(CommandCategory.Tools, "RenderDialog");
        CustomCommand _openRenderDialogToNewTrackGuiCommand = new CustomCommand(CommandCategory.Tools, "RenderDialogToNewTrack");
        CustomCommand _openRenderDialogToNewTakeGuiCommand = new CustomCommand(CommandCategory.Tools, "RenderDialogToNewTake");
        CustomCommand _openRenderDialogPrerenderGuiCommand = new CustomCommand(CommandCategory.Tools, "RenderDialogPrerender");

        public void InitializeModule(Vegas vegas)
        {
            _vegas = vegas;
            // Sets the culture for the current thread before anything else is built, so later
            // formatting and parsing on this thread follow the application's culture.
            CultureInfo.CurrentCulture = _vegas.AppCultureInfo;

            InitializePersistence();
            InitializeCommands();
            InitializeAnalytics();
        }

        void InitializePersistence()
        {
            // The handlers stay attached to the static LoadTriggered and SaveTriggered events.
            // Calling InitializeModule a second time would attach a second pair, and each event
            // would then run twice.
            var persistence = new PersistenceLoadSave(_vegas);
            Persist.LoadTriggered += persistence.Load;
            Persist.SaveTriggered += persistence.Save;
        }

        void InitializeCommands() {
            _openRenderDialogGuiCommand.DisplayName = Localization.RenderDialog.Title;
            // The configuration object is captured once and reused on every invocation. A fresh
            // controller is still made each time through CreateControllerCallback. The default
            // mode sets no title, button text or renderer filter, leaving those at the
            // configuration's defaults.
            _openRenderDialogGuiCommand.Invoked += CreateCommandCallback(new RenderDialogConfiguration {
                CreateControllerCallback = CreateDefaultController
            });
            // All four commands set CanAddToMenu to false.
            _openRenderDialogGuiCommand.CanAddToMenu = false;

            _openRenderDialogToNewTrackGuiCommand.DisplayName = Localization.RenderDialog.TitleToNewTrack;
            _openRenderDialogToNewTrackGuiCommand.Invoked += CreateCommandCallback(new RenderDialogConfiguration {
                DialogTitle = Localization.RenderDialog.TitleToNewTrack,
                CreateControllerCallback = CreateToNewTrackController,
                RendererFilter = RendererFilterFunctions.Mode.RenderToTrackFilter
            });
            _openRenderDialogToNewTrackGuiCommand.CanAddToMenu = false;

            _openRenderDialogToNewTakeGuiCommand.DisplayName = Localization.RenderDialog.TitleToNewTake;
            _openRenderDialogToNewTakeGuiCommand.Invoked += CreateCommandCallback(new RenderDialogConfiguration {
                DialogTitle = Localization.RenderDialog.TitleToNewTake,
                CreateControllerCallback = CreateToNewTakeController,
                RendererFilter = RendererFilterFunctions.Mode.RenderToTakeFilter
            });
            _openRenderDialogToNewTakeGuiCommand.CanAddToMenu = false;

            _openRenderDialogPrerenderGuiCommand.DisplayName = Localization.RenderDialog.TitlePrerender;
            _openRenderDialogPrerenderGuiCommand.Invoked += CreateCommandCallback(new RenderDialogConfiguration {
                DialogTitle = Localization.RenderDialog.TitlePrerender,
                RenderButtonText = Localization.RenderDialog.SelectButtonText,
                CreateControllerCallback = CreatePrerenderController,
                RendererFilter = RendererFilterFunctions.Mode.PrerenderFilter
            });
            _openRenderDialogPrerenderGuiCommand.CanAddToMenu = false;
        }

        void InitializeAnalytics() {
            Analytics.Initialize(Analytics.CreateDefaultTracker());
        }

        /// <summary>
        /// One state object per dialog mode, created once and kept for the life of the process. It
        /// is separate from the Persist settings that HandleInvoked loads and saves.
        /// </summary>
        public static class SessionDialogCache {
            public static SessionDialogState Default { get; } = new SessionDialogState();
            public static SessionDialogState NewTrack { get; } = new SessionDialogState();
            public static SessionDialogState NewTake { get; } = new SessionDialogState();
            public static SessionDialogState Prerender { get; } = new SessionDialogState();
        }

        public ICollection GetCustomCommands()
        {
            return new[] { _openRenderDialogGuiCommand,
                           _openRenderDialogToNewTrackGuiCommand,
                           _openRenderDialogToNewTakeGuiCommand,
                           _openRenderDialogPrerenderGuiCommand };
        }

        /// <summary>
        /// Enables loop-region and project-rotation options according to the current Vegas state
        /// when a controller is created. The mode-specific factories call this first and only then
        /// switch options off, so their overrides win.
        /// </summary>
        static void SetupAvailableRenderOptions(AvailableRenderOptions options, IVegas vegasWrapper) {
            options.UseLoopRegion = vegasWrapper.HasLoopRegion;
            options.UseProjectRotation = vegasWrapper.Project.Video.HasOutputRotation;
        }

        /// <summary>
        /// On each RenderSettings change, copies the new template, directory or filename format
        /// into the state returned by GetSessionState. GetSessionState is read when the event
        /// fires, not when the handler is attached. A null delegate or a null state skips the
        /// update, and any other property name is ignored. The filename format is stored in the
        /// form returned by FilenameTokenMigrator.ToCanonical.
        /// </summary>
        static void CreateSessionState(RenderDialogController controller) {
            controller.RenderSettings.PropertyChanged += (sender, args) => {
                var sessionState = controller.GetSessionState?.Invoke();
                if(sessionState == null) return;
                switch(args.PropertyName) {
                    case nameof(RenderSettings.RenderTemplateItem):
                        sessionState.Template = controller.RenderSettings.RenderTemplateItem;
                        break;
                    case nameof(RenderSettings.TargetDirectory):
                        sessionState.TargetDirectory = controller.RenderSettings.TargetDirectory;
                        break;
                    case nameof(RenderSettings.TargetFileNameFormat):
                        sessionState.TargetFileNameFormat = FilenameTokenMigrator.ToCanonical(
                            controller.RenderSettings.TargetFileNameFormat);
                        break;
                }
            };
        }

        RenderDialogController CreateDefaultController() {
            // Each controller gets its own wrapper around the same Vegas object, and the render
            // handler below captures that wrapper.
            IVegas vegasWrapper = new VegasWrapper.Vegas(_vegas);
            var controller = new RenderDialogController(vegasWrapper, Persist.Settings);
            controller.GetSessionState = () => SessionDialogCache.Default;
            controller.RenderTriggered += settings => Rendering.RenderDefault(vegasWrapper, settings);
            CreateSessionState(controller);
            SetupAvailableRenderOptions(controller.RenderSettings.RenderOptionAvailability, vegasWrapper);
            return controller;
        }

        RenderDialogController CreateToNewTrackController() {
            IVegas vegasWrapper = new VegasWrapper.Vegas(_vegas);
            var controller = new RenderDialogController(vegasWrapper, Persist.NewTrackSettings);
            controller.GetSessionState = () => SessionDialogCache.NewTrack;
            // The new-track, new-take and prerender modes hand their settings to
            // Rendering.FillVegasRenderArgs. Only the default mode calls Rendering.RenderDefault.
            controller.RenderTriggered += Rendering.FillVegasRenderArgs;
            CreateSessionState(controller);
            SetupAvailableRenderOptions(controller.RenderSettings.RenderOptionAvailability, vegasWrapper);
            // Runs after SetupAvailableRenderOptions, so only file swapping is turned off for this
            // mode.
            controller.RenderSettings.RenderOptionAvailability.SwapFiles = false;
            return controller;
        }

        RenderDialogController CreateToNewTakeController() {
            IVegas vegasWrapper = new VegasWrapper.Vegas(_vegas);
            var controller = new RenderDialogController(vegasWrapper, Persist.NewTakeSettings);
            controller.GetSessionState = () => SessionDialogCache.NewTake;
            controller.RenderTriggered += Rendering.FillVegasRenderArgs;
            CreateSessionState(controller);
            SetupAvailableRenderOptions(controller.RenderSettings.RenderOptionAvailability, vegasWrapper);
            controller.RenderSettings.RenderOptionAvailability.UseLoopRegion = false;
            controller.RenderSettings.RenderOptionAvailability.StretchToFill = false;
            controller.RenderSettings.RenderOptionAvailability.UseProjectRotation = false;
            controller.RenderSettings.RenderOptionAvailability.UseChannelMapping = false;
            controller.RenderSettings.RenderOptionAvailability.IncludeMarkers = false;
            controller.RenderSettings.RenderOptionAvailability.SaveProjectPathLink = false;
            controller.RenderSettings.RenderOptionAvailability.GenerateLoudnessLog = false;
            controller.RenderSettings.RenderOptionAvailability.SwapFiles = false;
            controller.RenderSettings.RenderOptionAvailability.UseAutoReframe = false;
            // Besides disabling most render options, new-take mode also turns off video filtering
            // in the controller.
            controller.FilterAvailability.Video = false;
            return controller;
        }

        RenderDialogController CreatePrerenderController() {
            IVegas vegasWrapper = new VegasWrapper.Vegas(_vegas);
            var controller = new RenderDialogController(vegasWrapper, Persist.PrerenderSettings);
            controller.GetSessionState = () => SessionDialogCache.Prerender;
            controller.RenderTriggered += Rendering.FillVegasRenderArgs;
            CreateSessionState(controller);
            SetupAvailableRenderOptions(controller.RenderSettings.RenderOptionAvailability, vegasWrapper);
            // Prerender disables the output file on the settings themselves, not only in the
            // availability flags.
            controller.RenderSettings.OutputFileEnabled = false;
            controller.RenderSettings.RenderOptionAvailability.UseLoopRegion = false;
            controller.RenderSettings.RenderOptionAvailability.StretchToFill = false;
            controller.RenderSettings.RenderOptionAvailability.UseProjectRotation = false;
            controller.RenderSettings.RenderOptionAvailability.UseChannelMapping = false;
            controller.RenderSettings.RenderOptionAvailability.IncludeMarkers = false;
            controller.RenderSettings.RenderOptionAvailability.SaveProjectPathLink = false;
            controller.RenderSettings.RenderOptionAvailability.GenerateLoudnessLog = false;
            controller.RenderSettings.RenderOptionAvailability.SwapFiles = false;
            controller.RenderSettings.RenderOptionAvailability.UseAutoReframe = false;
            return controller;
        }

        RenderDialog CreateRenderDialog(RenderDialogConfiguration config) {
            // Steps run in a fixed order: controller, analytics hookup, demo filter flag, dialog,
            // tabs, restoring the last template, and finally dialog persistence.
            var controller = config.CreateControllerCallback();
            AnalyticsConnector.Connect(controller);
            // DemoFilter is static, so this flag is shared and is reset from the current
            // controller each time a dialog is built.
            RenderTemplateItemFilter.DemoFilter.IsActive = controller.Vegas.IsDemoMode;
            var dialog = new RenderDialog(controller);
            dialog.Title = config.DialogTitle;
            dialog.RenderButtonText = config.RenderButtonText;
            var factory = new TabFactory(controller, config.RendererFilter);
            dialog.Tabs.Add(factory.CreateSearchFilterTab());
            dialog.Tabs.Add(factory.CreateFavoritesTab());
            // The Recent and Image tabs are added only when the factory reports content for them,
            // so tab positions shift between openings.
            if(factory.HasRecentTemplates())
                dialog.Tabs.Add(factory.CreateRecentTab());
            dialog.Tabs.Add(factory.CreateUsecaseTab());
            dialog.Tabs.Add(factory.CreateVideoTab());
            if(factory.HasImageRenderer())
                dialog.Tabs.Add(factory.CreateImageTab());
            dialog.Tabs.Add(factory.CreateAudioTab());
            // Restores the last used template only after every tab has been added.
            controller.RestoreLastUsedRenderTemplate();
            dialog.InitializePersistence();
            return dialog;
        }

        void HandleInvoked(object sender, EventArgs args, RenderDialogConfiguration config) {
            try {
                // Load runs before the controller is built from the Persist settings objects.
                Persist.Load();
                var renderDialog = CreateRenderDialog(config);
                // Sets the Win32 owner of the WPF dialog to the Vegas main window handle, so the
                // modal dialog belongs to that window.
                WindowInteropHelper wndHelper = new WindowInteropHelper(renderDialog);
                wndHelper.Owner = _vegas.MainWindow.Handle;
                // ShowDialog blocks until the dialog closes. Save then runs only after a normal
                // close; if any earlier step throws, Save is skipped and only the exception
                // message is logged.
                renderDialog.ShowDialog();
                Persist.Save();
            } catch(Exception e) {
                _vegas.LogEvent("OpenRenderScreenCmd Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Wraps HandleInvoked in an EventHandler that closes over one configuration, so each
        /// command always opens its own mode.
        /// </summary>
        EventHandler CreateCommandCallback(RenderDialogConfiguration config) =>
            (sender, args) => HandleInvoked(sender, args, config);
    }
}
