/*
 * Reply models for the viewer's state: session and recording flags, recording time, last
 * keep-alive, and one DeviceStatus for each device.
 */
using System;
using System.Collections.Generic;

namespace Dramevan.Web.JsonModel
{
    public class SimViewStatus
    {
        public SimViewStatus()
        {
            // Devices starts as an empty list rather than null.
            Devices = new List<DeviceStatus>();
        }

        public bool IsSessionActive { get; set; }
        public bool IsRecording { get; set; }
        public Guid SessionId { get; set; }
        /// <summary>
        /// Stored as a double, so fractions of a second are kept.
        /// </summary>
        public double ElapsedRecordingSeconds { get; set; }
        public DateTime LastKeepAlive { get; set; }
        public List<DeviceStatus> Devices { get; set; }
    }

    public class DeviceStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Error { get; set; }
    }
}
