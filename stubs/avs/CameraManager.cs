// Stand-in for the camera control of the AV engine, which can't be had here: each move changes
// the camera's pan, tilt or zoom by one step, and presets are named positions kept per camera.
// The cameras are the engine's configured devices, as the simulation manager loaded them.
using System;
using System.Collections.Generic;
using System.Linq;
using Dramevan.Web.Helpers;

namespace avs
{
    public class CameraManager : ICameraManager
    {
        private readonly ISimulationManager _simulationManager;
        private readonly Dictionary<int, Dictionary<string, int[]>> _presets = new Dictionary<int, Dictionary<string, int[]>>();

        public CameraManager(ISimulationManager simulationManager)
        {
            _simulationManager = simulationManager;
        }

        public void PanLeft(int cameraid) { FindCamera(cameraid).Pan--; }
        public void PanRight(int cameraid) { FindCamera(cameraid).Pan++; }
        public void TiltUp(int cameraid) { FindCamera(cameraid).Tilt++; }
        public void TiltDown(int cameraid) { FindCamera(cameraid).Tilt--; }
        public void ZoomIn(int cameraid) { FindCamera(cameraid).Zoom++; }
        public void ZoomOut(int cameraid) { FindCamera(cameraid).Zoom--; }

        public void PTZCameraSetPreset(int cameraid, string presetname)
        {
            Camera camera = FindCamera(cameraid);
            Presets(cameraid)[presetname] = new[] { camera.Pan, camera.Tilt, camera.Zoom };
        }

        public void PTZCameraRemovePreset(int cameraid, string presetname)
        {
            FindPreset(cameraid, presetname);
            Presets(cameraid).Remove(presetname);
        }

        public void PTZGotoPosition(int cameraid, string presetname)
        {
            int[] position = FindPreset(cameraid, presetname);
            Camera camera = FindCamera(cameraid);
            camera.Pan = position[0];
            camera.Tilt = position[1];
            camera.Zoom = position[2];
        }

        public List<string> FetchPTZPositions(int cameraid)
        {
            return Presets(cameraid).Keys.ToList();
        }

        private Camera FindCamera(int cameraid)
        {
            Camera camera = _simulationManager.DevicesAndGraphs.Keys.FirstOrDefault(device => device.Id == cameraid);
            if (camera == null)
            {
                throw new ArgumentException("No camera with id " + cameraid);
            }
            return camera;
        }

        private Dictionary<string, int[]> Presets(int cameraid)
        {
            FindCamera(cameraid);
            if (!_presets.ContainsKey(cameraid))
            {
                _presets[cameraid] = new Dictionary<string, int[]>();
            }
            return _presets[cameraid];
        }

        private int[] FindPreset(int cameraid, string presetname)
        {
            int[] position;
            if (!Presets(cameraid).TryGetValue(presetname ?? string.Empty, out position))
            {
                throw new ArgumentException("Camera " + cameraid + " has no preset " + presetname);
            }
            return position;
        }
    }
}
