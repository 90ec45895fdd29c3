// The example host: does the shell's part and no more. It builds the container, registers the
// stand-in SDT instrument and services, loads the module by its type name as the shell loads
// a module, initializes it and resolves every view model the module registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.InstrumentMercuryTypes.Actions.Commands.AutoSampler;
using CalroVex.InstrumentMercurySdt;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryCommonViewModels.ViewModel;
using CalroVex.MercurySDTCalibrationService;
using CalroVex.PrismUtility;
using Prism.Regions;
using Unity;

namespace CalroVex.MercurySdtViewModels.Example
{
    /// <summary>
    /// BuildContainer has to run before LoadModule. It sets the static Module.Container, which the
    /// module's Register calls and every view model's Resolve go through.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The name is assembly-qualified, so Type.GetType can load the module's assembly from it.
        /// With throwOnError true, a missing assembly or type throws instead of giving null.
        /// </summary>
        public const string ModuleTypeName = "CalroVex.MercurySdtViewModels.Module, CalroVex.MercurySdtViewModels";

        /// <summary>The container with the connected, online SDT instrument and the host's services.</summary>
        public static IUnityContainer BuildContainer()
        {
            var container = new UnityContainer();
            Module.Container = container;

            // Four tray locations give a tare table for locations 1 to 4. The autosampler keeps
            // these positions as its manufacturer defaults and copies them as its user points.
            var instrument = new SDTInstrument(4, new AutoSamplerPositionData
            {
                ArmHomeAngle = 0, ArmFurnaceAngle = 90, LiftTrayHeight = 12.5, LiftFurnaceHeight = 48
            }) { IsConnected = true };
            // While offline, the instrument refuses calibrations, tares, furnace resets and room
            // temperature commands. This is set before anything subscribes, so its change
            // notification reaches no one.
            instrument.Cortex.IsOnline = true;
            instrument.Cortex.NodeInitialized = true;
            var applicationService = new ApplicationService
            {
                DefaultSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Calibrations")
            };

            // Instance registrations, so every resolve returns these same objects. The same
            // instrument is also passed to the calibration service and the tray model, so all of
            // them share one state.
            container.RegisterInstance<IMercuryInstrument>(instrument);
            container.RegisterInstance<IApplicationService>(applicationService);
            container.RegisterInstance<INotificationService>(new NotificationService());
            container.RegisterInstance<ITestService>(new TestService(applicationService));
            container.RegisterInstance<IUnitsService>(new UnitsService());
            container.RegisterInstance<ICalibrationService>(new SdtCalibrationService(instrument));
            container.RegisterInstance<IRegionManager>(new RegionManager());
            // Registered by its concrete type, which is what a ViewModel<TrayConfigModel>
            // resolves. There are four alumina pans to match the four locations; odd numbers sit
            // on the sample sensor and even on the reference: 1 Sample, 2 Reference, 3 Sample, 4
            // Reference.
            container.RegisterInstance(new TrayConfigModel(instrument)
            {
                Tray = Enumerable.Range(1, 4).Select(number => new TrayPan
                {
                    PanNumber = number,
                    PanType = MercuryPanTypesEnum.Alumina,
                    SensorPosition = number % 2 == 1 ? MercurySensorLocation.Sample : MercurySensorLocation.Reference
                }).ToList()
            });
            return container;
        }

        /// <summary>Loads and initializes the module; returns the interfaces it registered.</summary>
        public static List<Type> LoadModule(IUnityContainer container)
        {
            // A snapshot of the host's registrations, so that the Except below keeps only the
            // types that Initialize added.
            var before = container.Registrations.Select(registration => registration.RegisteredType).ToList();
            var module = (Module)Activator.CreateInstance(Type.GetType(ModuleTypeName, true));
            module.Initialize();
            // Except is a set difference. A type registered twice appears once, and a type the
            // host had already registered is left out even if the module registers it again.
            return container.Registrations.Select(registration => registration.RegisteredType).Except(before).ToList();
        }

        public static int Main()
        {
            var container = BuildContainer();
            foreach (var registered in LoadModule(container))
            {
                // Resolving runs the view model's constructor, so a missing dependency throws
                // here. Nothing catches it, so Main ends with the exception instead of returning
                // 0.
                Console.WriteLine(registered.Name + " -> " + container.Resolve(registered).GetType().Name);
            }
            return 0;
        }
    }
}
