// Stand-in for a device of the AV engine, which can't be had here: a camera with the pan, tilt and
// zoom position that CameraManager moves. It drives no hardware.
namespace avs
{
    public class Camera
    {
        public Camera(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public int Pan { get; set; }
        public int Tilt { get; set; }
        public int Zoom { get; set; }
    }
}
