// Stand-in for a device graph of the AV engine, which can't be had here. It records no video:
// a recording is a small text file that holds the device and the times recording started and
// stopped. A recording that can't be written leaves the graph's Error set.
using System;
using System.IO;

namespace avs
{
    public interface IGraph
    {
        bool IsRecording { get; }
        string RecordingFile { get; }
        string Error { get; }
        void StartRecording(string fileName);
        void StopRecording();
    }

    public class Graph : IGraph
    {
        private readonly Camera _camera;

        public Graph(Camera camera)
        {
            _camera = camera;
        }

        public bool IsRecording { get; private set; }
        public string RecordingFile { get; private set; }
        public string Error { get; private set; }

        public void StartRecording(string fileName)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllText(fileName, string.Format("device={0}\nname={1}\nstarted={2:o}\n", _camera.Id, _camera.Name, DateTime.UtcNow));
                RecordingFile = fileName;
                IsRecording = true;
                Error = null;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
        }

        public void StopRecording()
        {
            if (IsRecording)
            {
                File.AppendAllText(RecordingFile, string.Format("stopped={0:o}\n", DateTime.UtcNow));
                IsRecording = false;
            }
        }
    }
}
