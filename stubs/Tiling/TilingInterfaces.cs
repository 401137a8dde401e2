// Replaces the tile acquisition library's interface part (RENDARIO.Applications.Tiling.Interfaces):
// the tile acquisition contract that XtTileAcquisitionJobEngine drives, and its event arguments.
using System;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    /// <summary>What a tile acquisition is doing.</summary>
    public enum TileAcquisitionState { Idle, Running, Stopping, Stopped, Completed, Error }

    /// <summary>
    /// A tile acquisition: Run starts acquiring a tile set on a worker and returns at once; the
    /// events report each tile and the end (Completed, Stopped or TileError).
    /// </summary>
    public partial interface ITileAcquisition
    {
        /// <summary>Starts acquiring; images go to tempFolder.</summary>
        void Run(RENDARIO.Applications.Tiling.Framework.TileSetDefinition definition, string tempFolder, string projectFolder);

        /// <summary>Asks the acquisition to end after the tile it is working on.</summary>
        void Stop();

        event EventHandler Started;
        event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;
        event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        event EventHandler<TileStartEventArgs> TileStart;
        event EventHandler<TileAcquiredEventArgs> TileAcquired;
        event EventHandler<TileFinishEventArgs> TileFinish;
        event EventHandler<TileErrorEventArgs> TileError;
        event EventHandler Stopped;
        event EventHandler Completed;
        event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;
    }

    /// <summary>A tile of the set, by zero-based row and column.</summary>
    public partial class TileEventArgs : EventArgs
    {
        public TileEventArgs(uint row, uint column)
        {
            Row = row;
            Column = column;
        }

        public uint Row { get; private set; }
        public uint Column { get; private set; }
    }

    public partial class TileStartEventArgs : TileEventArgs
    {
        public TileStartEventArgs(uint row, uint column) : base(row, column) { }
    }

    public partial class TileFinishEventArgs : TileEventArgs
    {
        public TileFinishEventArgs(uint row, uint column) : base(row, column) { }
    }

    /// <summary>One image of a tile: raised once per channel.</summary>
    public partial class TileAcquiredEventArgs : TileEventArgs
    {
        public TileAcquiredEventArgs(uint row, uint column, int channelIndex, string filename) : base(row, column)
        {
            ChannelIndex = channelIndex;
            Filename = filename;
        }

        public int ChannelIndex { get; private set; }
        public string Filename { get; private set; }
    }

    /// <summary>The acquisition failed at the given tile; it ends there.</summary>
    public partial class TileErrorEventArgs : TileEventArgs
    {
        public TileErrorEventArgs(uint row, uint column, Exception exception) : base(row, column)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public partial class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(TileAcquisitionState oldState, TileAcquisitionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public TileAcquisitionState OldState { get; private set; }
        public TileAcquisitionState NewState { get; private set; }
    }

    /// <summary>The activity text; it may hold {0} for the current tile.</summary>
    public partial class ActivityDescriptionChangedEventArgs : EventArgs
    {
        public ActivityDescriptionChangedEventArgs(string activityDescription)
        {
            ActivityDescription = activityDescription;
        }

        public string ActivityDescription { get; private set; }
    }

    public partial class StageRotationCalibrationChangedEventArgs : EventArgs
    {
        public StageRotationCalibrationChangedEventArgs(bool calibrationIsSet)
        {
            CalibrationIsSet = calibrationIsSet;
        }

        public bool CalibrationIsSet { get; private set; }
    }
}
