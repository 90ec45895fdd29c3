// Stand-in for the SDT instrument, a device: a plain in-memory model of the state the view
// models read and drive (online state, active calibrations, tare table, furnace hours,
// autosampler points, live signals). No hardware and no protocol behind it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercury.Nodes;
using CalroVex.InstrumentMercuryTypes.Actions.Commands.AutoSampler;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentMercuryTypesSdt;
using CalroVex.InstrumentMercuryTypesSdt.Actions.Commands.CORTEX;
using CalroVex.InstrumentMercurySdt.Nodes;
using CalroVex.InstrumentMercurySdt.Nodes.Transducer;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    public enum CalibrationTypes { HeatFlow, DualDeltaT, DualWeight, Cell, Temperature, Baseline, Weight, RevHeatCap, ECAL, RoomTemp }

    public enum MercuryProcedureRunStatus { Idle, Running }

    public enum MercuryProcedureType { TemperatureDsc }

    public enum MercuryTestStatus { Diagnostic, Complete }

    public enum InstrumentCommandResult { Succeeded, Failed }

    [Flags]
    public enum MercuryProgressModeEnum { Manual = 1, Busy = 2 }

    public enum MercurySensorLocation { Sample, Reference }

    public static class MercuryProgressModeEnumExtensions
    {
        public static bool isSet(this MercuryProgressModeEnum mode, MercuryProgressModeEnum flag) => (mode & flag) == flag;
    }

    public interface ITareablePan
    {
        bool SelectedForTare { get; set; }
    }

    public interface IMercuryCalibration : ICloneable
    {
        Guid GUID { get; }
        CalibrationTypes CalibrationType { get; }
    }

    public class MercuryCalibration : IMercuryCalibration
    {
        public MercuryCalibration(CalibrationTypes calibrationType)
        {
            CalibrationType = calibrationType;
            GUID = Guid.NewGuid();
        }

        public Guid GUID { get; set; }
        public CalibrationTypes CalibrationType { get; }
        public object Clone() => MemberwiseClone();
    }

    public interface IMercuryInstrument
    {
        bool IsConnected { get; }
        CortexNode Cortex { get; }
        MercuryNode Transducer { get; }
        MercuryNode AutoSampler { get; }
        MercuryCommandReply SendCommand(object command, object callback);
        MercuryProcedure GetProcedureOfType(MercuryProcedureType procedureType, double upperLimit, double lowerLimit);
    }
}

namespace CalroVex.InstrumentSupport.TrayAndPans
{
    public enum MercuryPanTypesEnum { UnknownPan, Alumina, Platinum }

    public class TrayPan : ITareablePan
    {
        public int PanNumber { get; set; }
        public MercuryPanTypesEnum PanType { get; set; }
        public MercurySensorLocation SensorPosition { get; set; }
        public bool SelectedForTare { get; set; }
    }
}

namespace CalroVex.MercuryDeviceSupport
{
    /// <summary>What the instrument answers to a command.</summary>
    public class MercuryCommandReply
    {
        public MercuryCommandReply(InstrumentCommandResult result, object response)
        {
            Result = result;
            Response = response;
        }

        public InstrumentCommandResult Result { get; }
        public object Response { get; }
    }
}

namespace CalroVex.InstrumentMercury
{
    public class MercuryProcedure
    {
        public MercuryProcedure(MercuryProcedureType procedureType, double upperLimit, double lowerLimit)
        {
            ProcedureType = procedureType;
            UpperLimit = upperLimit;
            LowerLimit = lowerLimit;
        }

        public MercuryProcedureType ProcedureType { get; }
        public double UpperLimit { get; }
        public double LowerLimit { get; }
    }
}

namespace CalroVex.InstrumentMercury.Nodes
{
    public abstract class MercuryNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class CortexNode : MercuryNode
    {
        private bool _isOnline;
        private MercuryProgressModeEnum _progressMode = MercuryProgressModeEnum.Manual;

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                if (_isOnline == value) return;
                _isOnline = value;
                RaisePropertyChanged("IsOnline");
            }
        }

        public bool NodeInitialized { get; set; }

        public MercuryProcedureRunStatus ProcedureRunStatus { get; set; }

        public MercuryProgressModeEnum ProgressMode
        {
            get => _progressMode;
            set
            {
                var busyChanged = _progressMode.isSet(MercuryProgressModeEnum.Busy) != value.isSet(MercuryProgressModeEnum.Busy);
                _progressMode = value;
                RaisePropertyChanged("ProgressMode");
                if (busyChanged) RaisePropertyChanged("InstrumentIsBusy");
            }
        }

        /// <summary>The calibration active on the instrument, by type.</summary>
        public Dictionary<CalibrationTypes, IMercuryCalibration> Calibrations { get; } = new Dictionary<CalibrationTypes, IMercuryCalibration>();

        public IMercuryCalibration GetCalibration(CalibrationTypes calibrationType) =>
            Calibrations.TryGetValue(calibrationType, out var calibration) ? calibration : null;

        /// <summary>Sends a copy of the calibration; false when the instrument is offline.</summary>
        public bool SetCalibration(IMercuryCalibration calibration)
        {
            if (!IsOnline) return false;
            Calibrations[calibration.CalibrationType] = (IMercuryCalibration)calibration.Clone();
            RaiseCalibrationChanged(calibration.CalibrationType);
            return true;
        }

        public void UnsetCalibration(CalibrationTypes calibrationType)
        {
            if (Calibrations.Remove(calibrationType)) RaiseCalibrationChanged(calibrationType);
        }

        private void RaiseCalibrationChanged(CalibrationTypes calibrationType)
        {
            if (calibrationType == CalibrationTypes.ECAL) RaisePropertyChanged("Ecal");
            if (calibrationType == CalibrationTypes.RoomTemp) RaisePropertyChanged("RoomTemperature");
        }

        public MercuryRealTimeSignalsStatus RealTimeSignalsStatus { get; private set; } = new MercuryRealTimeSignalsStatus();

        public event EventHandler RealTimeSignalStatusChanged;

        /// <summary>A new set of live signals arrives from the instrument.</summary>
        public void ReceiveSignals(List<float> signals)
        {
            RealTimeSignalsStatus = new MercuryRealTimeSignalsStatus { SignalList = signals };
            RealTimeSignalStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace CalroVex.InstrumentMercuryTypes.Statuses
{
    public class MercuryRealTimeSignalsStatus
    {
        public List<float> SignalList { get; set; }
    }
}

namespace CalroVex.InstrumentMercuryTypes.Actions.Commands.AutoSampler
{
    /// <summary>The autosampler's calibration points.</summary>
    public class AutoSamplerPositionData
    {
        public double ArmHomeAngle { get; set; }
        public double ArmFurnaceAngle { get; set; }
        public double LiftTrayHeight { get; set; }
        public double LiftFurnaceHeight { get; set; }

        public AutoSamplerPositionData Copy() => (AutoSamplerPositionData)MemberwiseClone();
    }
}

namespace CalroVex.InstrumentMercuryTypesSdt
{
    /// <summary>One tray location in the instrument's tare table.</summary>
    public class SDTTareItem
    {
        public int TrayLocation { get; set; }
        public MercuryPanTypesEnum PanType { get; set; }
        public MercurySensorLocation SensorLocation { get; set; }
        public bool SelectForTare { get; set; }
        public bool Tared { get; set; }

        public SDTTareItem Copy() => (SDTTareItem)MemberwiseClone();
    }
}

namespace CalroVex.InstrumentMercuryTypesSdt.Actions.Commands.CORTEX
{
    public class SDTCmdGetEcalResponse : MercuryCalibration
    {
        public SDTCmdGetEcalResponse() : base(CalibrationTypes.ECAL)
        {
        }

        public double ReferenceTemperatureOffset { get; set; }
        public double DeltaTOffset { get; set; }
        public double FurnaceTemperatureOffset { get; set; }
    }

    public class SDTCmdGetRoomTempResponse : MercuryCalibration
    {
        public SDTCmdGetRoomTempResponse() : base(CalibrationTypes.RoomTemp)
        {
        }

        public double CorrectTemperature { get; set; }
        public double MeasuredTemperature { get; set; }
        public DateTime TimeApplied { get; set; }
    }

    public class SDTCmdGetRoomTempCommand
    {
    }

    public class SDTCmdGetFurnaceRoomTempCommand
    {
    }

    public class SDTCmdGetFurnaceRoomTempResponse
    {
        public double Temperature { get; set; }
    }
}

namespace CalroVex.InstrumentMercurySdt.Nodes.Transducer
{
    public interface ISDTTransducer
    {
        bool ResetFurnaceLife();
        bool ForceTare();
        void RefreshFurnaceTime();
    }
}

namespace CalroVex.InstrumentMercurySdt.Nodes
{
    public class SDTCortexNode : CortexNode
    {
        public double FurnaceRoomTemperature { get; set; }
    }

    public class SDTTransducer : MercuryNode, ISDTTransducer
    {
        private readonly CortexNode _cortex;
        private readonly List<SDTTareItem> _tareTable;
        private readonly Queue<SDTTareItem> _toTare = new Queue<SDTTareItem>();
        private int _tareCyclesRemaining;

        public SDTTransducer(CortexNode cortex, int trayLocations)
        {
            _cortex = cortex;
            _tareTable = Enumerable.Range(1, trayLocations).Select(location => new SDTTareItem { TrayLocation = location }).ToList();
            RefreshTareItems();
        }

        /// <summary>The tare table as last read from the instrument.</summary>
        public List<SDTTareItem> TareItems { get; private set; }

        public int TareCyclesRemaining
        {
            get => _tareCyclesRemaining;
            private set
            {
                _tareCyclesRemaining = value;
                RaisePropertyChanged("TareCyclesRemaining");
            }
        }

        /// <summary>The furnace's running hours as the instrument counts them.</summary>
        public double FurnaceRunHours { get; set; }

        /// <summary>The furnace hours as last read.</summary>
        public double FurnaceHours { get; private set; }

        public void RefreshTareItems() => TareItems = _tareTable.Select(item => item.Copy()).ToList();

        public void ApplyTrayConfiguration()
        {
            foreach (var item in TareItems)
            {
                var stored = Stored(item);
                stored.PanType = item.PanType;
                stored.SensorLocation = item.SensorLocation;
            }
        }

        public void StartTareCalibration()
        {
            foreach (var item in TareItems)
            {
                Stored(item).SelectForTare = item.SelectForTare;
                if (item.SelectForTare) _toTare.Enqueue(Stored(item));
            }
            TareCyclesRemaining = _toTare.Count;
            _cortex.ProgressMode = MercuryProgressModeEnum.Busy;
        }

        /// <summary>The instrument finishes taring the next pan; the tare ends after the last.</summary>
        public void CompleteTareCycle()
        {
            _toTare.Dequeue().Tared = true;
            TareCyclesRemaining = _toTare.Count;
            if (_toTare.Count == 0) _cortex.ProgressMode = MercuryProgressModeEnum.Manual;
        }

        public void StopTareCalibration()
        {
            _toTare.Clear();
            TareCyclesRemaining = 0;
            _cortex.ProgressMode = MercuryProgressModeEnum.Manual;
        }

        public void ClearTares() => _tareTable.ForEach(item => item.Tared = false);

        public void SelectAllTarePans() => TareItems.ForEach(item => item.SelectForTare = true);

        public void UnSelectAllTarePans() => TareItems.ForEach(item => item.SelectForTare = false);

        public bool ForceTare()
        {
            if (!_cortex.IsOnline) return false;
            _tareTable.ForEach(item => item.Tared = true);
            return true;
        }

        public bool ResetFurnaceLife()
        {
            if (!_cortex.IsOnline) return false;
            FurnaceRunHours = 0;
            RefreshFurnaceTime();
            return true;
        }

        public void RefreshFurnaceTime() => FurnaceHours = FurnaceRunHours;

        private SDTTareItem Stored(SDTTareItem item) => _tareTable.Find(stored => stored.TrayLocation == item.TrayLocation);
    }

    public class SDTASNode : MercuryNode
    {
        private readonly AutoSamplerPositionData _mfgDefaults;

        public SDTASNode(AutoSamplerPositionData mfgDefaults)
        {
            _mfgDefaults = mfgDefaults;
            UserCalibrationPoints = mfgDefaults.Copy();
        }

        public AutoSamplerPositionData UserCalibrationPoints { get; private set; }

        public void ApplyMfgDefaultsToUserCalibration() => UserCalibrationPoints = _mfgDefaults.Copy();

        public bool ApplyCalPointsToUserCalibration(AutoSamplerPositionData points)
        {
            if (points == null) return false;
            UserCalibrationPoints = points;
            return true;
        }
    }
}

namespace CalroVex.InstrumentMercurySdt
{
    public class SDTInstrument : IMercuryInstrument
    {
        public SDTInstrument(int trayLocations, AutoSamplerPositionData mfgDefaults)
        {
            Cortex = new SDTCortexNode();
            Transducer = new SDTTransducer(Cortex, trayLocations);
            AutoSampler = new SDTASNode(mfgDefaults);
        }

        public bool IsConnected { get; set; }

        public bool IsOnline => Cortex.IsOnline;

        public bool CanTare => IsConnected && !Cortex.ProgressMode.isSet(MercuryProgressModeEnum.Busy);

        public CortexNode Cortex { get; }

        public SDTTransducer Transducer { get; }

        public SDTTransducer SdtTransducer => Transducer;

        public SDTASNode AutoSampler { get; }

        MercuryNode IMercuryInstrument.Transducer => Transducer;

        MercuryNode IMercuryInstrument.AutoSampler => AutoSampler;

        /// <summary>Answers the room temperature commands while online; anything else fails.</summary>
        public MercuryCommandReply SendCommand(object command, object callback)
        {
            var cortex = (SDTCortexNode)Cortex;
            object response = null;
            if (cortex.IsOnline && command is SDTCmdGetRoomTempCommand)
                response = cortex.GetCalibration(CalibrationTypes.RoomTemp);
            if (cortex.IsOnline && command is SDTCmdGetFurnaceRoomTempCommand)
                response = new SDTCmdGetFurnaceRoomTempResponse { Temperature = cortex.FurnaceRoomTemperature };
            return new MercuryCommandReply(response == null ? InstrumentCommandResult.Failed : InstrumentCommandResult.Succeeded, response);
        }

        public MercuryProcedure GetProcedureOfType(MercuryProcedureType procedureType, double upperLimit, double lowerLimit) =>
            new MercuryProcedure(procedureType, upperLimit, lowerLimit);
    }
}
