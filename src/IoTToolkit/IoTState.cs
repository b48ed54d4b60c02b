/*
 * Data types for belt states uploaded by IoT modules and grouped by station, plus event argument
 * types that carry either a received state or an error message with its exception.
 */
using System;
using System.Collections.Generic;

namespace IoTToolkit
{
    /// <summary>
    /// Underlying values run from 0 for Low to 5 for Sleep, in declaration order.
    /// </summary>
    public enum SpeedType { Low, Medium, High, Four, Five, Sleep }

    /// <summary>
    /// IoT模块上传的皮带状态
    /// </summary>
    public class IoTState
    {
        public List<IoTStateItem> Items { get; set; } = new List<IoTStateItem>();
    }

    public class IoTStateItem
    {
        public ushort StationNo { get; set; }
        public List<ConveyorIOTState> ConveyorIOTStateList { get; set; } = new List<ConveyorIOTState>();
    }

    public class ConveyorIOTState
    {
        public ushort StationNo { get; set; }
        public int ConveyorNo { get; set; }
        public bool Running { get; set; }
        public SpeedType Speed { get; set; }
    }

    /// <summary>
    /// The primary constructor captures the state once, and the property exposes it read-only.
    /// </summary>
    public class StateReceivedEventArgs(IoTState state) : EventArgs
    {
        public IoTState State { get; } = state;
    }

    public class ErrorOccurredEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }
}
